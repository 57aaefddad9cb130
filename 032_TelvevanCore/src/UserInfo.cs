/*****************************************************************************
 *
 * 说明: 用户基础信息接口類
*******************************************************************************/
using System.Web;

namespace Telvevan.Core
{
    /// <summary>
    /// 用户基础信息模型类
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// 用户标识
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// 用户登录账号
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 姓名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 里面编码-角色信息
        /// </summary>
        public string RoleCode { get; set; }

        /// <summary>
        /// 里面名称-角色信息
        /// </summary>
        public string RoleName { get; set; }

        /// <summary>
        /// 扩展表ID
        /// </summary>
        public string ExtendID { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        public string UpdateTime { get; set; }

        /// <summary>
        ///  医生通行证
        /// </summary>
        public string ESPassID { get; set; }

        /// <summary>
        /// 医院机构ID
        /// </summary>
        public string InstitutionId { get; set; }

        /// <summary>
        /// 医生头像路径
        /// </summary>
        public string ImagePath { get; set; }

        /// <summary>
        /// base64格式医生头像数据
        /// </summary>
        public string ImageString { get; set; }

        /// <summary>
        /// 用户状态
        /// </summary>
        public UserStatus Status { get; set; }

        /// <summary>
        /// Static, so one session ID is shared by the whole process rather than held per user.
        /// </summary>
        public static string SessionID { get; set; }
    }
}
