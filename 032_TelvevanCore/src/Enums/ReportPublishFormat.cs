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
        CSV = 3
    }
}
