/*
 * Exposes HTTP endpoints under apis/mirth/V1 that check worklist and raw-message payloads and pass
 * them to a MirthService, return unsent exam results, mark a result as sent, and stream a result's
 * PDF report. The service is built once per controller and gets its WorkListService from the
 * container before any action runs. Each action wraps its service call in try/catch; the JSON
 * actions return Error(e), while Report logs the exception itself.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Telvevan.Core;
using Telvevan.FibroViewLite.DS.Entities;
using Telvevan.FibroViewLite.DS.Services;
using System.Net.Http.Headers;

namespace Telvevan.FibroViewLite.DS.ApiControllers
{
  public class MirthController : BaseController
  {
    private MirthService service;
    public MirthController(IServiceContainer serviceContainer) : base(serviceContainer)
    {
      // AddWorkList calls WorkListService without a null check, so the service needs it set before
      // any worklist arrives.
      service = new MirthService(_log, dbProvider) { WorkListService = serviceContainer.Resolve<WorkListService>() };
    }

    [HttpPost]
    [Route("apis/mirth/V1/worklists")]
    public IHttpActionResult WorkLists(MirthWorkList mirthWorkListDto)
    {
      try
      {
        // AddWorkList reads patient and visit fields directly, so a missing patient or visit is
        // rejected here with 400.
        if (mirthWorkListDto == null || mirthWorkListDto.patient == null || mirthWorkListDto.visit == null)
          return Content(HttpStatusCode.BadRequest, "request parameter is invalid.");

        if (string.IsNullOrEmpty(mirthWorkListDto.patient.lastName))
          return Content(HttpStatusCode.BadRequest, "patient lastName is null or empty.");

        // A null timeBegin is rejected here even though the service maps it with ?., so worklists
        // stored through this endpoint always have a begin time.
        if (mirthWorkListDto.visit.timeBegin == null)
          return Content(HttpStatusCode.BadRequest, "visit.timeBegin is null.");

        // The response is the same object that was posted, with visit.uid replaced by the Uid of
        // the stored worklist.
        MirthWorkList response = service.AddWorkList(mirthWorkListDto);
        return Json(response);
      }
      catch (Exception e)
      {
        return Error(e);
      }
    }

    [HttpPost]
    [Route("apis/mirth/V1/worklists/raw")]
    public IHttpActionResult WorkListsRaw(MirthMessage mirthMessageDto)
    {
      try
      {
        // AddRawEmrMessage reads metaData.messageId straight away, so raw and metaData are both
        // required.
        if (mirthMessageDto == null || mirthMessageDto.raw == null || mirthMessageDto.metaData == null)
          return Content(HttpStatusCode.BadRequest, "request parameter is invalid.");

        service.AddRawEmrMessage(mirthMessageDto);
        // A duplicate messageId also gets 200 OK, because the service ignores it without an error.
        return Content(HttpStatusCode.OK, "OK");
      }
      catch (Exception e)
      {
        return Error(e);
      }
    }

    


    /// <summary>
    /// Mirthを経由してVelmeTecの結果を得る。
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [Route("apis/mirth/V1/results")]
    public IHttpActionResult Results()
    {
      try
      {
        var response = service.GetResults();
        return Json(response);
      }
      catch (Exception e)
      {
        return Error(e);
      }
    }

    /// <summary>
    /// Mirthを経由してVelmeTecの結果の送信完了を通知する
    /// </summary>
    /// <param name="uid"></param>
    /// <returns></returns>
    [HttpPut]
    [Route("apis/mirth/V1/results/{uid}/sent")]
    public IHttpActionResult Sent(string uid)
    {
      try
      {
        // An empty or unknown uid still returns 200, because Sent then does nothing.
        service.Sent(uid);
        return Ok();
      }
      catch (Exception e)
      {
        return Error(e);
      }
    }


    /// <summary>
    /// MirthChannelからVelmeTec結果のレポートを参照する。
    /// </summary>
    /// <param name="uid"></param>
    /// <returns></returns>
    [HttpGet]
    [Route("apis/mirth/V1/results/{uid}/report")]
    public HttpResponseMessage Report(string uid)
    {
      try
      {
        var stream = service.Report(uid);

        // Starts as 204 No Content, which is what the caller gets for an empty uid, an unknown
        // result or a missing exam file.
        HttpResponseMessage result = new HttpResponseMessage { StatusCode = HttpStatusCode.NoContent };
        if (stream != null)
        {
          result.StatusCode = HttpStatusCode.OK;
          result.Content = new StreamContent(stream);
          result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
          result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
          // The download is always named report.pdf, whatever the uid.
          result.Content.Headers.ContentDisposition.FileName = "report.pdf";
        }

        return result;
      }
      catch (Exception e)
      {
        _log.Error(e);
        // On failure the action returns null after logging, not an error response.
        return null;
      }
    }
  }
}
