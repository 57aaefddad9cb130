/*
 * Client proxy for medical-index score data: it lists index illustrations, fetches a patient's
 * score parameters and scores, and asks the server to compute the newest score. Action names are
 * assigned in InitQueryUrl, and that must run before any request method builds its address from
 * Url. Error handling differs by method. GetScoreParameter throws on a server error,
 * GetPatientScore returns null for a null response, and ScoreCaculatorNewest folds errors into a
 * PatientScoreMessage.
 */
using Telvevan.Core;using Telvevan.Core.Data;using Telvevan.Core.Data.Model;using Telvevan.Core.Pagination;using System;using System.Collections.Generic;using System.Text;using System.Threading.Tasks;using System.Web;namespace Telvevan.FibroViewLite.Client{public class ScoreMedicalService : DataServiceProxy<ScoreMedicalIndexIllustrate>, IScoreMedicalService
{
    private readonly IWebClient http;
    private readonly IServiceManager serviceManager;

    private string action_getscoremedicallist;
    private string action_getpatientscore;
    private string action_scorecaculatornewest;
    private string action_getscoreparameter;
    public async Task<IEnumerable<ScoreMedicalIndexValue>> GetScoreParameter(int patientId)
    {
        // When HasError is set, this throws a plain Exception carrying the server's error text;
        // otherwise it returns the list as sent.
        var response = await http.Get<IEnumerable<ScoreMedicalIndexValue>>($"{Url}/{action_getscoreparameter}/{patientId}");
        if (response.HasError)
        {
            throw new Exception(response.Error);
        }
        return response.Value;
    }
    public ScoreMedicalService(IWebClient http, IServiceManager serviceManager)
        : base(http, serviceManager)
    {
        this.http = http;
        this.serviceManager = serviceManager;
    }

    public async Task<IEnumerable<ScoreMedicalIndexIllustrate>> GetIndexIllustrateList()
    {
        return await GetInternal(Url + "/" + action_getscoremedicallist);
    }
    public async Task<IEnumerable<PatientScoreViewModel>> GetPatientScore(int patientID,string examUID)
    {
        // Both path segments pass through HtmlEncode. An int such as 42 stays "42", while the exam
        // UID has its HTML special characters escaped.
        var response = await http.Get<IEnumerable<PatientScoreViewModel>>($"{Url}/{action_getpatientscore}/{HttpUtility.HtmlEncode(patientID)}/{ HttpUtility.HtmlEncode(examUID)}");
        return response?.Value;
    }
    public override void InitQueryUrl()
    {
        action_getscoremedicallist = "getIndexIllustrateList";
        action_getpatientscore = "getPatientScore";
        action_scorecaculatornewest = "scoreCaculatorNewest";
        action_getscoreparameter = "getScoreParameter";
    }
    /// <summary>
    /// The server's answer nests a success flag and message as the inner key, with the computed
    /// score as the value. Trace: an inner key of (true, "ok") sets the score and ErrorMessage
    /// "ok"; (false, "bad") leaves the score null and ErrorMessage "bad"; a null inner key keeps
    /// whatever transport error text was copied. A null response yields null rather than a message.
    /// </summary>
    public async Task<PatientScoreMessage> ScoreCaculatorNewest(ScoreCaculatorReq req)
    {
        try
        {
            PatientScoreMessage messageModel = new PatientScoreMessage();
            var response = await http.Post<KeyValue<KeyValue<bool, string>, PatientScoreViewModel>>(Url + "/" + action_scorecaculatornewest, req);
            if (response != null)
            {
                // When Error is null, ErrorMessage is left null here.
                if (response.HasError || response.Value == null)
                {
                    messageModel.ErrorMessage = response.Error?.ToString();
                }
                if (response.Value?.Key != null)
                {
                    if (response.Value.Key.Key)
                    {
                        messageModel.PatientScoreViewModel = response.Value.Value;
                    }
                    // The server message overwrites any transport error copied above, and it is
                    // set even on success.
                    messageModel.ErrorMessage = response.Value.Key.Value;
                }
                return messageModel;
            }
            else
            {
                return null;
            }
        }
        catch (Exception e)
        {
            // Any exception is rethrown as a plain Exception that holds only the original message.
            throw new Exception(e.Message);
        }
    }
}
}
