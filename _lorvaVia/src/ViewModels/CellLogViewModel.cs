/*
 * Drives the cell log screen and a seven-day state-of-charge chart for one BMS. Model changes
 * reach OnBMSPropertyChanged, which refreshes the item collections, chart points, status message,
 * badge and command enablement. Commands and Start ask BMS.Service to read or clear data, while
 * the collections are refilled only when the model raises CellLogItems or StateOfChargeHistory.
 * _isOutdated links the badge to UpdateLog: when the latest and last-read log indexes differ, the
 * next UpdateLog reads the log again. The chart object is built once, and afterwards only its
 * points are replaced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using _lanleMex.Charts;
using _lanleMex.Model;
using _velreRia.Services;
using _123Helpers;
using _lorvaVia.Model;
using Xamarin.Forms;

namespace _lorvaVia.ViewModels
{
	public class CellLogViewModel : BmsViewModel
	{
        #region fields
		
        SystemLog _log = new SystemLog(typeof(CellLogViewModel));

		/// <summary>
		/// Set by UpdateBadgeText or OnRefreshLogCommand; UpdateLog reads the log only while it is
		/// true and clears it after the read.
		/// </summary>
		bool _isOutdated;
		readonly IInAppNotificationService _notificationService; 

		#endregion

		#region constructor

		public CellLogViewModel(AppViewModel appViewModel) : base(appViewModel)
		{
			// Sets the initial Message and IsLogSupported from the model; this path does not use
			// the notification service assigned below.
			UpdateMessage();

			_notificationService = DependencyService.Get<IInAppNotificationService>();

			// The chart is created once; UpdateStateOfChargeHistoryItems later refills only its
			// series points.
			SoCHistoryChart = CreateChart();
		}

		protected override void OnBMSPropertyChanged(string propertyName)
		{
			base.OnBMSPropertyChanged(propertyName);

			switch (propertyName)
			{
				case nameof(BMS.State):

                    // Auto-refreshes history only for a started, connected, authorized, configured
                    // and running BMS whose history is over a minute old; a read 90 seconds ago
                    // gives 1.5 minutes and refreshes.
                    if (IsStarted && BMS.Connected && BMS.Authorized && BMS.SettingsRead && BMS.State == BMSStateEnum.Running)
                    {
                        if ((DateTime.Now - BMS.LastReadStateOfChargeHistory).TotalMinutes > 1)
                            RefreshSoCHistoryCommand.Execute(null);
                    }

					// The three commands depend on model state, so their CanExecute is
					// re-evaluated to update bound buttons.
					RefreshCanExecute();
					break;

				case nameof(BMS.Authorized):

					RefreshCanExecute();
					break;

				case nameof(BMS.Connected):

					UpdateMessage();
					RefreshCanExecute();
					break;
				
				case nameof(BMS.SettingsRead):

					UpdateMessage();

					break;

				case nameof(BMS.CellLogItems):

					// The collection is rebuilt before UpdateMessage, and visibility is set last
					// because it follows Message.
					UpdateCellLogItems();
					UpdateMessage();
					UpdateMessageVisibility();
					break;

				case nameof(BMS.StateOfChargeHistory):

					UpdateStateOfChargeHistoryItems();
					UpdateMessage();
					UpdateMessageVisibility();
					break;

				case nameof(BMS.LatestCellLogIndex):

					// A new latest index can make the log outdated, which turns the badge into
					// "!".
					UpdateBadgeText();
					break;
			}
		}

		private void RefreshCanExecute()
        {
			// The commands are created lazily, so any that were never read are still null and are
			// skipped.
			ClearLogCommand?.ChangeCanExecute();
			RefreshLogCommand?.ChangeCanExecute();
			RefreshSoCHistoryCommand?.ChangeCanExecute();
        }
        #endregion

        #region properties

        /// <summary>
        /// The same collection instance is cleared and refilled, so bindings keep working without a
        /// property change.
        /// </summary>
        public ObservableCollection<CellLogItemViewModel> CellLogItems { get; set; } = new ObservableCollection<CellLogItemViewModel>();

        public ObservableCollection<StateOfChargeHistoryItemViewModel> StateOfChargeHistoryItems { get; set; } = new ObservableCollection<StateOfChargeHistoryItemViewModel>();
		
		LineChart _soCHistoryChart;
		public LineChart SoCHistoryChart
        {
			get
			{
				return _soCHistoryChart;
			}
			set
			{
				SetProperty(ref _soCHistoryChart, value);
			}
        }

		string _badgeText; 
		public string BadgeText
		{
			get
			{
				return _badgeText;
			}
			set
			{
				SetProperty(ref _badgeText, value);
			}
		}

        /// <summary>
        /// Starts true and keeps IsCellLogVisible as its inverse through the setter, so either the
        /// message or the log is shown.
        /// </summary>
        bool _isMessageVisible = true;
        public bool IsMessageVisible
		{ 
			get
			{
				return _isMessageVisible;
			}
			set
			{
				SetProperty(ref _isMessageVisible, value);
				IsCellLogVisible = !value;
			}
		}

        bool _isCellLogVisible;
        public bool IsCellLogVisible
        {
            get
            {
				return _isCellLogVisible;
			}
            set
			{
				SetProperty(ref _isCellLogVisible, value);             
            }
        }

        /// <summary>
        /// The setter keeps IsLogNotSupported as the inverse; only BMS hardware older than gen3
        /// sets this to false.
        /// </summary>
        bool _isLogSupported = true;
        public bool IsLogSupported
        {
            get
            {
				return _isLogSupported;
            }
            set
			{
				SetProperty(ref _isLogSupported, value);
				IsLogNotSupported = !value;
            }
        }


        bool _isLogNotSupported;
        public bool IsLogNotSupported
        {
            get
            {
				return _isLogNotSupported;
            }
            set
			{
				SetProperty(ref _isLogNotSupported, value);
            }
        }
        
		string _message;
		public string Message
		{
			get
			{
				return _message;
			}
			set
			{
				SetProperty(ref _message, value);
			}
		}

        /// <summary>
        /// Segment 1 is the log and segment 0 the history, which matches the defaults IsLogVisible
        /// true and IsHistoryVisible false.
        /// </summary>
        int _selectedSegment = 1;
        public int SelectedSegment
        {
            get
            {
				return _selectedSegment;
            }
            set
			{
				SetProperty(ref _selectedSegment, value);
            }
        }

        bool _logVisible = true;
        public bool IsLogVisible
        {
            get
            {
				return _logVisible;
            }
            set
			{
				SetProperty(ref _logVisible, value);

				
            }
        }
		bool _isHistoryVisible;
		public bool IsHistoryVisible
        {
			get
			{
				return _isHistoryVisible;
			}
			set
			{
				SetProperty(ref _isHistoryVisible, value);
			}
        }
        #endregion

        #region overrides

        public override void Start()
        {
            base.Start();

            // Nothing is read until the BMS is connected, configured and authorized; history here
            // uses a 10-minute age limit, not the 1-minute limit used on state changes.
            if (BMS.Connected && BMS.SettingsRead && BMS.Authorized)
            {
                UpdateLog();

                if (IsHistoryVisible)
                {
                    if ((DateTime.Now - BMS.LastReadStateOfChargeHistory).TotalMinutes > 10)
                        RefreshSoCHistoryCommand.Execute(null);
                }
            }
        }

		public override void Stop()
		{
			base.Stop();
		}

        #endregion

        #region methods

        /// <summary>
        /// Reads the cell log only when it is marked outdated, turning the data stream off for the
        /// read and back on after it, behind an overlay. It then stores the newest entry's
        /// timestamp, or -1 when there is none, as the last seen one and recomputes the badge and
        /// message.
        /// </summary>
        async void UpdateLog()
        {
            if (_isOutdated)
            {
                _notificationService.ShowOverlay("Reading log...", true);

                await BMS.Service.EnableData(false);
                await BMS.Service.ReadCellLog();
                await BMS.Service.EnableData(true);
                
				_notificationService.HideOverlay();

				_isOutdated = false;
            }
			
            //Mark log as read
            AppViewModel.Settings.SetLastCellLogTimeStamp(
                    BMS.SerialNumber,
                    BMS.GetLatestLogCell()?.TimeStamp ?? -1
                    );

            UpdateBadgeText();
            UpdateMessage();
            UpdateMessageVisibility();
        }

        void UpdateCellLogItems()
        {
			CellLogItems.Clear();
			// Iterates a copy of the model's list, so changes to that list during the loop cannot
			// break the enumeration.
			foreach (var item in new List<CellLog>(BMS.CellLogItems))
			{
				CellLogItems.Add(new CellLogItemViewModel(item));
			}
		}

		void UpdateBadgeText()
        {
			// Both indexes must be valid and differ: latest 12 with last read 10 is outdated,
			// while either index at -1 never is.
			_isOutdated = BMS.LatestCellLogIndex > -1 && BMS.LastReadCellLogIndex > -1 && !(BMS.LastReadCellLogIndex == BMS.LatestCellLogIndex);

			int timeStamp = this.AppViewModel.Settings.GetLastCellLogTimeStamp(BMS.SerialNumber);

			if (_isOutdated)
			{
                BadgeText = "!";
			}
            else
            {
                // Without an outdated log, the badge shows the number of entries newer than the
                // stored timestamp.
                List<CellLog> logs = BMS.GetCellLogsNewerThan(timeStamp);
                
                // With zero newer entries the badge text is empty instead of "0".
                BadgeText = logs.Count > 0 ? logs.Count.ToString() : String.Empty;
            }
			
		}

        /// <summary>
        /// The checks run in order and the first match wins: not connected, then hardware older
        /// than gen3, then unauthorized or settings unread, then an empty log; an empty Message
        /// means the log is shown.
        /// </summary>
        void UpdateMessage()
        {
            if (!BMS.Connected)
            {
                IsLogSupported = true;
                Message = "Not connected";
                return;
            }

            if (!BMS.IsGen3OrNewer)
            {
                IsLogSupported = false;
                Message = "Log feature is only available with \n torvolio\\SmartBMS gen3 or newer";
                return;
            }

            if (!BMS.Authorized || !BMS.SettingsRead)
            {
                IsLogSupported = true;
                Message = "Log not read";
                return;
            }

            if (BMS.SettingsRead && BMS.CellLogItems.Count == 0)
            {
                IsLogSupported = true;
                Message = "No log entries found";
                return;
            }

            IsLogSupported = true;
            Message = String.Empty;
        }

		void UpdateMessageVisibility()
		{
			// Any message hides the log list, and an empty message shows it.
			IsMessageVisible = !String.IsNullOrEmpty(Message);
		}
		#endregion

        #region commands

        Command _segmentSelectedCommand;
        public Command SegmentSelectedCommand
        {
            get
            {
                // The command is created once on first access and cached in the field.
                return _segmentSelectedCommand ??= new Command(OnSelectSegmentCommand, CanSelectSegment);
            }
        }        
        
        bool CanSelectSegment(object parameter = null)
        {
            if (!BMS.IsGen3OrNewer)
                return false;

            return true;
        }

		void OnSelectSegmentCommand(object parameter = null)
		{
            // The parameter must be a boxed int; 0 shows the history, 1 shows the log, and any
            // other value hides both.
            SelectedSegment = (int)parameter;
            var wasVisible = IsHistoryVisible;
			IsHistoryVisible = SelectedSegment == 0;
            IsLogVisible = SelectedSegment == 1;

            // History is refreshed only when switching to it and only when it is over 10 minutes
            // old; the handler still checks CanRefreshSoCHistory.
            if (!wasVisible && IsHistoryVisible)
            {
                if ((DateTime.Now - BMS.LastReadStateOfChargeHistory).TotalMinutes > 10)
                    OnRefreshSoCHistoryCommand();
            }
        }


        Command _clearLogCommand;
        public Command ClearLogCommand
        {
            get
            {
                return _clearLogCommand ??= new Command(OnClearLogCommand, CanClearLog);
            }
        }        

        bool CanClearLog(object parameter = null)
        {
            if (!BMS.IsGen3OrNewer)
                return false;

            if (!BMS.Service.CanRunCommand)
                return false;

            return true;
        }

        async void OnClearLogCommand(object parameter = null)
        {
            // Repeats the enablement check, because Execute on a Xamarin.Forms Command does not
            // check CanExecute.
            if (!CanClearLog())
                return;

            var response = await AppViewModel.AlertAsync("Clear cell log", "Are you sure you want to clear the log?", "Clear", "Cancel");

            if (!response.Ok)
                return;


            AppViewModel.UpdateOverlay("Clearing log...", true, true);

            await BMS.Service.EnableData(false);
            // The service returns a failure as an exception value instead of throwing; null means
            // the clear succeeded.
            var exception = await BMS.Service.ClearCellLog();

            // The local log is cleared whatever the device result was.
            BMS.ClearCellLogs();

            await BMS.Service.EnableData(true);

            _notificationService.HideOverlay();
            
            if (exception != null)
                await AppViewModel.AlertAsync("Clear log failed", $"Failed to clear cell log: {exception.Message}", "OK", "");
        }


        Command _refreshLogCommand;
        public Command RefreshLogCommand
        {
            get
            {
                return _refreshLogCommand ??= new Command(OnRefreshLogCommand, CanRefreshLog);
            }
        }        
        
        bool CanRefreshLog(object parameter = null)
        {
            if (!BMS.IsGen3OrNewer)
                return false;

            if (!BMS.Service.CanRunCommand)
                return false;

            return true;
        }
        
		void OnRefreshLogCommand(object parameter = null)
		{
			if (!CanRefreshLog())
				return;


			// Forces a fresh read whatever the index comparison says.
			_isOutdated = true;
			UpdateLog();
		}

		Command _refreshSoCHistoryCommand;
		public Command RefreshSoCHistoryCommand
		{
			get
			{
				return _refreshSoCHistoryCommand ??= new Command(OnRefreshSoCHistoryCommand, CanRefreshSoCHistory);
			}
		}

		bool CanRefreshSoCHistory(object parameter = null)
		{
			if (!BMS.IsGen3OrNewer)
				return false;

			if (!BMS.Service.CanRunCommand)
				return false;

			return true;
		}

		void OnRefreshSoCHistoryCommand(object parameter = null)
		{
			if (!CanRefreshSoCHistory())
				return;


			UpdateSoCHistory();
		}
		/// <summary>
		/// Stops the data stream, reads the history and restarts the stream behind an overlay; the
		/// list and chart change only when the model raises StateOfChargeHistory.
		/// </summary>
		async void UpdateSoCHistory()
		{
            _notificationService.ShowOverlay("Reading state of charge history...", true);

			await BMS.Service.StopData();
			await BMS.Service.ReadStateOfChargeHistory();
			await BMS.Service.StartData();

			_notificationService.HideOverlay();
        }

        void UpdateStateOfChargeHistoryItems()
        {
            StateOfChargeHistoryItems.Clear();

            foreach (var item in BMS.StateOfChargeHistory)
                StateOfChargeHistoryItems.Add(new StateOfChargeHistoryItemViewModel(item));

            // The x value is 168 minus HoursAgo, so the newest point sits at the right: an entry
            // 24 hours old is plotted at x 144, under "-1d".
            int maxHoursAgo = 168;

            SoCHistoryChart.Series.Points.Clear();
            
            foreach(var item in BMS.StateOfChargeHistory)
                SoCHistoryChart.Series.AddPoint(maxHoursAgo-item.HoursAgo, item.StateOfChargePercentage, String.Empty, String.Empty, String.Empty);

            // The points are changed in place on the same chart instance, so the change
            // notification is raised by hand.
            RaisePropertyChanged(nameof(SoCHistoryChart));
        }


        #endregion
		#region private helpers

		/// <summary>
		/// Builds the history chart with an x range of 0 to 168 hours and a y range of 0 to 100
		/// percent, matching the series limits.
		/// </summary>
		static LineChart CreateChart()
		{
			var chart = new LineChart
			{

				Padding = 20,
				XAxis = new Axis(AxisPosition.X, 0, 168, 24, 50, AppStyles.GraphAxisColor),
				YAxis = new Axis(AxisPosition.Y, 0, 100, 25, 40, AppStyles.GraphAxisColor),

				BackgroundColor = System.Drawing.Color.Transparent,
				AreaBackgroundColor = System.Drawing.Color.FromArgb(66, 66, 66),

				MarkerType = MarkerType.None,
			};

			chart.Series = new DataPointSeries
			{
				MinX = 0,
				MaxX = 168,
				MinY = 0,
				MaxY = 100,
				LineColor = AppStyles.GraphLineColor
			};

			var tickMark = new TickMark
			{
				LineWidth = 2,
				Length = 10,
				Color = AppStyles.GraphTickMarkColor
			};

			var tickStyle = new LabelStyle
			{
				TextColor = System.Drawing.Color.White,
				TextSize = 14,
				Padding = 2,
				Align = TextAlign.Center,
				Orientation = TextOrientation.Horizontal,
				BackgroundColor = System.Drawing.Color.Transparent
			};

			chart.XAxis.MajorGrid = new GridStyle
			{
				Interval = 5,
				LineColor = System.Drawing.Color.FromArgb(125, 236, 236, 236),
				LineWidth = 1.5f,
				TickMark = tickMark,
				TickStyle = tickStyle,
				TickTexts = new List<string>() { "-7d", "-6d", "-5d", "-4d", "-3d", "-2d", "-1d", "now" },
				Label = new ChartLabel() { TextSize = 20, Padding = 2, Align = TextAlign.Center, Text = "days ago" }
			};

			// The y-axis tick labels get a fresh style aligned to End, while the tick mark object
			// is shared with the x axis.
			tickStyle = new LabelStyle
			{
				TextColor = System.Drawing.Color.White,
				TextSize = 14,
				Padding = 2,
				Align = TextAlign.End,
				Orientation = TextOrientation.Horizontal,
				BackgroundColor = System.Drawing.Color.Transparent
			};

			chart.YAxis.MajorGrid = new GridStyle
			{
				Interval = 5,
				LineColor = System.Drawing.Color.FromArgb(125, 236, 236, 236),
				LineWidth = 1.5f,
				TickMark = tickMark,
				TickStyle = tickStyle,
				TickTexts = new List<string>() { "0%", "25%", "50%", "75%", "100%" },
				Label = new ChartLabel() { TextSize = 20, Padding = 2, Align = TextAlign.Center, Orientation = TextOrientation.Vertical, Text = "SoC" }
			};

			return chart;
		}

        #endregion

    }
}
