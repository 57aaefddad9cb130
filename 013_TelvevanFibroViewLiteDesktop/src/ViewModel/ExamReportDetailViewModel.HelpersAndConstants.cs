using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.View;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// Helper members, nested enums and constants that the rest of ExamReportDetailViewModel uses.
    /// </summary>
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        /// <summary>The dictionaries a worklist field's external code is looked up in.</summary>
        private enum FieldType
        {
            Department = DeptDicId,
            Operator = UserDicId,
        }

        /// <summary>The built-in dictionaries a new item typed in the exam editor is added to.</summary>
        private enum BuiltInDictionaryEntry
        {
            Indication = 1,
            Dept = DeptDicId,
            Physicians = UserDicId,
        }

        /// <summary>The server templates the licence-mode template list offers (LoadReportTemplate in ExamEventsAndNavigation).</summary>
        public ObservableCollection<string> Templates { get; } = new ObservableCollection<string>();

        /// <summary>The selected exam's number, as the audit messages name it.</summary>
        public string ExamId => SelectedExam?.UID;

        /// <summary>Bound to refresh the score publish state when the selection changes.</summary>
        public bool ScorePublishStatusChanged => CanRecallScoreReport;

        private bool _backupPublishQCItemEnable => _copy.GetValue<bool>("BackupPublishQCItemEnable");

        /// <summary>
        /// Starts the consumer that publishes the exams queued for automatic publishing.
        /// </summary>
        private void RunConcurrentQueue()
        {
            Task.Run(AutoPublish, _consumerToken.Token);
        }

        /// <summary>
        /// The server's licence mode (Reporting.Standard.LicenseModel); Unknown when disconnected.
        /// </summary>
        private LicenseModeEnum GetLicense()
        {
            if (!IsConnected)
            {
                return LicenseModeEnum.Unknown;
            }
            return Task.Run(async () => await _configurationService.Get<LicenseModeEnum>("Reporting.Standard.LicenseModel")).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Tells that the report was published, with its address and an action to open it.
        /// </summary>
        private void ReadUrl(string reportUrl)
        {
            var msg = Telvevan.FSConnect.Localization.Resources.Message_Publish_Report + Environment.NewLine + reportUrl;
            _messageService.ShowMessage(msg, OpenReport, 2000, 80, reportUrl);
        }

        /// <summary>
        /// Shows the scores of the newest score record in the score fields.
        /// </summary>
        private void ShowLatestScore(PatientScoreTempViewModel score)
        {
            SetScoreMedicalValue(score);
        }

        /// <summary>
        /// Closes the QC alarm (EValueAlarmView opened by OpenQCAlarmView, titled QCFirst/QCSecond).
        /// </summary>
        private void QRCodeClose()
        {
            (_container.Resolve<IChildWindowService>() as ChildWindowService)?.CloseWhere(w => w.View is EValueAlarmView && (w.Title == "QCFirst" || w.Title == "QCSecond"));
        }

        /// <summary>
        /// Closes the E-value alarm (EValueAlarmView opened by OpenEValueAlarmView or ShowEValueAlarm).
        /// </summary>
        private void CloseEValueAlarm()
        {
            (_container.Resolve<IChildWindowService>() as ChildWindowService)?.CloseWhere(w => w.View is EValueAlarmView && w.Title != "QCFirst" && w.Title != "QCSecond");
        }

        private static ExamFlags MaskFlags(ExamFlags flags, ExamFlags flag)
        {
            return flags | flag;
        }

        /// <summary>
        /// The default comment of a physician in the comment dictionary (item key = physician);
        /// for the elastography comment of a spleen exam the key is the physician followed by "_Spleen".
        /// </summary>
        private Task<string> GetDefaultUltraSoundComment(string physician, bool isSpleenExam = false)
        {
            var key = isSpleenExam ? physician + "_Spleen" : physician;
            return Task.FromResult(Comments?.FirstOrDefault(c => c.Key == key)?.DisplayValue);
        }

        private Task<string> GetExamIndication()
        {
            return Task.FromResult(DisplayIndication);
        }

        private Task<string> LoadDefaultAnalysisComment()
        {
            return Task.FromResult(Comments?.FirstOrDefault()?.DisplayValue);
        }

        private Task<IEnumerable<string>> GetDefaultExamComments()
        {
            return Task.FromResult(Comments?.Select(c => c.DisplayValue) ?? Enumerable.Empty<string>());
        }

        /// <summary>
        /// Loads the exam's annotated (elastic) images for the report.
        /// </summary>
        private Task GetSelfAnnotationRequest(ExamViewModel exam)
        {
            return LoadElasticImages(exam);
        }
    }

    /// <summary>
    /// Configuration keys the report screen reads.
    /// </summary>
    public static class KeyPaths
    {
        public const string CanEnableScores = "CanEnableScores";
        public const string EnableScores = "EnableScores";
        public const string RequireConsentOfParentsOrGuardians = "RequireConsentOfParentsOrGuardians";
        public const string RequireConsentForPatientsAged65andOver = "RequireConsentForPatientsAged65andOver";
    }

    /// <summary>
    /// Consents an exam still lacks because of the patient's age.
    /// </summary>
    [Flags]
    public enum ExamFlags
    {
        None = 0,
        UnknownParentGuardianConsent = 1,
        UnknownConsentForFollowUp = 2,
    }

    /// <summary>
    /// The patient's age on the exam day and the consents it calls for: a parent's or guardian's
    /// under 18, a follow-up consent from 65.
    /// </summary>
    public static class AgeHelper
    {
        public static int CalculateYoungestAge(DateTime dateOfBirth, DateTime at)
        {
            var age = at.Year - dateOfBirth.Year;
            if (at.Month < dateOfBirth.Month || at.Month == dateOfBirth.Month && at.Day < dateOfBirth.Day)
                age--;
            return age;
        }

        public static string ToAgeString(int age)
        {
            return age.ToString();
        }

        public static bool IsGuardianConsentRequired(int age, ExamFlags flags)
        {
            return age < 18;
        }

        public static bool IsFollowUpConsentRequired(int age, ExamFlags flags)
        {
            return age >= 65;
        }
    }

    /// <summary>
    /// An exam of an ObbeVik device; SaveBackup keeps a copy of it (JSON) in the user's
    /// TELVEVAN_SHENZHEN\Backup folder before its report is published.
    /// </summary>
    public class ObbeVikExamData : Exam
    {
        public void SaveBackup()
        {
            var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELVEVAN_SHENZHEN", "Backup");
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, ExamUID + ".json"), Newtonsoft.Json.JsonConvert.SerializeObject(this));
        }
    }

    /// <summary>
    /// The list filters that were in force when the template list was last built.
    /// </summary>
    public static class Switcher
    {
        public static bool ReportUnboundFilter { get; set; }

        public static bool ReportManualFilter { get; set; }

        public static ReportStatus ReportStatus { get; set; } = ReportStatus.None;

        public static void Reset()
        {
            ReportUnboundFilter = false;
            ReportManualFilter = false;
            ReportStatus = ReportStatus.None;
        }
    }

    /// <summary>
    /// Names of the server's report templates (ReportTemplateModelV1 file names without extension)
    /// that the licence-mode template list knows.
    /// </summary>
    public static class ReportTemplates
    {
        public const string D0CT01EN = "D0CT01EN";
        public const string D0CT011EN = "D0CT011EN";
        public const string D0ST0131EN = "D0ST0131EN";
        public const string D0CT02EN = "D0CT02EN";
        public const string D0ST011EN = "D0ST011EN";
        public const string D0ST022EN = "D0ST022EN";
        public const string D0ST031EN = "D0ST031EN";
        public const string D0CT031EN = "D0CT031EN";
        public const string D0ST041EN = "D0ST041EN";
        public const string D0CT041EN = "D0CT041EN";
        public const string D0CT051EN = "D0CT051EN";
        public const string D0BT011EN = "D0BT011EN";
        public const string D0CT06EN = "D0CT06EN";
        public const string D0ST02EN2 = "D0ST02EN2";
        public const string F0ST101CN = "F0ST101CN";
        public const string F0CT101CN = "F0CT101CN";
        public const string F0CT102CN = "F0CT102CN";
        public const string F0CT103CN = "F0CT103CN";
        public const string F0BT101EN = "F0BT101EN";
        public const string F0CT104CN = "F0CT104CN";
        public const string F0CT105CN = "F0CT105CN";
        public const string D0ST051EN = "D0ST051EN";
        public const string D0ST061EN = "D0ST061EN";
    }
}
