/*
 * Edits an existing institution in a popup. OnSetpayload copies the passed InstitutionViewModel
 * into bindable properties, loads the device list and the stored signature image, then snapshots
 * the editable values so that IsDirty can tell user edits apart from the load. The image commands
 * read a picked file into a base64 string, and the combo-box handler expands a selection of the ID
 * -1 entry into every device. Edit runs on a background task. It checks that newly selected
 * devices are not bound to another institution, saves the institution and updates the per-device
 * bindings. It then saves the signature image, applies the cloned configuration and writes an
 * audit log before closing the popup on success.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
	public class EditInstitutionViewModel : PopupViewModel
	{
		private readonly IInstitutionService _institutionService;

		private IDevicePropertyProxy _devicePropertyService;

		private IInstitutionImageClientService _institutionImageService;

		private InstitutionViewModel oldInstitutionInfo;

		/// <summary>
		/// Clone of the shared configuration that TargetDevices reads and writes. Edit applies and
		/// saves it, so Cancel leaves the shared configuration untouched.
		/// </summary>
		private IConfiguration _copy;

		private IUserManager _userManager;

		/// <summary>
		/// Logo as base64 text, taken from the payload or from ConvertImage.
		/// </summary>
		private string _imageSouce;

		/// <summary>
		/// Signature image as base64 text. It is loaded from the image service by institution id
		/// and saved back in Edit, apart from the other fields.
		/// </summary>
		private string _signImageSouce;

		private string imagePath;

		/// <summary>
		/// Snapshot of field values keyed by property name, written by ResetObservableFields and
		/// read by IsObservableFieldChanged. It stays empty until the first snapshot, and until
		/// then IsDirty is false.
		/// </summary>
		private readonly IDictionary<string, object> _observedFields = new Dictionary<string, object>();

		private int _id;

		private string _issueTo;

		private string _title;

		private string _institutionId;

		private bool _isActive;

		private string _address;

		private string _externalCode;

		private ObservableCollection<LicDevice> devices;

		private ObservableCollection<LicDevice> selectedDevice;

		public string ImageSouce
		{
			get
			{
				return _imageSouce;
			}
			set
			{
				_imageSouce = value;
				RaisePropertyChanged("ImageSouce");
				// IsDirty is computed, so the setters of compared fields raise it by name to
				// refresh its bindings.
				OnPropertyChanged("IsDirty");
			}
		}

		public string SignImageSouce
		{
			get
			{
				return _signImageSouce;
			}
			set
			{
				_signImageSouce = value;
				RaisePropertyChanged("SignImageSouce");
				OnPropertyChanged("IsDirty");
			}
		}

		public string ImagePath
		{
			get
			{
				return imagePath;
			}
			set
			{
				imagePath = value;
				RaisePropertyChanged("ImagePath");
			}
		}

		public RelayCommand CancelCommand { get; set; }

		public RelayCommand EditCommand { get; set; }

		public string TargetDevices
		{
			get
			{
				// Kept in the cloned configuration rather than a field, so the value persists only
				// after Edit applies the clone.
				return _copy.GetValue<string>("TargetDevices");
			}
			set
			{
				_copy.SetValue("TargetDevices", value);
				RaisePropertyChanged("TargetDevices");
			}
		}

		public int ID
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
				RaisePropertyChanged("ID");
			}
		}

		public string IssueTo
		{
			get
			{
				return _issueTo;
			}
			set
			{
				_issueTo = value;
				RaisePropertyChanged("IssueTo");
			}
		}

		public string Title
		{
			get
			{
				return _title;
			}
			set
			{
				SetProperty(ref _title, value, "Title");
			}
		}

		public string InstitutionId
		{
			get
			{
				return _institutionId;
			}
			set
			{
				_institutionId = value;
				RaisePropertyChanged("InstitutionId");
			}
		}

		public bool IsActive
		{
			get
			{
				return _isActive;
			}
			set
			{
				_isActive = value;
				RaisePropertyChanged("IsActive");
			}
		}

		public string Address
		{
			get
			{
				return _address;
			}
			set
			{
				_address = value;
				RaisePropertyChanged("Address");
			}
		}

		public string ExternalCode
		{
			get
			{
				return _externalCode;
			}
			set
			{
				_externalCode = value;
				RaisePropertyChanged("ExternalCode");
				OnPropertyChanged("IsDirty");
			}
		}

		public RelayCommand ImportImageCommand { get; set; }

		public RelayCommand ImportSignImageCommand { get; set; }

		public ObservableCollection<LicDevice> Devices
		{
			get
			{
				return devices;
			}
			set
			{
				devices = value;
				RaisePropertyChanged("Devices");
			}
		}

		public ObservableCollection<LicDevice> SelectedDevice
		{
			get
			{
				return selectedDevice;
			}
			set
			{
				selectedDevice = value;
				RaisePropertyChanged("SelectedDevice");
				OnPropertyChanged("IsDirty");
			}
		}

		/// <summary>
		/// Title and the signature image are compared against the snapshot like the other fields.
		/// SelectedDevice is compared by reference, so adding to or removing from the same
		/// collection does not count as a change.
		/// </summary>
		public bool IsDirty => IsObservableFieldChanged("Title", Title) || IsObservableFieldChanged("Address", Address) || IsObservableFieldChanged("IsActive", IsActive) || IsObservableFieldChanged("ImageSouce", ImageSouce) || IsObservableFieldChanged("SignImageSouce", SignImageSouce) || IsObservableFieldChanged("ExternalCode", ExternalCode) || IsObservableFieldChanged("SelectedDevice", SelectedDevice);

		public EditInstitutionViewModel(IServiceContainer container)
			: base(container)
		{
			// Working on a clone keeps unsaved edits out of the shared configuration until Edit
			// calls ApplyChanges.
			_copy = _configuration.Clone();
			_userManager = _container.Resolve<IUserManager>();
			_institutionService = _container.Resolve<IInstitutionService>();
			_devicePropertyService = _container.Resolve<IDevicePropertyProxy>();
			_institutionImageService = _container.Resolve<IInstitutionImageClientService>();
			CancelCommand = new RelayCommand(Cancel);
			EditCommand = new RelayCommand(Edit);
			// Both collections start empty, so bindings see collections rather than null before a
			// payload arrives.
			Devices = new ObservableCollection<LicDevice>();
			SelectedDevice = new ObservableCollection<LicDevice>();
			ImportImageCommand = new RelayCommand(ImportImage);
			ImportSignImageCommand = new RelayCommand(ImportSignImage);
		}

		private void ImportSignImage()
		{
			// An empty result means the dialog was cancelled or the file was rejected, so the
			// current signature is kept.
			string image = ConvertImage();
			if (!string.IsNullOrEmpty(image))
			{
				SignImageSouce = image;
			}
		}

		/// <summary>
		/// Returns the picked file as base64. It returns an empty string when the dialog is
		/// cancelled, when the file is missing or when the file is larger than 2,097,152 bytes (2 ×
		/// 1024 × 1024). The size message shows kilobytes by integer division, so a 3,145,728-byte
		/// file is reported as 3072KB.
		/// </summary>
		private string ConvertImage()
		{
			using (System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog())
			{
				openFileDialog.Filter = "图像文件|*.jpg;*.png;*.jpeg;*.bmp;*.gif|所有文件|*.*";
				if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					if (File.Exists(openFileDialog.FileName))
					{
						FileInfo fileInfo = new FileInfo(openFileDialog.FileName);
						if (fileInfo.Length > 2097152)
						{
							ShowMessage($"图片文件大小超过限制（2MB）：{fileInfo.Length / 1024}KB");
							return string.Empty;
						}
						using (FileStream fileStream = File.OpenRead(openFileDialog.FileName))
						{
							return Convert.ToBase64String(ImageHelper.StreamToByteArray(fileStream));
						}
					}
					ShowMessage("图片路径不存在：" + openFileDialog.FileName);
				}
			}
			return string.Empty;
		}

		private void ImportImage()
		{
			string image = ConvertImage();
			if (!string.IsNullOrEmpty(image))
			{
				ImageSouce = image;
			}
		}

		private void Cancel()
		{
			// Closes with false and saves nothing, so the configuration clone is simply dropped.
			base.ViewContainer?.Close(false);
		}

		protected override void OnViewLoaded()
		{
			base.OnViewLoaded();
		}

		/// <summary>
		/// async void: the payload is applied across several awaits, so the view can show before
		/// devices and the signature finish loading. Payloads of other types are ignored.
		/// </summary>
		protected override async void OnSetpayload(object payload)
		{
			if (payload is InstitutionViewModel)
			{
				InstitutionViewModel institutionInfo = payload as InstitutionViewModel;
				oldInstitutionInfo = institutionInfo;
				ID = institutionInfo.ID;
				InstitutionId = institutionInfo.InstitutionId;
				Address = institutionInfo.Address;
				IssueTo = institutionInfo.IssueTo;
				Title = institutionInfo.Title;
				ExternalCode = institutionInfo.ExternalCode;
				IsActive = institutionInfo.IsActive;
				ImageSouce = institutionInfo.Logo;
				ImagePath = institutionInfo.ImagePath;
				// Devices is replaced rather than filled, so a null or empty reply still leaves an
				// empty collection instead of null.
				IEnumerable<LicDevice> devs = await _institutionService.GetLicDevices();
				if (devs != null && devs.Any())
				{
					Devices = new ObservableCollection<LicDevice>(devs);
				}
				else
				{
					Devices = new ObservableCollection<LicDevice>();
				}
				SelectedDevice = new ObservableCollection<LicDevice>();
				if (!string.IsNullOrEmpty(institutionInfo.Devices))
				{
					// Devices is a comma-separated list of serial numbers matched against the
					// loaded device list. Empty segments and unknown serials are dropped, so
					// "F01,,F09" against a list that holds only F01 selects just F01.
					string[] array = institutionInfo.Devices.Split(',');
					foreach (string s in array)
					{
						if (!string.IsNullOrEmpty(s))
						{
							LicDevice licDevice = Devices.FirstOrDefault((LicDevice i) => i.SerialNumber == s);
							if (licDevice != null)
							{
								SelectedDevice.Add(licDevice);
							}
						}
					}
				}
				// The setter ran while the new collection was still empty, so bindings are
				// notified again now that it is filled.
				RaisePropertyChanged("SelectedDevice");
				if (!string.IsNullOrEmpty(InstitutionId))
				{
					try
					{
						SignImageSouce = await LoadInstitutionSignImage(InstitutionId);
					}
					catch (Exception ex)
					{
						// Closed unsaved, so a save cannot overwrite the stored signature with an
						// empty one.
						ShowMessage("加载机构签名图片失败：" + ex.Message);
						_log.Error(ex);
						Close(false);
						return;
					}
				}
				// The snapshot is taken last, so values set during loading, including the
				// signature, do not count as edits.
				ResetObservableFields();
			}
		}

		/// <summary>
		/// Returns an empty string when the id is empty or the service returns nothing. Exceptions
		/// from the service pass to the caller.
		/// </summary>
		private async Task<string> LoadInstitutionSignImage(string institutionId)
		{
			if (!string.IsNullOrEmpty(institutionId))
			{
				string image = await _institutionImageService?.GetImageStrByInstitutionId(institutionId);
				if (!string.IsNullOrEmpty(image))
				{
					return image;
				}
			}
			return string.Empty;
		}

		public void RadComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				// Reacts only to additions from a RadComboBox; removals and other senders are
				// ignored.
				if (sender is Telerik.Windows.Controls.RadComboBox && e.AddedItems != null && e.AddedItems.Count > 0)
				{
					foreach (object addedItem in e.AddedItems)
					{
						// Picking an entry with ID -1 adds every device in Devices that is not
						// already selected, and the loop stops at the first such entry. An added
						// item that is not a LicDevice throws on the cast and is only logged.
						if (((LicDevice)addedItem).ID == -1)
						{
							foreach (LicDevice device in Devices)
							{
								if (!SelectedDevice.Contains(device))
								{
									SelectedDevice.Add(device);
								}
							}
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex);
			}
		}

		/// <summary>
		/// Null and the empty string compare as equal, so a field going from null to "" is not a
		/// change. Bools compare by value through object.Equals, and collections by reference. A
		/// key that is not in the snapshot never counts as changed.
		/// </summary>
		private bool IsObservableFieldChanged(string key, object value)
		{
			if (_observedFields.ContainsKey(key))
			{
				return !object.Equals(_observedFields[key] ?? string.Empty, value ?? string.Empty);
			}
			return false;
		}

		/// <summary>
		/// Clearing first lets repeated calls avoid duplicate-key exceptions. IsDirty reads every
		/// key stored here except IssueTo.
		/// </summary>
		private void ResetObservableFields()
		{
			_observedFields.Clear();
			_observedFields.Add("IssueTo", IssueTo);
			_observedFields.Add("Address", Address);
			_observedFields.Add("IsActive", IsActive);
			_observedFields.Add("ExternalCode", ExternalCode);
			_observedFields.Add("SelectedDevice", SelectedDevice);
			_observedFields.Add("ImageSouce", ImageSouce);
			_observedFields.Add("Title", Title);
			_observedFields.Add("SignImageSouce", SignImageSouce);
		}

		public bool OnEditCanExecute()
		{
			return IsDirty;
		}

		private void Edit()
		{
			// IssueTo is the only required field; the others may be empty.
			if (string.IsNullOrWhiteSpace(IssueTo))
			{
				ShowNotification(NotificationType.Error, "信息填写不完整");
				return;
			}
			// The rest runs on a thread-pool thread, so dialogs and closing the popup go through
			// ExecuteOnUIThread.
			Task.Run(async delegate
			{
				bool result;
				try
				{
					List<string> devices = new List<string>();
					// Current bindings are read fresh from the service. A null reply makes the
					// List constructor below throw, and the outer catch reports it.
					IEnumerable<InstitutionDevice> institutionDevices = await _institutionService.GetByInstitutionId(InstitutionId);
					IEnumerable<string> validSerialNumbers = institutionDevices?.Where((InstitutionDevice i) => i.IsValid).Select((InstitutionDevice w) => w.SerialNumber);
					List<string> boundDevices = new List<string>(validSerialNumbers);
					// devices is what UpdateInstitutionInfo receives. If an entry with ID -1 is
					// selected, it is every device in Devices with ID above 0; otherwise it is the
					// selected serials. With nothing selected it stays empty.
					if (SelectedDevice.Any())
					{
						if (SelectedDevice.Any((LicDevice p) => p.ID == -1))
						{
							devices = Devices.Where((LicDevice p) => p.ID > 0).Select((LicDevice p) => p.SerialNumber).ToList();
						}
						else
						{
							devices = SelectedDevice.Select((LicDevice s) => s.SerialNumber).ToList();
						}
					}
					// Serials used to work out which bindings change. If SelectedDevice is empty,
					// the join gives "" and Split returns one empty element, so every bound device
					// lands in removedDevices. For example, selected F01,F02 with bound F02,F03
					// gives added F01 and removed F03.
					string[] selectedSerialNumbers = string.Join(",", SelectedDevice?.Select((LicDevice device) => device?.SerialNumber) ?? new string[0]).Split(',');
					// Only non-empty serials that start with "F" are treated as added, so other
					// serials never get a binding.
					IEnumerable<string> addedDevices = selectedSerialNumbers.Except(boundDevices).Where((string d) => !string.IsNullOrEmpty(d) && d.StartsWith("F"));
					// Both queries are lazy and are re-evaluated at each Any and foreach below,
					// against the arrays already built.
					IEnumerable<string> removedDevices = boundDevices.Except(selectedSerialNumbers);
					if (addedDevices != null && addedDevices.Any())
					{
						foreach (string add in addedDevices)
						{
							// Each added device is checked before anything is saved. A
							// BindInstitutionID property that holds another institution's id shows
							// a warning and leaves the task, so the institution, its bindings and
							// the audit log are all left untouched.
							DeviceProperty property = await _devicePropertyService.GetByDeviceAndProperty(add, "BindInstitutionID");
							if (property != null && property.Value != InstitutionId)
							{
								Institution detail = await _institutionService.QueryByInstitutionIdAsync(property.Value);
								ExecuteOnUIThread(delegate
								{
									CustomMessageBox.Show("设备[" + add + "]已经与机构[" + property.Value + "-" + detail.IssueTo + "]存在绑定，请先移除此绑定关系后重试。", "警告！", MessageBoxButton.OK);
								}, DispatcherPriority.ApplicationIdle);
								return;
							}
						}
					}
					// Bindings change only after this update succeeds. Removals are sent in one
					// call, with the serials joined by commas.
					result = await _institutionService.UpdateInstitutionInfo(new InstitutionEditModel
					{
						ID = ID,
						Address = Address,
						Title = Title,
						ExternalCode = ExternalCode,
						IsActive = IsActive,
						Devices = devices,
						Logo = ImageSouce,
						ImagePath = ImagePath
					});
					if (result)
					{
						if (removedDevices != null && removedDevices.Any())
						{
							await _devicePropertyService.DeleteByDeviceAndProperty(string.Join(",", removedDevices), Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID));
						}
						if (addedDevices != null && addedDevices.Any())
						{
							foreach (string add2 in addedDevices)
							{
								if (!string.IsNullOrEmpty(add2) && add2.StartsWith("F"))
								{
									// Each add is guarded on its own, so one failed binding is
									// logged and the rest are still tried.
									try
									{
										await _devicePropertyService.Add(new DeviceProperty
										{
											Device = add2,
											Property = Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID),
											Value = InstitutionId
										});
									}
									catch (Exception ex)
									{
										_log.Error(ex);
									}
								}
							}
						}
					}
				}
				catch (Exception ex2)
				{
					// A failure anywhere in the block above ends the task here, skipping the
					// signature save, the configuration save and the audit log.
					ShowMessage("处理与机构的绑定关系失败：" + ex2.Message);
					_log.Error(ex2);
					return;
				}
				try
				{
					// Edits the signature record when one exists for this institution and adds one
					// otherwise. This step runs whatever result is, and a failure is reported
					// without stopping the steps after it.
					if (await _institutionImageService.GetByInstitutionImageId(InstitutionId) != null)
					{
						bool edited = await _institutionImageService.Edit(new InstitutionImage
						{
							ImageStr = SignImageSouce,
							ImageType = InstitutionImageTypeEnum.电子签名,
							InstitutionId = InstitutionId
						});
						if (edited)
						{
							ShowMessage("修改机构签名图片成功");
							_log.Info("修改机构签名图片成功");
						}
					}
					else
					{
						KeyValue<KeyValue<string, bool>, int> kvalue = await _institutionImageService.Add(new InstitutionImage
						{
							ImageStr = SignImageSouce,
							ImageType = InstitutionImageTypeEnum.电子签名,
							InstitutionId = InstitutionId
						});
						if (kvalue != null && kvalue.Key.Value)
						{
							ShowMessage("添加机构签名图片成功");
							_log.Info("添加机构签名图片成功");
						}
					}
				}
				catch (Exception ex3)
				{
					ShowMessage("添加机构签名图片失败：" + ex3.Message);
					_log.Error(ex3);
				}
				RaisePropertyChanged("TargetDevices");
				// Copies the clone, including TargetDevices, into the shared configuration and
				// persists it.
				base.Configuration.ApplyChanges(_copy);
				base.Configuration.Save();
				// The audit entry records only the outcome of UpdateInstitutionInfo, not the
				// binding or signature steps.
				await _userManager.CreateAuditLog(new AuditLog
				{
					Place = "机构管理",
					Operate = "编辑机构,机构编码:" + InstitutionId + ",机构名称:" + IssueTo,
					Result = (result ? "成功" : "失败")
				});
				ExecuteOnUIThread(delegate
				{
					if (result)
					{
						ShowMessage("修改成功");
						// Fields are cleared and the popup closes with true only on success; on
						// failure it stays open with its values.
						Address = null;
						ExternalCode = null;
						IssueTo = null;
						SelectedDevice = null;
						Devices = null;
						base.ViewContainer?.Close(true);
					}
					else
					{
						ShowMessage("修改失败");
					}
				}, DispatcherPriority.ApplicationIdle);
				// Retakes the snapshot, so IsDirty now compares against the values just submitted.
				ResetObservableFields();
			});
		}
	}
}
