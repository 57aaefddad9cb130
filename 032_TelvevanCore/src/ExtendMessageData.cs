namespace Telvevan.Core
{
    /// <summary>
    /// Wraps a request payload with the operator's user info, extension data and institution.
    /// </summary>
    public class ExtendMessageData<TMessageData>
    {
        /// <summary>
        /// 操作人基本信息
        /// </summary>
        public UserInfo UserInfo { get; set; }
        /// <summary>
        /// 请求实体
        /// </summary>
        public TMessageData MessgaeData { get; set; }
        /// <summary>
        /// 扩展属性
        /// </summary>
        public ExtendProperty ExtendAdditional { get; set; }
        public string InstitutionId { get; set; }
    }
}
