/*
 * Serves institution data over Web API: institution records with their devices and licenses,
 * institution–user bindings, and institution feature images. Each action passes its arguments to
 * one service call and turns the outcome into a response. Ok carries the service result, Success
 * or Error carries a fixed message for boolean or count outcomes, and Error(ex) covers any
 * exception thrown along the way. Institution and device queries go to the injected
 * IInstitutionBIService. Image actions use an IInstitutionImageService resolved once in the
 * constructor, and user-binding actions resolve an IInstitutionUserService from the container on
 * each request.
 */
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using Microsoft.Owin;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FibroViewLite.Controllers
{
    /// <summary>
    /// Institution API controller
    /// </summary>
    public class InstitutionAPIController : ApiControllerBase
    {
        /// <summary>
        /// Kept after the base constructor so the institution–user actions can resolve their
        /// service on demand instead of holding it in a field.
        /// </summary>
        private readonly IServiceContainer container;
        private readonly IInstitutionBIService institutionBIService;
        private readonly IInstitutionImageService institutionImageService;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstitutionAPIController"/> class.
        /// </summary>
        /// <param name="container">The container</param>
        /// <param name="institutionBIService">The institution service</param>
        public InstitutionAPIController(IServiceContainer container, IInstitutionBIService institutionBIService) : base(container)
        {
            this.container = container;
            this.institutionBIService = institutionBIService;
            // Resolved from the container rather than taken as a constructor argument, so all
            // image actions below share this one instance for the life of the controller.
            this.institutionImageService = container.Resolve<IInstitutionImageService>();
        }

        #region 机构维护

        /// <summary>
        /// Query institutions
        /// </summary>
        /// <returns>return institutions</returns>
        [HttpPost]
        public async Task<IHttpActionResult> Query()
        {
            try
            {
                IEnumerable<Institution> result = await institutionBIService.Query();
                return this.Ok(result);
            }
            catch (Exception ex)
            {
                // Any exception from the service, including one raised by the awaited task,
                // becomes an error response instead of escaping the action; every action in this
                // controller ends with the same catch.
                return this.Error(ex);
            }
        }

        /// <summary>
        /// Query all lic devices
        /// </summary>
        /// <returns>all lic devices</returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetLicDevices()
        {
            try
            {
                IEnumerable<LicDevice> result = await institutionBIService.GetLicDevices();
                return this.Ok(result);
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// 查询机构(分页)
        /// </summary>
        /// <param name="filter">过滤参数</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> QueryInstitutionPagination([FromBody] InstitutionFilter filter)
        {
            try
            {
                var result = await this.institutionBIService.QueryInstitutionPagination(filter);
                return this.Ok(result);
            }
            catch (Exception ex)
            {
                // Unlike most actions here, this one and UpdateInstitutionInfo log the exception
                // through the base class logger before building the error response.
                this._log.Error(ex);
                return this.Error(ex);
            }
        }

        /// <summary>
        /// 修改机构信息
        /// </summary>
        /// <param name="model">机构编辑信息</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> UpdateInstitutionInfo([FromBody] InstitutionEditModel model)
        {
            try
            {
                var result = await this.institutionBIService.UpdateInstitutionInfo(model);
                // The service returns a key/value pair. Only its Key decides success, and this
                // action does not use the Value.
                if (result.Key)
                {
                    // Sends the Key itself, which on this branch is always true.
                    return this.Ok(result.Key);
                }
                // A false Key gives a generic failure message with no detail from the service.
                return this.Error("修改失败");
            }
            catch (Exception ex)
            {
                this._log.Error(ex);
                return this.Error(ex);
            }
        }

        /// <summary>
        /// Query institution by institutionId
        /// </summary>
        /// <param name="institutionId">institution id</param>
        /// <returns>institution</returns>
        [HttpGet]
        public async Task<IHttpActionResult> QueryByInstitutionId(string institutionId)
        {
            try
            {
                IEnumerable<Institution> result = await institutionBIService.QueryByInstitutionId(institutionId);
                // SingleOrDefault yields null when no institution matches, giving an OK response
                // with a null body. It throws when more than one matches, and the catch below
                // turns that into an error response.
                return this.Ok(result.SingleOrDefault());
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// Query institution by userID
        /// </summary>
        /// <param name="userID">user id</param>
        /// <returns>institution</returns>
        [HttpGet]
        public async Task<IHttpActionResult> QueryByUserId(string userID)
        {
            try
            {
                IEnumerable<InstitutionUser> result = await institutionBIService.QueryByUserID(userID);
                // Unlike QueryByInstitutionId, the whole sequence is returned without reducing it
                // to a single item.
                return this.Ok(result);
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// Add a institution
        /// </summary>
        /// <param name="institution">institution</param>
        /// <returns>return IHttpActionResult</returns>
        [HttpPost]
        public async Task<IHttpActionResult> Add(IEnumerable<Institution> institution)
        {
            try
            {
                int result = await institutionBIService.Add(institution);
                // Any count above zero is success, and zero or a negative value is failure. For
                // example, a service result of 2 gives the success message and 0 gives the failure
                // message.
                if (result > 0)
                {
                    return this.Success("添加成功");
                }
                else
                {
                    return this.Error("添加失败");
                }
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        #region 设备相关

        /// <summary>
        /// 删除机构
        /// </summary>
        /// <param name="institution"></param>
        /// <returns></returns>
        [HttpPost, HttpDelete]
        public async Task<IHttpActionResult> Delete(Institution institution)
        {
            try
            {
                // The action accepts both POST and DELETE. Either verb binds the institution from
                // the request, and the service's boolean picks the success or failure message.
                bool result = await institutionBIService.Delete(institution);
                if (result)
                {
                    return this.Success("删除成功");
                }
                else
                {
                    return this.Error("删除失败");
                }
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// 更新机构
        /// </summary>
        /// <param name="institution"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> Update(IEnumerable<Institution> institution)
        {
            try
            {
                // Takes a batch like Add, but success here is one boolean for the whole batch, not
                // a count.
                bool result = await institutionBIService.Update(institution);
                if (result)
                {
                    return this.Success("更新成功");
                }
                else
                {
                    return this.Error("更新失败");
                }
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// Query institution, device, licenses by institutionId
        /// </summary>
        /// <param name="id">json body holding the institution id</param>
        /// <returns>InstitutionDevice</returns>
        [HttpPost]
        [Route("GetByInstitutionId")]
        public async Task<IHttpActionResult> PostByInstitutionId([FromBody]object id)
        {
            try
            {
                //分析传过来的json字符串的参数，t为得到的参数钥匙
                Newtonsoft.Json.Linq.JToken t;
                // The body is bound as a plain object, turned back into text and parsed as a JSON
                // object, and only its top-level "Id" property is read. For example, {"Id":"A01"}
                // queries institution "A01". A null body makes ToString throw and text that is not
                // a JSON object makes Parse throw; both end in the catch below.
                if (Newtonsoft.Json.Linq.JObject.Parse(id.ToString()).TryGetValue("Id", out t))
                {
                    // Value<string>() converts the token's value to text, so a numeric Id such as
                    // 5 is passed on as "5".
                    IEnumerable<InstitutionDevice> result = await institutionBIService.GetByInstitutionId(t.Value<string>());
                    return this.Ok(result);
                }
                else
                {
                    // A body that parses but has no "Id" property gives a 404 rather than an error
                    // message.
                    return this.NotFound();
                }

            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// Query institution, device, licenses by institutionId
        /// </summary>
        /// <param name="id">institution id</param>
        /// <returns>InstitutionDevice</returns>
        [HttpGet]
        [Route("GetByInstitutionId/{id}")]
        public async Task<IHttpActionResult> GetByInstitutionId(string id)
        {
            try
            {
                // Calls the same service query as the POST variant above, with the id taken from
                // the route path instead of a JSON body.
                IEnumerable<InstitutionDevice> result = await institutionBIService.GetByInstitutionId(id);
                return this.Ok(result);
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// Query institution, device, licenses by deviceNumber
        /// </summary>
        /// <param name="deviceNumber">device number</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetInstitutionsByDeviceNumber(string deviceNumber)
        {
            try
            {
                // Null and empty device numbers are rejected before the service is called; a
                // whitespace-only number still passes this check.
                if (string.IsNullOrEmpty(deviceNumber))
                {
                    return this.Error("GetInstitutionsByDeviceNumber method has error : deviceNumber is invalid.");
                }

                IEnumerable<InstitutionDevice> result = await institutionBIService.GetInstitutionsByDeviceNumber(deviceNumber);
                return this.Ok(result);

            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// Query institution, device, licenses by userID.
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetUserInstitutionInfo(int userID)
        {
            try
            {
                // The user id is an int here, while QueryByUserId and the institution–user actions
                // take it as a string.
                IEnumerable<InstitutionDevice> result = await institutionBIService.GetUserInstitutionInfo(userID);
                return this.Ok(result);
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// Binds a user to institutions (comma-separated ids), as 021 InstitutionUserServiceProxy calls it.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> BindInstitutionUser(string institutionId, string userId)
        {
            try
            {
                // The user service is resolved from the container on each call, and its result is
                // returned unchanged.
                return this.Ok(await container.Resolve<IInstitutionUserService>().BindAsync(institutionId, userId));
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// Returns the institution–user links for one user, resolving the service per call in the
        /// same way as BindInstitutionUser.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetInstitutionUsersByUserId(string userId)
        {
            try
            {
                return this.Ok(await container.Resolve<IInstitutionUserService>().GetByUserIdAsync(userId));
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// Returns the links for one institution, the counterpart of the lookup by user id above.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetInstitutionUsersByInstitutionId(string institutionId)
        {
            try
            {
                return this.Ok(await container.Resolve<IInstitutionUserService>().GetByInstitutionIdAsync(institutionId));
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// Looks up links matching both ids. The result is passed through with no check for zero or
        /// several matches.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetInstitutionUsersByInstitutionIdAndUserId(string institutionId, string userId)
        {
            try
            {
                return this.Ok(await container.Resolve<IInstitutionUserService>().GetByInstitutionIdAndUserIdAsync(institutionId, userId));
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        #endregion

        #endregion

        #region 医院特征图相关
        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="institutionImage"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> AddInstitutionImage([FromBody] InstitutionImage institutionImage)
        {
            try
            {
                // The nested key/value result from the image service is sent back unchanged, so
                // the caller interprets its parts.
                KeyValue<KeyValue<string, bool>, int> result = await this.institutionImageService.Add(institutionImage);
                return this.Ok(result);
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="institutionImage"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> EditInstitutionImage([FromBody] InstitutionImage institutionImage)
        {
            try
            {
                // The service's boolean is returned in an OK response even when false. The
                // institution Update and Delete actions instead turn false into an error message.
                bool result = await this.institutionImageService.Edit(institutionImage);
                return this.Ok(result);
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// 获取实体
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> GetInstitutionImageById(int id)
        {
            try
            {
                // Looks up an image by its numeric id; GetByInstitutionImageId below takes the
                // string identifier instead.
                InstitutionImage result = await this.institutionImageService.GetByIdAsync(id);
                return this.Ok(result);
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// 获取唯一编号对应的特征图
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> GetByInstitutionImageId(string id)
        {
            try
            {
                InstitutionImage result = await this.institutionImageService.GetByInstitutionImageId(id);
                return this.Ok(result);
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// 根据id号获取图片的Base64字符串
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> GetImageStrById(int id)
        {
            try
            {
                // Only the encoded image text is returned, not the image record.
                string result = await this.institutionImageService.GetImageStrById(id);
                return this.Ok(result);
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }

        /// <summary>
        /// 根据特征图唯一编号获取图片的Base64字符串
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> GetImageStrByInstitutionId(string id)
        {
            try
            {
                // The string id here is the same kind of identifier that GetByInstitutionImageId
                // takes.
                string result = await this.institutionImageService.GetImageStrByInstitutionId(id);
                return this.Ok(result);
            }
            catch (Exception ex)
            {
                return this.Error(ex);
            }
        }
        #endregion
    }
}
