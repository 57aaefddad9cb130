/*
 * Records where a work order came from. Manual and MANUAL alias value 1, and System through
 * OtherPatient continue the numbering from 5 to 8.
 */
namespace Telvevan.Core.Data.Model.Enum
{
    public enum WorkOrderOrigin
    {
        None = 0,
        VelmeTecConnect = 1,  // 从FSConnect系统中添加
        FsWorklistWriter = 2,  // 通过本地工具WLW导入
        BriteVelQRCode = 3,  // 通过二维码扫描导入
        LORLAREN_QRCode = 4,

        Manual = VelmeTecConnect,
        MANUAL = VelmeTecConnect,
        System = 5,
        Internal = 6,
        Insurance = 7,
        OtherPatient = 8,
    }
}
