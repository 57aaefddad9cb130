/*
 * Handles a POST that builds a QR code: it takes the id from the posted parameters, finds the exam
 * with that UID through the database context, converts it to a message, and returns the QR code
 * service's result as JSON, or an error result on any exception.
 */
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.SendMessage;
using Telvevan.QRCode;
using System;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FibroViewLite.Controllers
{
    public class QRCodeApiController : ApiControllerBase
    {
        IQRCodeClientService<Telvevan.Core.Data.Message> _qrCodeService;
        Telvevan.Business.Service.IDbContext _dbContext;

        public QRCodeApiController(IServiceContainer serviceContainer, IQRCodeClientService<Telvevan.Core.Data.Message> qrCodeService, Telvevan.Business.Service.IDbContext dbCxt ) : base(serviceContainer)
        {
            _qrCodeService = qrCodeService;
            _dbContext = dbCxt;
        }

        [HttpPost]
        public async Task<IHttpActionResult> Post([FromUri]QRCodeCreationOptions options,  [FromBody] ParameterCollection parameters)
        {
            try
            {
                if (parameters.ContainsKey("id"))
                {
                    var id = parameters["id"];
                    var exam = _dbContext.ExamRepo.Find(e => e.ExamUID == id);
                    // With no matching exam, message stays null and is still passed to
                    // CreateQRCode.
                    var message = exam?.ToMessage();
                    var qrCode = _qrCodeService.CreateQRCode(options, parameters, message);
                    return Json(qrCode);
                }
                else
                {
                    // Caught by the handler below, so a missing id comes back as an Error result.
                    throw new Exception("id is missing in the parameter collection");
                }
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }
    }
}
