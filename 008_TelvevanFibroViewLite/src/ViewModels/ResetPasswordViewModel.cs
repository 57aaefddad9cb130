/*
 * Holds an account, its old password, and a new password with its confirmation.
 */
namespace Telvevan.FibroViewLite.ViewModels
{
    public class ResetPasswordViewModel
    {
        public string Account { get; set; }
        public string OldPassword { get; set; }
        public string Password { get; set; }
        public string PasswordConfirm { get; set; }
    }
}
