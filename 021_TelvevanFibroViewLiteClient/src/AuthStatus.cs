/*
 * Lists the status codes returned by authentication calls, grouped by thousands per operation
 * prefix: LI in the 1000s, RP in the 2000s, LK in the 3000s and LO in the 4000s. The aliases after
 * these reuse the same numbers, so either name compares equal.
 */
namespace Telvevan.FibroViewLite.Client
{
    public enum AuthStatus
    {
        /// <summary>
        /// Zero is the default for an unset AuthStatus, so a field never assigned reads as None
        /// (also named Unknow).
        /// </summary>
        None = 0,

        /// <summary>
        /// Within each block, the value ending in 1 is success and the one ending in 2 is the
        /// general error.
        /// </summary>
        LI_Success = 1001,
        LI_Error = 1002,
        LI_UserNotFound = 1003,
        LI_WrongPassword = 1004,
        LI_InvalidLicense = 1005,
        LI_InvalidParameter = 1006,
        LI_MigrateDataTask = 1007,
        LI_MySqlConnFail=1008,

        RP_Success = 2001,
        RP_Error = 2002,
        RP_UserNotFound = 2003,
        RP_WrongPasswordOrRecoveryCode = 2004,
        RP_NetworkDisconnected = 2005,
        RP_InvalidLicense = 2006,
        RP_InvalidParameter = 2007,

        LK_Success = 3001,
        LK_Error = 3002,

        LO_Success = 4001,
        LO_Error = 4002,

        // Names UserManager and UserManagementService use for the codes above.
        Unknow = None,
        /// <summary>
        /// Because several names share one value, Enum.ToString on a shared value such as 2001 may
        /// return any of its names.
        /// </summary>
        Successed = LI_Success,
        FailedByNetworkError = LI_Error,
        FailedByAccountNotExistent = LI_UserNotFound,
        FailedByPasswordError = LI_WrongPassword,
        FailedByLicenseError = LI_InvalidLicense,
        FailedBySignErr = LI_InvalidParameter,
        FailedByMigrateError = LI_MigrateDataTask,
        FailedByMySqlConnecteError = LI_MySqlConnFail,
        PasswordResetSuccessed = RP_Success,
        PasswordResetFailed = RP_Error,
        Success = RP_Success,
        OtherFailed = RP_Error,
        AccouontNotExist = RP_UserNotFound,
        AccouontPasswordError = RP_WrongPasswordOrRecoveryCode,
        AccouontLicenceError = RP_InvalidLicense,
        ArgumentError = RP_InvalidParameter,
        LogoutSuccessed = LO_Success,
        LogoutFailed = LO_Error,
    }
}
