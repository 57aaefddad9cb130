/*
 * Runs a popup in which the user picks one stored channel message. When the view loads and the
 * service is connected, the channel list is fetched. The search command then queries messages for
 * the selected channel, filtered by the chosen job statuses and an arrival-time window.
 * SelectedChannel, SelectedJobStatus, DateTimeStart and DateTimeEnd are the shared state that
 * GetFilter reads. OK hands the selected message to Close, while Cancel clears the container
 * payload before closing. IsBusy is raised around each asynchronous load and always reset in a
 * finally block.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity.Tasks.MLLP;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Data;
using Telvevan.FSConnect.Localization;

namespace Telvevan.FibroViewLite.Connectivity
{
  public class MessagePickerViewModel : PopupViewModel
  {
    private IConnectivityService _connectivityService;
    private ObservableCollection<ChannelItem> _channels;
    private ChannelItem _selectedChannel;
    private ObservableCollection<ChannelMessage> _channelMessages;
    private ChannelMessage _selectedChannelMessage;
    private ObservableCollection<JobStatus> _selectedJobStatus;
    private IEnumerable<EnumMemberViewModel> _availableJobStatus;
    private DateTime? _dateTimeStart;
    private DateTime? _dateTimeEnd;

    public MessagePickerViewModel(IServiceContainer container) : base(container)
    {
      _connectivityService = container.Resolve<IConnectivityService>();

      // The default search window runs from 1 January five years back to 31 December of the
      // current year; for a current year Y, that is the start of Y-5 through the end of Y.
      DateTimeStart = new DateTime(DateTime.Now.Year - 5, 1, 1);
      DateTimeEnd = new DateTime(DateTime.Now.Year, 12, 31);

      SearchCommand = new RelayCommand(RefreshMessages);
      OkCommand = new RelayCommand(Ok);
      // Starts as an empty collection, so a search made before any status is ticked hits the
      // status warning in LoadMessagesAsync.
      SelectedJobStatus = new ObservableCollection<JobStatus>();
      CancelCommand = new RelayCommand(Cancel);
    }
    public RelayCommand OkCommand { get; set; }
    public RelayCommand CancelCommand { get; set; }

    public ObservableCollection<ChannelItem> Channels
    {
      get { return _channels; }
      set
      {
        _channels = value;
        OnPropertyChanged("Channels");
      }
    }

    public ChannelItem SelectedChannel
    {
      get { return _selectedChannel; }
      set
      {
        _selectedChannel = value;
        OnPropertyChanged("SelectedChannel");
      }
    }

    public ObservableCollection<ChannelMessage> ChannelMessages
    {
      get { return _channelMessages; }
      set
      {
        _channelMessages = value;
        OnPropertyChanged("ChannelMessages");
      }
    }

    public ChannelMessage SelectedChannelMessage
    {
      get { return _selectedChannelMessage; }
      set
      {
        _selectedChannelMessage = value;
        OnPropertyChanged("SelectedChannelMessage");
      }
    }

    public ObservableCollection<JobStatus> SelectedJobStatus
    {
      get { return _selectedJobStatus; }
      set
      {
        // Raises a change only when a different collection instance is assigned; adding or
        // removing items inside the existing collection never passes through this setter.
        if (_selectedJobStatus != value)
        {
          _selectedJobStatus = value;
          RaisePropertyChanged("SelectedJobStatus");
        }
      }
    }

    public IEnumerable<EnumMemberViewModel> AvailableJobStatus
    {
      // Builds the enum member list on first access and caches it, so later reads return the same
      // sequence.
      get { return _availableJobStatus ?? (_availableJobStatus = EnumDataSource.FromType<JobStatus>()); }
    }

    public DateTime? DateTimeStart
    {
      get { return _dateTimeStart; }
      set
      {
        _dateTimeStart = value;
        OnPropertyChanged("DateTimeStart");
      }
    }

    public DateTime? DateTimeEnd
    {
      get { return _dateTimeEnd; }
      set
      {
        _dateTimeEnd = value;
        OnPropertyChanged("DateTimeEnd");
      }
    }

    public RelayCommand SearchCommand { get; set; }

    /// <summary>
    /// Set to false while channels load and to true once the list is rebuilt; it stays false if the
    /// fetch throws.
    /// </summary>
    protected bool CanLoadMessages { get; private set; }

    protected override void OnViewLoaded()
    {
      base.OnViewLoaded();

      // When not connected, no fetch happens and Channels stays null. The load task is not awaited
      // here.
      if (IsConnected)
        LoadChannelsAsync().Forget(_log);
    }

    private async Task LoadChannelsAsync()
    {
      try
      {
        IsBusy = true;
        CanLoadMessages = false;
        // The previous selection's ID is kept so that, after the reload, the same channel is
        // selected again by ID. If there was no selection or that channel is gone, FirstOrDefault
        // yields null.
        var selectedChannelId = SelectedChannel?.ID;

        var channels = await _connectivityService.GetAllChannels();

        Channels = channels.ToObservableCollection(
          x => new ChannelItem { ID = x.ID, Name = x.Name });

        CanLoadMessages = true;

        SelectedChannel = Channels.FirstOrDefault(c => c.ID == selectedChannelId);
      }
      catch (Exception ex)
      {
        ShowErrorNotification(ex);
      }
      finally
      {
        IsBusy = false;
      }
    }

    private void RefreshMessages()
    {
      // Clears the list before the new query, so stale results are not shown while the search
      // runs.
      ChannelMessages = null;
      ExecuteOnBackgroundThread(LoadMessagesAsync);
    }

    /// <summary>
    /// Because this is async void, every failure must be caught inside; the catch shows it as an
    /// error notification. The channel check runs before the status check, so with neither set only
    /// the channel warning appears.
    /// </summary>
    private async void LoadMessagesAsync()
    {
      try
      {
        if (SelectedChannel == null)
        {
          ShowNotification(NotificationType.Warning, "", Telvevan.FSConnect.Localization.Resources.Message_PleaseChooseOneChannel);
          return;
        }

        if (SelectedJobStatus == null || SelectedJobStatus.Count == 0)
        {
          ShowNotification(NotificationType.Warning, "", Telvevan.FSConnect.Localization.Resources.Message_PleaseSelectLeastOneMessageStatus);
          return;
        }

        IsBusy = true;

        var messages = await _connectivityService.QueryMessage(100, 0, GetFilter());

        ChannelMessages = new ObservableCollection<ChannelMessage>(messages.Data);
      }
      catch (Exception ex)
      {
        ShowErrorNotification(ex);
      }
      finally
      {
        IsBusy = false;
      }
    }

    private ChannelMessageFilter GetFilter()
    {
      // Assumes SelectedChannel is non-null, which LoadMessagesAsync checks first. Statuses are
      // sent as their integer values. UpdatedAt stays an empty range, and each ArrivedAt bound is
      // set only when its date has a value.
      var filter = new ChannelMessageFilter
      {
        ChannelId = SelectedChannel.ID,
        JobStatusArray = SelectedJobStatus?.Select(x => (int)x).ToArray(),
        ArrivedAt = new TimeRange(),
        UpdatedAt = new TimeRange(),
      };

      if (DateTimeStart.HasValue)
      {
        filter.ArrivedAt.From = DateTimeStart.Value;
      }
      if (DateTimeEnd.HasValue)
      {
        filter.ArrivedAt.To = DateTimeEnd.Value;
      }
      return filter;
    }

    private void Ok()
    {
      // Without a selection, a warning is shown and the popup stays open.
      if (SelectedChannelMessage != null)
      {
        Close(true, SelectedChannelMessage);
      }
      else
      {
        ShowNotification(NotificationType.Warning, "", "请选择一个通道消息。");
      }
    }



    private void Cancel()
    {
      // Payload is nulled before Close, so the opener receives no message. If there is no
      // ViewContainer, nothing happens.
      if (ViewContainer != null)
      {
        ViewContainer.Payload = null;
        ViewContainer.Close();
      }
    }

    /// <summary>
    /// ToString returns Name, so controls that show an item without a template display the channel
    /// name.
    /// </summary>
    public class ChannelItem
    {
      public int ID { get; set; }

      public string Name { get; set; }

      public override string ToString()
      {
        return Name;
      }
    }
  }
}
