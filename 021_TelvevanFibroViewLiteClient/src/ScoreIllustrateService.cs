/*
 * Client-side proxy that reaches score-illustration and score-calculator endpoints through the
 * injected web client, building each address from the inherited Url plus an action name.
 * InitQueryUrl fills the action fields; until it has run they are null, and the methods that use
 * them build addresses with no action segment. Each request method awaits the call and returns the
 * response's Value. The delete and update calls write their paths inline and return null when the
 * web client gives back no response object.
 */
using Telvevan.Core;using Telvevan.Core.Data;using Telvevan.Core.Data.Model;using Telvevan.Core.Pagination;using System;using System.Collections.Generic;using System.Text;using System.Threading.Tasks;using System.Web;namespace Telvevan.FibroViewLite.Client{public class ScoreIllustrateService : DataServiceProxy<ScoreIllustrate>, IScoreIllustrateService
{
    private string action_getAllScoreIllustrates;
    private readonly IWebClient http;
    private readonly IServiceManager serviceManager;

    private string action_getMedicTypeByScoreType;
    private string action_getScoreCaculatorRecord;
    private string action_getScoreCaculatorDataByRecordID;
    public ScoreIllustrateService(IWebClient http, IServiceManager serviceManager)
            : base(http, serviceManager)
    {
        this.http = http;
        this.serviceManager = serviceManager;
    }

    public override void InitQueryUrl()
    {
        action_getAllScoreIllustrates = "getScoreIllustrateList";
        action_getMedicTypeByScoreType = "getMedicTypeByScoreType";
        action_getScoreCaculatorRecord = "getScoreCaculatorRecord";
        action_getScoreCaculatorDataByRecordID= "getScoreCaculatorDataByRecordID";
}

    public async Task<IEnumerable<ScoreIllustrate>> GetAllScoreIllustrates()
    {
        return await GetInternal(Url + "//" + action_getAllScoreIllustrates);
    }
    public async Task<IEnumerable<MedicalIndexIllustrateEnum>> GetMedicTypeByScoreType(MedicTypeByScoreTypeReq req)
    {
        // The request object is the POST body; the enum list comes back in the response's Value.
        var result = await http.Post<IEnumerable<MedicalIndexIllustrateEnum>>(Url + "//" + action_getMedicTypeByScoreType, req); 
        return result.Value;
    }
    public async Task<ScoreCaculatorRecordModel> GetScoreCaculatorRecord(int? recordId)
    {
        // A null recordId interpolates as an empty string, so the address ends in a trailing
        // slash, e.g. Url + "//getScoreCaculatorRecord/".
        var result = await http.Get<ScoreCaculatorRecordModel>($"{Url}//{action_getScoreCaculatorRecord}/{recordId}");
        return result.Value;
    }
    public async Task<ScoreCalculationRecord> GetScoreCaculatorDataByRecordID(int recordId)
    {
        var result = await http.Get<ScoreCalculationRecord>($"{Url}//{action_getScoreCaculatorDataByRecordID}/{recordId}");
        return result.Value;
    }
    public async Task<Core.KeyValue<bool, string>> DeleteScoreRecordData(int recordId)
    {
        // The record id goes in the path and the body is null. The path is appended to Url with no
        // separator, so Url's own ending decides how the two join.
        var result= await http.Post<Core.KeyValue<bool, string>>($"{Url}deleteScoreData/{recordId}", null);
        return result?.Value;
    }
    public async Task<Core.KeyValue<bool, string>> UpdateScoreData(PatientScoreViewModel patientScoreViewModel)
    {
        var result=await http.Post<Core.KeyValue<bool, string>>($"{Url}updateScoreData", patientScoreViewModel);
        // The whole view model is posted as the body, and the server's flag and message pair is
        // returned as sent.
        return result?.Value;
    }
}
}
