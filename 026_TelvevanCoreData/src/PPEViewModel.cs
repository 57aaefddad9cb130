/*
 * Presents one PPE key record for display and editing. Each value lives in a private backing field
 * behind a plain property, and every property except PPEKeyUID carries a Display name that UI and
 * validation code can use as its caption. ToRealtimePPEKeyPayload copies the values into a new
 * PPEModel.RealtimePPEKeyPayload. The using alias on this line lets the code name that namespace's
 * types as PPEModel.X.
 */
using PPEModel = Telvevan.Core.Data.PPEModel;

using System;
using System.ComponentModel.DataAnnotations;

namespace Telvevan.Core.Data {
    /// <summary>
    ///  PPE计算工具模型
    /// </summary>
    public class PPEViewModel {

        /// <summary>
        /// Every backing field starts at its type's default of null, 0 or false, so a new model
        /// shows an exam count and remaining times of 0 until they are set.
        /// </summary>
        private string uid = null;

        private string issueTo = null;

        private string institutionId = null;

        private string institutionName = null;

        private string velmeTecDevice = null;

        private DateTime? expireOn = null;

        private int examCount = 0;

        private DateTime? createdOn = null;

        private int remainingTimes = 0;

        private string deviceSystemVersion = null;

        private DateTime? fileExpireOn = null;

        private DateTime? importedAt = null;

        private bool imported = false;

        private int? ppeKeyUID = null;

        [Display(Name = "UID")]
        public string UID {
            get { return uid; }
            set { uid = value; }
        }

        [Display(Name = "授权对象")]
        public string IssueTo {
            get { return issueTo; }
            set { issueTo = value; }
        }

        [Display(Name="机构ID")]
        public string InstitutionId {
            get { return institutionId; }
            set { institutionId = value; }
        }
        [Display(Name="机构名")]
        public string InstitutionName {
            get { return institutionName; }
            set { institutionName = value; }
        }

        [Display(Name="设备名称")]
        public string VelmeTecDevice {
            get { return velmeTecDevice; }
            set { velmeTecDevice = value; }
        }

        [Display(Name="到期时间")]
        public DateTime? ExpireOn {
            get { return expireOn; }
            set { expireOn = value; }
        }

        [Display(Name="总检查次数")]
        public int ExamCount {
            get { return examCount; }
            set { examCount = value; }
        }

        [Display(Name="创建时间")]
        public DateTime? CreatedOn {
            get { return createdOn; }
            set { createdOn = value; }
        }

        /// <summary>
        /// ExamCount and RemainingTimes are stored independently; nothing here derives one from the
        /// other or keeps RemainingTimes within ExamCount.
        /// </summary>
        [Display(Name="剩余次数")]
        public int RemainingTimes {
            get { return remainingTimes; }
            set { remainingTimes = value; }
        }

        [Display(Name="设备系统版本")]
        public string DeviceSystemVersion {
            get { return deviceSystemVersion; }
            set { deviceSystemVersion = value; }
        }

        [Display(Name = "文件有效日期")]
        public DateTime? FileExpireOn {
            get { return fileExpireOn; }
            set { fileExpireOn = value; }
        }

        [Display(Name = "导入时间")]
        public DateTime? ImportedAt {
            get { return importedAt; }
            set { importedAt = value; }
        }
        
        [Display(Name="是否已同步")]
        public bool Imported {
            get { return imported; }
            set { imported = value; }
        }

        /// <summary>
        /// PPEKeyUID is the only property without a Display attribute and the only one that
        /// ToRealtimePPEKeyPayload does not copy.
        /// </summary>
        public int? PPEKeyUID {
            get { return ppeKeyUID; }
            set { ppeKeyUID = value; }
        }
        /// <summary>
        /// Builds a new payload on each call by copying the other thirteen property values one to
        /// one. The copied values are strings, numbers, flags and nullable dates, so later edits to
        /// this model do not reach a payload that was already returned.
        /// </summary>
        public PPEModel.RealtimePPEKeyPayload ToRealtimePPEKeyPayload() {
            return new PPEModel.RealtimePPEKeyPayload() {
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
