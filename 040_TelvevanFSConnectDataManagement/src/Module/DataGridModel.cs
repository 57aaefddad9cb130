/*
 * Wraps one DataManagementview record as a grid row and exposes each column as a property tagged
 * with a Description caption. Every getter recomputes its value from the wrapped record on each
 * read, applying fallbacks between alternative fields, unit scaling, localized gender text, age
 * calculation and "-" placeholders. Setters write to private fields, and some also raise change
 * notification, but the getters keep returning values derived from the record. Percentage,
 * ListViewSelectedItem, PieTitleModel and TaskBar are plain data holders for chart, list and
 * summary displays.
 */
using System;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using ComponentModel = System.ComponentModel;

namespace Telvevan.FSConnect.DataManagement.Module
{
	/// <summary>
	/// 展示的条目
	/// </summary>
	public class DataGridModel : ViewModelBase
	{
		/// <summary>
		/// The record every column is computed from, fixed at construction. Most getters
		/// dereference it without a null check, so it must not be null.
		/// </summary>
		readonly Core.Data.DataManagementview _dataexportview;
		public DataGridModel(IServiceContainer container, Core.Data.DataManagementview dataexportview) : base(container)
		{
			this._dataexportview = dataexportview;
		}
		
		/// <summary>
		/// 序号
		/// </summary>
		[ComponentModel.Description(@"序号")]
		public string IndexHeader
		{
			// The only property whose getter returns its own stored value; SetProperty stores it
			// and raises notification.
			get { return indexHeader; }
			set { SetProperty(ref indexHeader, value); }
		}


		/// <summary>
		/// 预约单号
		/// </summary>
		[ComponentModel.Description(@"预约单号")]
		public string WorkListUid
		{
			get { return this._dataexportview.WorklistUid; }
			set
			{
				_worklistuid = value;
				this.RaisePropertyChanged("WorkListUid");
			}
		}

		/// <summary>
		/// 病案号
		/// </summary>
		[ComponentModel.Description(@"病案号")]
		public string Code
		{
			get { return this._dataexportview.Code; }
			set
			{
				_code = value;
				this.RaisePropertyChanged("Code");
			}
		}

		/// <summary>
		/// 姓名
		/// </summary>
		[ComponentModel.Description(@"姓名")]
		public string Name
		{
			// Joins last and first name with a space, so "Li" and "Wei" give "Li Wei". A missing
			// part still leaves the space.
			get { return this._dataexportview.LastName + " " + this._dataexportview.FirstName; }
			set
			{
				_name = value;
				this.RaisePropertyChanged("Name");
			}
		}

		/// <summary>
		/// 性别
		/// </summary>
		[ComponentModel.Description(@"性别")]
		public string Gender
		{
			get
			{
				// Only "1" and "2" map to male and female. "0", null and any other code show the
				// unknown text.
				switch (_dataexportview.Gender)
				{
					case "0":
						return FSConnect.Localization.Resources.GenderEnum_Unknown;
					case "1":
						return FSConnect.Localization.Resources.GenderEnum_Male;
					case "2":
						return FSConnect.Localization.Resources.GenderEnum_Female;
					default:
						return FSConnect.Localization.Resources.GenderEnum_Unknown;
				}
			}
			set
			{
				_gender = value;
				this.RaisePropertyChanged("Gender");
			}
		}
		/// <summary>
		/// 年龄
		/// </summary>
		[ComponentModel.Description(@"年龄")]
		public string Birth
		{
			get
			{
				// Age is measured at the report Date, converted to UTC, rather than at the current
				// time. It is null when either date is missing or the birth text does not parse.
				// The setter raises no notification.
				var sDate = _dataexportview.DateofBirth;
				return GetAge(sDate, this._dataexportview.Date?.ToDateTime().ToUniversalTime());
			}

			set
			{
				_birth = value;
			}
		}
		/// <summary>
		/// 检查单位部位
		/// </summary>
		[ComponentModel.Description(@"部位")]
		public int ExamOrgan
		{
			get { return this._dataexportview.ExamOrgan; }
			set { organ = value; }
		}
		/// <summary>
		/// 身高
		/// </summary>
		[ComponentModel.Description(@"身高")]
		public string Height
		{
			get
			{
				// Uses Height unless it is empty or "0", then falls back to PatientHeight under
				// the same test. If both fail, the result is "".
				if (string.IsNullOrEmpty(_dataexportview.Height) || _dataexportview.Height == "0")
				{
					if (!string.IsNullOrEmpty(_dataexportview.PatientHeight) && _dataexportview.PatientHeight != "0")
						return this._dataexportview.PatientHeight;
				}
				else
				{
					return this._dataexportview.Height;
				}
				return "";
			}
			set
			{
				_height = value;
				this.RaisePropertyChanged("Height");
			}
		}

