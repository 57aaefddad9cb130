/*
 * Holds one PPE key for display and editing. Every property stores its value through
 * ViewModelBase.SetProperty and carries a Display name used as its label. Data enters through the
 * RealtimePPEKeyToPPEViewModel extension, which converts dates to local time, and leaves through
 * ToRealtimePPEKeyPayload, which copies the fields back into a new payload.
 */
using Telvevan.Core.Data.PPEModel;
using System;
using System.ComponentModel.DataAnnotations;
using Telvevan.Core;
using Telvevan.Core.Presentation;

namespace Telvevan.FSConnect.PPEManagement.Model
{

    public class PPEViewModel : ViewModelBase
    {
        /// <summary>
        /// Accepts a null container, and the mapping extension always passes null.
        /// </summary>
        public PPEViewModel(IServiceContainer container)
            : base(container)
        {

        }

        string uid;

        [Display(Name = "UID")]
        public string UID
        {
            get { return uid; }
            set { SetProperty(ref uid, value); }
        }

        string issueTo;

        [Display(Name = "授权对象")]
        public string IssueTo
        {
            get { return issueTo; }
            set { SetProperty(ref issueTo, value); }
        }

        string institutionId;

        [Display(Name = "机构ID")]
        public string InstitutionId
        {
            get { return institutionId; }
            set { SetProperty(ref institutionId, value); }
        }

        string institutionName;

        [Display(Name = "机构名")]
        public string InstitutionName
        {
            get { return institutionName; }
            set { SetProperty(ref institutionName, value); }
        }

        string velmeTecDevice;

        [Display(Name = "设备名称")]
        public string VelmeTecDevice
        {
            get { return velmeTecDevice; }
            set { SetProperty(ref velmeTecDevice, value); }
        }

        DateTime? expireOn;

        [Display(Name = "到期时间")]
        public DateTime? ExpireOn
        {
            get { return expireOn; }
            set { SetProperty(ref expireOn, value); }
        }

        int examCount;

        [Display(Name = "总检查次数")]
        public int ExamCount
        {
            get { return examCount; }
            set { SetProperty(ref examCount, value); }
        }

        DateTime? createdOn;

        [Display(Name = "创建时间")]
        public DateTime? CreatedOn
        {
            get { return createdOn; }
            set { SetProperty(ref createdOn, value); }
        }

        /// <summary>
        /// ExamCount is the total allowance and RemainingTimes is what is left of it. A key added
        /// through PPEManagementController starts with both equal.
        /// </summary>
        int remainingTimes;

        [Display(Name = "剩余次数")]
        public int RemainingTimes
        {
            get { return remainingTimes; }
            set { SetProperty(ref remainingTimes, value); }
        }

        string deviceSystemVersion;

        [Display(Name = "设备系统版本")]
        public string DeviceSystemVersion
        {
            get { return deviceSystemVersion; }
            set { SetProperty(ref deviceSystemVersion, value); }
        }



        DateTime? fileExpireOn;

        [Display(Name = "文件有效日期")]
        public DateTime? FileExpireOn
        {
            get { return fileExpireOn; }
            set { SetProperty(ref fileExpireOn, value); }
        }

        DateTime? importedAt;

        [Display(Name = "导入时间")]
        public DateTime? ImportedAt
        {
            get { return importedAt; }
            set { SetProperty(ref importedAt, value); }
        }

        /// <summary>
        /// Mirrors the payload flag that SynchronizeImportedPpeRecord sets, together with
        /// ImportedAt, when a device reports the key as imported.
        /// </summary>
        bool imported;

        [Display(Name = "是否已同步")]
        public bool Imported
        {
            get { return imported; }
            set { SetProperty(ref imported, value); }
        }

        /// <summary>
        /// Dates are copied as they are, with no conversion back to UTC, so a value shown as 16:00
        /// local on a UTC+8 machine goes into the payload as 16:00, not 08:00Z.
        /// </summary>
        public RealtimePPEKeyPayload ToRealtimePPEKeyPayload()
        {
            return new RealtimePPEKeyPayload
            {
                UID = this.UID,
                IssueTo = this.IssueTo,
                InstitutionId = this.InstitutionId,
                InstitutionName = this.InstitutionName,
                VelmeTecDevice = this.VelmeTecDevice,
                ExpireOn = this.ExpireOn,
                ExamCount = this.ExamCount,
                CreatedOn = this.CreatedOn,
                RemainingTimes = this.RemainingTimes,
                DeviceSystemVersion = this.DeviceSystemVersion,
                FileExpireOn = this.FileExpireOn,
                Imported = this.Imported,
                ImportedAt = this.ImportedAt,

            };
        }
    }
}
