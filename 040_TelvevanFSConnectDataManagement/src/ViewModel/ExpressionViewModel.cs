/*
 * Lets the user choose which DataGridModel properties to show, from a list built by reflection
 * over the properties that carry a Description and are not marked non-browsable. OnViewLoaded
 * fills TypeField and pre-ticks entries whose key appears in the incoming payload. The view
 * reports the current selection through SelectedFieldChangedCommand, which keeps
 * SelectedFilterItems in step. Every change to that collection snapshots it into
 * CallBackSelectedFields, which Save writes to configuration and returns as the dialog payload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections.Specialized;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.Core.Presentation.Listener.Observer;
using Telvevan.FSConnect.DataManagement.Common;
using System.Data;
using Telvevan.FSConnect.DataManagement.Module;


namespace Telvevan.FSConnect.DataManagement.ViewModel
{
	public class ExpressionViewModel : ViewModelBase
	{

		private KeyValue<string, Enum> selectedTypeItem;
		private ObservableCollection<ListViewSelectedItem> selectedFilterItems;
		private ObservableCollection<ListViewSelectedItem> typeField;
		private IConfiguration _copy;

		private object selectedItem;
		/// <summary>
		/// Maps each Description text to its property name; when two properties share a
		/// description, the first one is kept.
		/// </summary>
		public Dictionary<string, string> FieldDictionary = new Dictionary<string, string>();
		public ExpressionViewModel(IServiceContainer container)
			: base(container)
		{
			_copy = _configuration;
			TypeField = new ObservableCollection<ListViewSelectedItem>();
			SelectedFilterItems = new ObservableCollection<ListViewSelectedItem>();
			DeleteSelectedFieldCommand = new RelayCommand<string>(DeleteSelectedField);
			SelectedFieldChangedCommand = new RelayCommand<IEnumerable<object>>(o => { SelectedFieldChanged(o); });
			// Subscribed to the collection created just above, so every add or remove on it
			// refreshes the snapshot.
			SelectedFilterItems.CollectionChanged += SelectedFilterItems_CollectionChanged;
			SaveCommand = new RelayCommand(Save);
			CancelCommand = new RelayCommand(Cancel);
		}

		private void Cancel()
		{
			base.ViewContainer.Close(false);
		}

		private void SelectedFilterItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			if (sender != null)
			{
				var d = sender as ObservableCollection<ListViewSelectedItem>;
				// A new collection is made on each change, so the snapshot does not track later
				// edits; it stays null until the first change.
				this.CallBackSelectedFields = new ObservableCollection<ListViewSelectedItem>(d);
			}
		}



		private void Save()
		{
			// The selection is stored in configuration and saved before being handed back as the
			// payload; the dialog then closes with a true result.
			ListViewSelectedItems = this.CallBackSelectedFields;
			_copy.ApplyChanges(_configuration);
			_copy.Save();
			base.ViewContainer.Payload = CallBackSelectedFields;
			base.ViewContainer.Close(true);
		}

		private void SelectedFieldChanged(IEnumerable<object> d)
		{
			if (d != null)
			{
				var p = d.Cast<ListViewSelectedItem>();
				// Only the counts are compared: a larger set adds the missing items and a smaller
				// set removes the absent ones, so a set of equal size with different members
				// leaves the selection unchanged.
				if (p != null && p.Count() > SelectedFilterItems.Count)
				{
					foreach (var s in p.Where(s => !SelectedFilterItems.Contains(s)))
					{
						SelectedFilterItems.Add(s);
					}
				}
				else if (p != null && p.Count() < SelectedFilterItems.Count)
				{
					// Enumerates a copy because removing items from the collection being
					// enumerated would throw.
					foreach (var s in new ObservableCollection<ListViewSelectedItem>(SelectedFilterItems).Where(s => !p.Contains(s)))
					{
						SelectedFilterItems.Remove(s);
					}
				}
			}
		}

		private void DeleteSelectedField(string obj)
		{
			if (SelectedFilterItems != null && !string.IsNullOrEmpty(obj))
			{
				// Matches on Value, which holds the property name; when nothing matches, Remove
				// receives null and removes nothing.
				SelectedFilterItems.Remove(SelectedFilterItems.Where(s => s.Value == obj).FirstOrDefault());
			}
		}

		protected override void OnViewLoaded()
		{
			base.OnViewLoaded();
			// The reflection query is lazy and runs once for GetDic and again for the loop below.
			var propertys = InitReflectionProperty(typeof(DataGridModel));
			GetDic(propertys);
			foreach (var item in propertys)
			{
				if (ViewContainer.Payload != null)
				{
					// The payload is expected to be a sequence of ListViewSelectedItem; entries
					// are matched on Key, which holds the description text.
					if ((ViewContainer.Payload as IEnumerable<ListViewSelectedItem>).Any(i => i.Key == item.Key))
					{
						TypeField.Add(new ListViewSelectedItem() { IsSelected = true, Key = item.Key, Value = item.Value });
					}
					else
					{
						TypeField.Add(new ListViewSelectedItem() { IsSelected = false, Key = item.Key, Value = item.Value });
					}
				}
				else
				{
					TypeField.Add(new ListViewSelectedItem() { IsSelected = false, Key = item.Key, Value = item.Value });
				}

			}
		}

		public void PubSubEventMessage()
		{
			var msg = new MessageModel
			{
				Code = 200,
				Message = "操作成功",
				Data = "{}",
			};
			// Publishes a fixed success message on the "Experssion" channel.
			SubscriberManager<MessageModel>.Publish("Experssion", msg);
		}

		private void GetDic(IEnumerable<KeyValue<string, string>> keyValues)
		{
			foreach (var keyValue in keyValues)
			{
				if (!FieldDictionary.ContainsKey(keyValue.Key))
				{
					FieldDictionary.Add(keyValue.Key, keyValue.Value);
				}
			}
		}

		/// <summary>
		/// 用反射获取属性自定义特性特有的
		/// </summary>
		/// <param name="t"></param>
		/// <returns></returns>
		public IEnumerable<KeyValue<string, string>> InitReflectionProperty(Type t)
		{
			PropertyInfo[] pis = t.GetProperties();


			// Keeps public properties that are not marked non-browsable and do have a Description;
			// each becomes a pair of the description text as Key and the property name as Value.
			return pis.Where(pi =>
			{
				var browsableAttr = pi.GetCustomAttribute<BrowsableAttribute>();
				return (browsableAttr == null || browsableAttr.Browsable);
			}).Where(pi =>
			{
				var descAttr4Prop = pi.GetCustomAttribute<DescriptionAttribute>();
				if (descAttr4Prop != null)
				{
					return true;
				}
				return false;
			}).Select(pi =>
			{
				var desc4Prop = pi.GetCustomAttribute<DescriptionAttribute>();
				var fieldN = desc4Prop.Description;
				return new KeyValue<string, string>() { Key = fieldN, Value = pi.Name };
			});
		}

		/// <summary>
		/// 显示选中获取的TypeField
		/// </summary>
		public IEnumerable<ListViewSelectedItem> ListViewSelectedItems
		{
			get
			{
				// Backed by the configuration key rather than a field, so every read returns
				// whatever the configuration currently holds.
				return GetConfigValue<IEnumerable<ListViewSelectedItem>>("OtherSetting.ListViewSelectedItems");
			}
			set
			{
				SetConfigValue<IEnumerable<ListViewSelectedItem>>("OtherSetting.ListViewSelectedItems", value);
				OnPropertyChanged("ListViewSelectedItems");
			}
		}



		/// <summary>
		/// 获枚举类的所有值
		/// </summary>
		public Array TypeItems
		{
			get
			{
				// Builds a new array on every read, with each FilterItemEnum value paired with its
				// description text.
				return Enum.GetValues(typeof(FilterItemEnum)).Cast<Enum>().Select(e => new KeyValue<string, Enum>() { Key = EnumHelper.GetEnumDescription(e), Value = e }).ToArray();
			}
		}
		/// <summary>
		/// 所选下拉项
		/// </summary>
		public KeyValue<string, Enum> SelectedTypeItem
		{ 
			get => selectedTypeItem;
			set => SetProperty(ref selectedTypeItem, value);
		}
		/// <summary>
		/// 所选字段
		/// </summary>
		public ObservableCollection<ListViewSelectedItem> SelectedFilterItems {
			get => selectedFilterItems;
			set => SetProperty(ref selectedFilterItems, value);
		}
		/// <summary>
		/// 字段列表
		/// </summary>
		public ObservableCollection<ListViewSelectedItem> TypeField
		{
			get => typeField;
			set => SetProperty(ref typeField, value);
		}


		public object SelectedItem { get => selectedItem; set => SetProperty(ref selectedItem, value); }
		/// <summary>
		/// 回调所选择的字段
		/// </summary>
		private ObservableCollection<ListViewSelectedItem> callBackSelectedFields;
		public ObservableCollection<ListViewSelectedItem> CallBackSelectedFields { get => callBackSelectedFields; set => SetProperty(ref callBackSelectedFields, value); }

		public RelayCommand<string> DeleteSelectedFieldCommand { get; set; }
		public RelayCommand<IEnumerable<object>> SelectedFieldChangedCommand { get; set; }
		public RelayCommand SaveCommand { get; set; }
		public RelayCommand CancelCommand { get; set; }
	}

}