		/// <summary>
		/// 体重
		/// </summary>
		[ComponentModel.Description(@"体重")]
		public string Weight
		{
			get
			{
				// Falls back to PatientWeight the same way as Height, and returns it unscaled. A
				// non-integer Weight such as "65.5" gives "". Values above 1000 are divided by
				// 1000, so "65500" gives "65.5", while "70" stays "70".
				if (string.IsNullOrEmpty(_dataexportview.Weight) || _dataexportview.Weight == "0")
				{
					if (!string.IsNullOrEmpty(_dataexportview.PatientWeight) && _dataexportview.PatientWeight != "0")
						return this._dataexportview.PatientWeight;
				}
				else//换算成kg
				{
					if (int.TryParse(_dataexportview.Weight, out int w))
					{
						if (w > 1000)
						{
							return (w / 1000d).ToString();
						}
						return w.ToString();
					}
				}
				return "";
			}
			set
			{
				_weight = value;
				this.RaisePropertyChanged("Weight");
			}
		}
		/// <summary>
		/// 医生姓名
		/// </summary>
		[ComponentModel.Description(@"医生姓名")]
		public string DoctorName
		{
			get
			{
				// Prefers ReferringPhysician and shows ApplyDocName only when it is null or empty.
				if (!string.IsNullOrEmpty(this._dataexportview.ReferringPhysician))
					return this._dataexportview.ReferringPhysician;
				else
					return this._dataexportview.ApplyDocName;
			}
			set
			{
				_doctorName = value;
				this.RaisePropertyChanged("DoctorName");
			}
		}
		/// <summary>
		/// 适应症
		/// </summary>
		[ComponentModel.Description(@"适应症")]
		public string Indication
		{
			get { return this._dataexportview.Indication; }
			set
			{
				_indication = value;
				this.RaisePropertyChanged("Indication");
			}
		}
		/// <summary>
		/// CAP
		/// </summary>
		[ComponentModel.Description(@"CAP")]
		public string CAPValue
		{
			get
			{
				// The enhanced algorithm flag selects EnhancedCapMean instead of CAPMedian. Null,
				// empty or "0" shows as "-".
				var capMedian= _dataexportview.IsEnhancedAlgorithm? _dataexportview.EnhancedCapMean : _dataexportview.CAPMedian;
					if (capMedian != null && capMedian != "" && capMedian != "0")
					{
						return capMedian;
					}
					else
						return "-";
			}

			set
			{
				_CAPValue = value;
				this.RaisePropertyChanged("CAPValue");
			}
		}
		/// <summary>
		/// E
		/// </summary>
		[ComponentModel.Description(@"E")]
		public string EValue
		{
			get
			{
				if (this._dataexportview.StiffnessMedianValue != null && this._dataexportview.StiffnessMedianValue != "")
				{
					// The stored value is divided by ten, so "85" gives "8.5"; the multiplication
					// by 1.0 leaves it unchanged. Non-numeric text makes double.Parse throw
					// FormatException. Parsing follows the current culture.
					return ((double.Parse(this._dataexportview.StiffnessMedianValue) / 10.0) * 1.0).ToString();
				}
				else
					return "-";

			}
			set
			{
				_EValue = value;
				this.RaisePropertyChanged("EValue");
			}
		}

