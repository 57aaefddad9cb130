namespace Telvevan.Core.Enums
{
    /// <summary>
    /// Zero is PDF, so an unset format means PDF.
    /// </summary>
    public enum ReportPublishFormat
    {
        PDF = 0,

        JPEG = 1,

        TIF = 2,

        // CSV 文件
        CSV = 3,

        PDF_TRANSFDF = 4,

        PDF_A4_1_1 = 5,

        Excel = 6,

        // Names callers use for the members above.
        TIFF = TIF,
        Image = JPEG,
        Images = JPEG
    }
}
