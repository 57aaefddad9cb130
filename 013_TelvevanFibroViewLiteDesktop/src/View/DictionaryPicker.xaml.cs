/*
 * A WPF control that lets the user pick one or more entries from a named dictionary fetched
 * through an IDictionaryService. Services are resolved from ServiceContainer when the control
 * loads. Loading runs on Loaded when RefreshOnLoad is true, and again whenever RefreshTrigger
 * changes. A load fills cbItems with the dictionary's items, splits ItemsValue on the separator
 * characters and selects the matching items. A user selection writes joined keys and display
 * values back into ItemsKey and ItemsValue, then raises ItemsPicked. The _isLoading flag stops
 * overlapping loads and keeps the loader's own selection changes from being written back.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// DictionaryPicker.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class DictionaryPicker : UserControl
    {
        /// <summary>
        /// True only while LoadDictionaryAsync runs, and reset in its finally block. A second load
        /// started during the awaited query returns at once and is not queued.
        /// ComboBox_SelectionChanged ignores changes made while this is set.
        /// </summary>
        private bool _isLoading = false;

        /// <summary>
        /// Resolved in DictionaryPicker_Loaded, or lazily in LoadDictionaryAsync when a refresh
        /// trigger fires before Loaded.
        /// </summary>
        private IDictionaryService _dictService;
        private ILogger _log;

        #region Public events

        /// <summary>
        /// Carries the selection after the change, together with ItemsValue as it was before and
        /// after the write-back.
        /// </summary>
        public class DictionaryItemsPickedEventArgs
        {
            public DictionaryItemsPickedEventArgs(IEnumerable<DictionaryItem> items, string oldItemsValue, string newItemsValue)
            {
                Items = items;
                OldItemsValue = oldItemsValue;
                NewItemsValue = newItemsValue;
            }

            public string OldItemsValue
            {
                get;
            }

            public string NewItemsValue
            {
                get;
            }

            public IEnumerable<DictionaryItem> Items
            {
                get;
            }
        }

        public delegate void DictionaryItemsPickedEventHandler(object sender, DictionaryItemsPickedEventArgs args);

        public event DictionaryItemsPickedEventHandler ItemsPicked;
        #endregion

        #region Dependency Properties

        public static readonly DependencyProperty DisplayConentProperty =
            DependencyProperty.Register(
                "DisplayConent",
                typeof(string),
                typeof(DictionaryPicker),
                new PropertyMetadata(""));

        /// <summary>
        /// Must be set before the control loads, or DictionaryPicker_Loaded throws
        /// ArgumentNullException. LoadDictionaryAsync instead returns silently while it is null.
        /// </summary>
        public static readonly DependencyProperty ServiceContainerProperty =
            DependencyProperty.Register(
                "ServiceContainer",
                typeof(IServiceContainer),
                typeof(DictionaryPicker));

        /// <summary>
        /// Compared for exact equality with Dictionary.Name in the query. No match shows a "not
        /// found" hint in tbHint.
        /// </summary>
        public static readonly DependencyProperty DictionaryNameProperty =
            DependencyProperty.Register(
                "DictionaryName",
                typeof(string),
                typeof(DictionaryPicker));

        public static readonly DependencyProperty AllowMultipleSelectionProperty =
            DependencyProperty.Register(
                "AllowMultipleSelection",
                typeof(bool),
                typeof(DictionaryPicker),
                new PropertyMetadata(false));

        public static readonly DependencyProperty ItemsKeyProperty =
            DependencyProperty.Register(
                "ItemsKey",
                typeof(string),
                typeof(DictionaryPicker));

        public static readonly DependencyProperty ItemsValueProperty =
            DependencyProperty.Register(
                "ItemsValue",
                typeof(string),
                typeof(DictionaryPicker));

        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(
                "Header",
                typeof(string),
                typeof(DictionaryPicker));

        /// <summary>
        /// Every character in this string splits ItemsValue when loading, but only the first
        /// character joins values on write-back. For example, ";," splits "a;b,c" into a, b and c,
        /// and a selection of those writes "a;b;c". A null or empty value falls back to
        /// DefaultSeperators.
        /// </summary>
        public static readonly DependencyProperty ItemsValueSeperatorsProperty =
            DependencyProperty.Register(
                "ItemsValueSeperators",
                typeof(string),
                typeof(DictionaryPicker),
                new PropertyMetadata(DefaultSeperators));

        private const string DefaultSeperators = ",";

        /// <summary>
        /// The value itself is never read. Any change runs LoadDictionaryAsync through
        /// OnRefreshTriggered. Setting an equal value raises no change callback, so there is no
        /// reload.
        /// </summary>
        public static readonly DependencyProperty RefreshTriggerProperty =
            DependencyProperty.Register(
                "RefreshTrigger",
                typeof(object),
                typeof(DictionaryPicker),
                new PropertyMetadata(OnRefreshTriggered));

        /// <summary>
        /// With the default of false, cbItems stays empty until RefreshTrigger changes.
        /// </summary>
        public static readonly DependencyProperty RefreshOnLoadProperty =
            DependencyProperty.Register(
                "RefreshOnLoad",
                typeof(bool),
                typeof(DictionaryPicker),
                new PropertyMetadata(false));
        #endregion

        public DictionaryPicker()
        {
            InitializeComponent();

            // In the designer no handlers are attached, so nothing resolves services or throws for
            // a missing ServiceContainer.
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                Loaded += DictionaryPicker_Loaded;
                Unloaded += DictionaryPicker_Unloaded;
            }
        }

        private void DictionaryPicker_Unloaded(object sender, RoutedEventArgs e)
        {
            // Both handlers are detached here. If the control is loaded again, services are not
            // re-resolved; the cached fields are kept.
            Unloaded -= DictionaryPicker_Unloaded;
            Loaded -= DictionaryPicker_Loaded;
        }

        /// <summary>
        /// The ArgumentNullException below is thrown before any await, so it leaves this async void
        /// handler instead of reaching LoadDictionaryAsync's catch blocks.
        /// </summary>
        private async void DictionaryPicker_Loaded(object sender, RoutedEventArgs e)
        {
            IServiceContainer container = ServiceContainer ?? throw new ArgumentNullException(nameof(ServiceContainer));
            _dictService = container.Resolve<IDictionaryService>();
            _log = container.Resolve<ILogger>();

            if (RefreshOnLoad)
                await LoadDictionaryAsync();
        }

        #region Public properties

        public string DisplayConent
        {
            get => (string)GetValue(DisplayConentProperty);
            set => SetValue(DisplayConentProperty, value);
        }

        public IServiceContainer ServiceContainer
        {
            get => (IServiceContainer)GetValue(ServiceContainerProperty);
            set => SetValue(ServiceContainerProperty, value);
        }

        public string DictionaryName
        {
            get => (string)GetValue(DictionaryNameProperty);
            set => SetValue(DictionaryNameProperty, value);
        }

        public bool AllowMultipleSelection
        {
            get => (bool)GetValue(AllowMultipleSelectionProperty);
            set => SetValue(AllowMultipleSelectionProperty, value);
        }

        public string ItemsKey
        {
            get => (string)GetValue(ItemsKeyProperty);
            set => SetValue(ItemsKeyProperty, value);
        }

        public string ItemsValue
        {
            get => (string)GetValue(ItemsValueProperty);
            set => SetValue(ItemsValueProperty, value);
        }

        public string ItemsValueSeperators
        {
            get => (string)GetValue(ItemsValueSeperatorsProperty);
            set => SetValue(ItemsValueSeperatorsProperty, value);
        }

        public string Header
        {
            get => (string)GetValue(HeaderProperty);
            set { SetValue(HeaderProperty, value); }
        }

        public object RefreshTrigger
        {
            get { return GetValue(RefreshTriggerProperty); }
            set { SetValue(RefreshTriggerProperty, value); }
        }

        public bool RefreshOnLoad
        {
            get => (bool)GetValue(RefreshOnLoadProperty);
            set => SetValue(RefreshOnLoadProperty, value);
        }
        #endregion

        #region Dependency property change handlers

        /// <summary>
        /// Queries the dictionary by name and copies its items into a new list. It maps each value
        /// from ItemsValue to a matching or newly created item, binds the list, then restores the
        /// selection. Failures set a hint text or are logged.
        /// </summary>
        private async Task LoadDictionaryAsync()
        {
            if (_isLoading || ServiceContainer == null)
                return;

            try
            {
                _isLoading = true;

                // Clears a hint left by an earlier load.
                tbHint.Text = string.Empty;

                // Resolves the logger and service again if a trigger fires before Loaded has run.
                _log = _log ?? ServiceContainer.Resolve<ILogger>();
                _dictService = _dictService ?? ServiceContainer.Resolve<IDictionaryService>();
                // SingleOrDefault returns null for no match and throws InvalidOperationException
                // for more than one match.
                Dictionary dict = (await _dictService.Query((Dictionary d) => d.Name == DictionaryName, false)).SingleOrDefault();
                
                if (dict != null)
                {
                    // A null Items collection is treated like an empty one.
                    if (dict.Items?.Count > 0)
                    {
                        // Copying into a new list lets unmatched values be appended without
                        // touching dict.Items.
                        IList<DictionaryItem> displayItems = new List<DictionaryItem>();
                        IList<DictionaryItem> selectedItems = new List<DictionaryItem>();

                        // Load dictionary items
                        foreach (var dictItem in dict.Items)
                            displayItems.Add(dictItem);

                        // Get selected item
                        string seperators = GetSeperators();
                        // Empty entries are dropped, so "A,,B" gives A and B. A null ItemsValue
                        // leaves values null, and nothing is selected.
                        string[] values = ItemsValue?.Split(seperators.ToArray(), StringSplitOptions.RemoveEmptyEntries);

                        if (values?.Length > 0)
                        {
                            foreach (string itemValue in values)
                            {
                                // This is an exact, first-match comparison on DisplayValue with no
                                // trimming. "A, B" yields " B", which matches no item unless one
                                // has that leading space.
                                DictionaryItem selectedDictionaryItem = displayItems.FirstOrDefault(i => i.DisplayValue == itemValue);

                                if (selectedDictionaryItem == null)
                                {
                                    // Add new item
                                    selectedDictionaryItem = new DictionaryItem()
                                    {
                                        DisplayValue = itemValue,
                                    };

                                    // The new item only has DisplayValue set. If a value repeats
                                    // in ItemsValue, the second occurrence finds this item, so
                                    // selectedItems holds it twice.
                                    displayItems.Add(selectedDictionaryItem);
                                }

                                selectedItems.Add(selectedDictionaryItem);
                            }
                        }

                        // Assigned while _isLoading is true, so any selection change this causes
                        // is not written back.
                        cbItems.ItemsSource = displayItems;

                        // Restore selected items
                        if (cbItems.AllowMultipleSelection)
                        {
                            // Multi-select mode replaces the whole selection. Single mode below
                            // takes only the first parsed value.
                            cbItems.SelectedItems.Clear();

                            foreach (var selectedItem in selectedItems)
                                cbItems.SelectedItems.Add(selectedItem);
                        }
                        else if (selectedItems.Count > 0)
                        {
                            cbItems.SelectedItem = selectedItems.FirstOrDefault();
                        }
                    }
                    else
                    {
                        tbHint.Text = $"No items found in Dictionary [{DictionaryName}].";
                    }
                }
                else
                {
                    tbHint.Text = $"Dictionary [{DictionaryName}] not found.";
                }
            }
            catch (InvalidOperationException e) when (e.Message == "The input sequence contains more than one element")
            {
                tbHint.Text = $"More than one Dictionary [{DictionaryName}] found.";
            }
            catch (Exception e)
            {
                // If a trigger fires before Loaded has run, the logger is resolved at the start of
                // the load above.
                _log.Error($"[DictionaryPicker] error loading dictionary item Name={DictionaryName}", e);
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// WPF passes the changed object as d. Loading only runs when that object is a
        /// DictionaryPicker.
        /// </summary>
        private static async void OnRefreshTriggered(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DictionaryPicker picker)
            {
                await picker.LoadDictionaryAsync();
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds ItemsKey and ItemsValue from the current selection. For example, with items
        /// keyed "1" and "3" showing "A" and "C", and separators ";,", ItemsKey becomes "1;3" and
        /// ItemsValue "A;C". ItemsValue has no change callback, so this write does not reload.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isLoading)
            {
                // Cast is deferred, so ItemsPicked handlers that enumerate Items later see the
                // selection at that time.
                IEnumerable<DictionaryItem> currentSelectedItems = cbItems.SelectedItems.Cast<DictionaryItem>();
                string oldValue = ItemsValue;
                // GetSeperators never returns an empty string, so Substring(0, 1) always has a
                // character to take.
                string keyString = string.Join(GetSeperators().Substring(0, 1), currentSelectedItems.Select(i => i.Key));
                string valueString = string.Join(GetSeperators().Substring(0, 1), currentSelectedItems.Select(i => i.DisplayValue));

                ItemsKey = keyString;
                ItemsValue = valueString;

                ItemsPicked?.Invoke(this, new DictionaryItemsPickedEventArgs(currentSelectedItems, oldValue, valueString));
            }
        }

        /// <summary>
        /// Falls back to "," when ItemsValueSeperators is null or empty.
        /// </summary>
        private string GetSeperators()
        {
            return ItemsValueSeperators?.Length > 0 ? ItemsValueSeperators : DefaultSeperators;
        }
    }
}