		/// <summary>
		/// CAPIQR
		/// </summary>
		[ComponentModel.Description(@"CAP-IQR")]
		public string CAPIQR
		{
			get
			{
				// Picks EnhancedCapSD or CAPIQR using the same flag as CAPValue. It is shown only
				// when CAPValue is not "-", so a missing CAP hides the IQR even if one is stored.
				// Otherwise it is returned as stored, possibly null or empty.
				var capIQR= _dataexportview.IsEnhancedAlgorithm? _dataexportview.EnhancedCapSD : _dataexportview.CAPIQR;
					if (this.CAPValue == "-" || this.CAPValue == "" || this.CAPValue == null || this.CAPValue == "0")
						return "-";
					else
						return capIQR;

			}
			set
			{
				_CAPIQR = value;
				this.RaisePropertyChanged("CAPIQR");
			}
		}

		/// <summary>
		/// StiffnissIQR
		/// </summary>
		[ComponentModel.Description(@"E-IQR")]
		public string StiffnissIQR
		{
			get
			{
				if (this._dataexportview.StiffnessIQRValue != null && this._dataexportview.StiffnessIQRValue != "")
				{
					// Same scaling as EValue: "12" gives "1.2", and non-numeric text throws.
					return ((double.Parse(this._dataexportview.StiffnessIQRValue) / 10.0) * 1.0).ToString();
				}
				else
					return "-";
			}
			set
			{
				_stiffnissIQR = value;
				this.RaisePropertyChanged("StiffnissIQR");
			}
		}

		/// <summary>
		/// 设备号
		/// </summary>
		[ComponentModel.Description(@"设备型号")]
		public string DeviceType
		{
			get { return this._dataexportview.DeviceSerialNumber; }
			set
			{
				_deviceType = value;
				this.RaisePropertyChanged("DeviceType");
			}
		}

		/// <summary>
		/// 操作者
		/// </summary>
		[ComponentModel.Description(@"操作者")]
		public string Operator
		{
			get { return this._dataexportview.Operator; }
			set
			{
				_operator = value;
				this.RaisePropertyChanged("Operator");
			}
		}

		/// <summary>
		/// 预约时间
		/// </summary>
		[ComponentModel.Description(@"预约时间")]
		public DateTime? AppointmentTime
		{
			// Null when the record or Timebegin is null; otherwise the converted time is shifted
			// to local time.
			get { return _dataexportview?.Timebegin?.ToDateTime().ToLocalTime(); }
			set
			{
				_appointmentTime = value;
				this.RaisePropertyChanged("AppointmentTime");
			}
		}

		/// <summary>
		/// 到诊时间
		/// </summary>
		[ComponentModel.Description(@"到诊时间")]
		public DateTime? ArrivalTime
		{
			get
			{
				// Empty or unparseable arrival text gives null. A parsed time with unspecified
				// kind is treated as UTC by ToLocalTime before shifting.
				if (string.IsNullOrEmpty(_dataexportview?.Timearrival))
					return null;
				else if (DateTime.TryParse(_dataexportview?.Timearrival, out DateTime arrivalTime))
				{
					return arrivalTime.ToLocalTime();
				}
				else
					return null;
			}
			set
			{
				_arrivalTime = value;
				this.RaisePropertyChanged("ArrivalTime");
			}
		}

