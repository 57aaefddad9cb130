/*
 * Handles device sign-in and sign-out by opening a data context per call and handing the request
 * to its SignIn or SignOut method. Sign-in first awaits activation info from the injected service
 * manager and passes it with the request to the data layer, which returns the token put in the
 * response. Both methods log and rethrow any failure, so a response is returned only when the data
 * call succeeded.
 */
using Telvevan.Core;
using Telvevan.FibroViewLite.DS.Entities;
using Telvevan.FibroViewLite.DS.Repository;
using System;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.DS.Services
{
    public class SigninService : BaseService
    {
        private Client.IServiceManager _serviceManager;
        public SigninService(ILogger logger, IDataContextProvider dbProvider, Client.IServiceManager serviceManager) : base(logger, dbProvider)
        {
            _serviceManager = serviceManager;
        }

        /// <summary>
        /// IsSignInSuccess is always true here; failures surface as exceptions rather than a false
        /// flag.
        /// </summary>
        public async Task<FibxSigninResponse> Signin(SigninRequest request)
        {
            try
            {
                var activationInfo = await _serviceManager.GetActivationInfoAsync();

                string token = null;
                using (var db = dbProvider.GetDb())
                {
                    token = db.SignIn(request, activationInfo);
                }

                FibxSigninResponse response = new FibxSigninResponse()
                {
                    IsSignInSuccess = true,
                    Pooling = "60",
                    Token = token,
                    
                };

                logger.Info($"{request.SN} signin success.");
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Synchronous, unlike Signin, and needs no activation info.
        /// </summary>
        public FibxSignoutResponse Signout(SignoutRequest request)
        {
            try
            {
                    using (var db = dbProvider.GetDb())
                    {
                        db.SignOut(request);
                    }

                return new FibxSignoutResponse() { IsSignOutSuccess = true };
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }

    }
}
