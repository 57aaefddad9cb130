namespace Telvevan.FibroViewLite.ViewModels
{
    public class LoginOnViewModel
    {
        public string Account { get; set; }
        /// <summary>
        /// The desktop (021 UserManager) sends the account under the name "username".
        /// </summary>
        public string Username { get => Account; set => Account = value; }
        public string Password { get; set; }
        /// <summary>
        /// The private setter means JSON binding leaves this false; only SetRoleCheckOrNot changes
        /// it.
        /// </summary>
        public bool IgnoreRoleCheck { get; private set; }

        public void SetRoleCheckOrNot(bool ignoreRoleCheck)
        {
            IgnoreRoleCheck = ignoreRoleCheck;
        }
        /// <summary>
        /// 许可信息
        /// </summary>
        public string LicUidByLogin { get; set; } = "";
        /// <summary>
        /// 时间戳
        /// </summary>
        public string TS { get; set; } = "";

        /// <summary>
        /// 是否使用账号登陆（默认）
        /// 账号登陆走Login接口
        /// 硬件授权登陆走 License接口
        /// </summary>
        public bool IsAccountLogin { get; set; }
        /// <summary>
        /// 前台传回的Param
        /// </summary>
        public object Param { get; set; }

    }

}