		/// <summary>
		/// 报告时间
		/// </summary>
		[ComponentModel.Description(@"报告时间")]
		public DateTime? Date
		{
			get { return _dataexportview?.Date; }
			set
			{
				_date = value;
				this.RaisePropertyChanged("Date");
			}
		}
		/// <summary>
		/// 患者ID
		/// </summary>
		[ComponentModel.Description(@"患者ID")]
		public string PatientId
		{
			get
			{
				return this._dataexportview.Patientid;
			}
			set
			{
				_patientid = value;
				this.RaisePropertyChanged("PatientId");
			}
		}
		/// <summary>
		/// 住院号
		/// </summary>
		[ComponentModel.Description(@"住院号")]
		public string InPatientCode
		{
			// From here on, setters only store the field and raise no change notification.
			get { return this._dataexportview.InPatientNo; }
			set
			{
				inPatientCode = value;
			}
		}

		/// <summary>
		/// 门诊号
		/// </summary>
		[ComponentModel.Description(@"门诊号")]
		public string OutPatientCode
		{
			get { return this._dataexportview.OutPatientNo; }
			set
			{
				outPatientCode = value;
			}
		}

		/// <summary>
		/// 联系方式
		/// </summary>
		[ComponentModel.Description(@"联系方式")]
		public string Contact
		{
			get { return this._dataexportview.Contact; }
			set
			{
				contact = value;
			}
		}

		/// <summary>
		/// 申请科室
		/// </summary>
		[ComponentModel.Description(@"申请科室")]
		public string ApplyDept
		{
			get { return this._dataexportview.ApplyDeptName; }
			set
			{
				applyDept = value;
			}
		}

		/// <summary>
		/// 医师意见
		/// </summary>
		[ComponentModel.Description(@"医师意见")]
		public string Comments
		{
			get { return this._dataexportview.Comment; }
			set
			{
				comments = value;
			}
		}

		/// <summary>
		/// 检查类型
		/// </summary>
		[ComponentModel.Description(@"检查类型")]
		public string ExamType
		{
			get { return this._dataexportview.ExamType; }
			set
			{
				examType = value;
			}
		}

		/// <summary>
		/// AST
		/// </summary>
		[ComponentModel.Description(@"AST")]
		public string AST
		{
			get { return this._dataexportview.AST; }
			set
			{
				ast = value;
			}
		}

		/// <summary>
		/// ALT
		/// </summary>
		[ComponentModel.Description(@"ALT")]
		public string ALT
		{
			get { return this._dataexportview.ALT; }
			set
			{
				alt = value;
			}
		}

		/// <summary>
		/// ALB
		/// </summary>
		[ComponentModel.Description(@"ALB")]
		public string ALB
		{
			get { return this._dataexportview.ALB; }
			set
			{
				alb = value;
			}
		}

		/// <summary>
		/// TBIL
		/// </summary>
		[ComponentModel.Description(@"TBIL")]
		public string TBIL
		{
			get { return this._dataexportview.TBIL; }
			set
			{
				tbil = value;
			}
		}

		/// <summary>
		/// PLT
		/// </summary>
		[ComponentModel.Description(@"PLT")]
		public string PLT
		{
			get { return this._dataexportview.PLT; }
			set
			{
				plt = value;
			}
		}

		/// <summary>
		/// FAST
		/// </summary>
		[ComponentModel.Description(@"FAST")]
		public string FAST
		{
			get { return this._dataexportview.FAST; }
			set
			{
				fast = value;
			}
		}

		/// <summary>
		/// AMAP
		/// </summary>
		[ComponentModel.Description(@"AMAP")]
		public string AMAP
		{
			get { return this._dataexportview.AMAP; }
			set
			{
				amap = value;
			}
		}

		/// <summary>
		/// FIB4
		/// </summary>
		[ComponentModel.Description(@"FIB4")]
		public string FIB4
		{
			get { return this._dataexportview.FIB4; }
			set
			{
				fib4 = value;
			}
		}
		/// <summary>
		/// Agile3
		/// </summary>
		[ComponentModel.Description(@"Agile3")]
		public string Agile3
		{
			get { return this._dataexportview.Agile3; }
			set
			{
				agile3 = value;
			}
		}
		/// <summary>
		/// Agile4
		/// </summary>
		[ComponentModel.Description(@"Agile4")]
		public string Agile4
		{
			get { return this._dataexportview.Agile4; }
			set
			{
				agile4 = value;
			}
		}


