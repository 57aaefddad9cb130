using System.IO;

namespace Telvevan.Core
{
    /// <summary>
    /// 导出参数
    /// </summary>
    public class ExportOptions
    {
        /// <summary>
        /// 显示类型（扩展名）
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// 模板路径
        /// </summary>
        public string Template { get; set; }
        /// <summary>
        /// 导出格式
        /// </summary>
        public string Format { get; set; }
        /// <summary>
        /// 文件流
        /// </summary>
        public Stream Stream { get; set; }
        /// <summary>
        /// 渲染器类型 PDF 专用 Html/Text
        /// </summary>
        public string Renderer { get; set; }
    }
}