		#region privateKey
		
		/// <summary>
		/// Backing fields for the setters; apart from indexHeader, no getter reads them.
		/// </summary>
		private string indexHeader;
		private string _worklistuid;
		private string _code;
		private string _name;
		private string _gender;
		private string _birth;
		private int organ;
		private string _height;
		private string _weight;
		private string _doctorName;
		private string _indication;
		private string _CAPValue;
		private string _EValue;
		private string _CAPIQR;
		private string _stiffnissIQR;
		private string _deviceType;
		private string _operator;
		private DateTime? _appointmentTime;
		private DateTime? _arrivalTime;
		private DateTime? _beginTime;
		private DateTime? _date;
		private string _patientid;
		private string inPatientCode;
		private string outPatientCode;
		private string contact;
		private string applyDept;
		private string comments;
		private string examType;
		private string ast;
		private string alt;
		private string alb;
		private string tbil;
		private string plt;
		private string fast;
		private string amap;
		private string fib4;
		private string agile3;
		private string agile4;
		#endregion privateKey

		/// <summary>
		/// Subtracts the birth year from the exam year, then takes one year off if the exam month
		/// and day come before the birth month and day. Example: year gap 34, birth on month 6 day
		/// 15, exam on month 6 day 14 gives 33; an exam on day 15 gives 34. An empty birth, a null
		/// exam date or unparseable birth text gives null.
		/// </summary>
		public string GetAge(string birth, DateTime? examDate)
		{
			if (birth == "" || birth == null || examDate == null)
				return null;
			else if (DateTime.TryParse(birth, out var birthDate))
			{
				DateTime birthdayThisYear = birthDate.Date;
				DateTime now = (DateTime) examDate;
				int age = now.Year - birthdayThisYear.Year;
				if (now.Month < birthdayThisYear.Month || (now.Month == birthdayThisYear.Month && now.Day < birthdayThisYear.Day))
				{
					age--;
				}
				return age.ToString();
			}
			else
				return null;
		}

	}

	/// <summary>
	/// 条形统计图
	/// </summary>
	public class Percentage
	{
		/// <summary>
		/// A label and its count for one bar of a bar chart.
		/// </summary>
		public string strName { get; set; }
		public int count { get; set; }

		/// <summary>
		/// 条形统计图
		/// </summary>
		public Percentage()
		{

		}
	}

	/// <summary>
	/// 统计栏
	/// </summary>
	[Serializable]
	public class ListViewSelectedItem
	{
		/// <summary>
		/// Returns Key, so anything that displays the item through ToString shows its key.
		/// </summary>
		public override string ToString()
		{
			return this.Key;
		}

		/// <summary>
		/// 统计栏
		/// </summary>
		public bool IsSelected { get; set; }

		/// <summary>
		/// 统计栏
		/// </summary>
		public string Key { get; set; }

		/// <summary>
		/// 统计栏
		/// </summary>
		public string Value { get; set; }
	}

	/// <summary>
	/// A pie-chart legend title paired with the brush used to draw it.
	/// </summary>
	public class PieTitleModel
	{
		public string Title { get; set; }
		public System.Windows.Media.Brush TitleColor { get; set; }
	}

	/// <summary>
	/// 任务栏模型
	/// </summary>
	public class TaskBar
	{
		private string _percentage;

		public System.Windows.Media.Brush Color { get; set; }

		public string Icon { get; set; }
		public string Title { get; set; }
		public int Data { get; set; }

		public int YesterdayNum { get; set; }//昨日数量
		public string Msg { get; set; }
		public string Percentage { get; set; }
	}
}
