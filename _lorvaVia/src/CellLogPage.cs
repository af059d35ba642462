/*
 * Builds, in code, a page that shows either a state-of-charge history chart or an error log list,
 * picked by a two-tab strip. Every value is bound by property name to a CellLogViewModel. The tab
 * host and the view switcher both bind to SelectedSegment, and a tab change is sent back to the
 * view model through SegmentSelectedCommand. Once the binding context is set, ViewModel is
 * assigned from it. After that, a change to the chart property makes the chart redraw, and each
 * layout pass recomputes the chart margins.
 */
using System;
using _lanleMex;
using _lanleMex.Views;
using _velreRia;
using _velreRia.Views;
using _123Helpers;
using _lorvaVia.ViewModels;
using _lorvaVia.Views;
using Plugin.Badge.Abstractions;
using Sharpnado.Tabs;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using ConnectionStatusView = _lorvaVia.Views.ConnectionStatusView;

namespace _lorvaVia
{
	public class CellLogPage : BaseContentPage<CellLogViewModel>
	{
		/// <summary>
		/// Kept as a field because it is touched after construction: to redraw it when the chart
		/// changes, and to set its margins on resize.
		/// </summary>
		readonly ChartView _socChart;

		public CellLogPage()
		{
			Title = "Log";
			IconImageSource = "tab_log.png";
			BackgroundColor = Color.Black;
			// The tab badge text comes from the view model's BadgeText property.
			SetBinding(TabBadge.BadgeTextProperty, new Binding("BadgeText"));

			// Tints the page background when layout debugging is on.
			if(App.ShowLayout) {
				BackgroundColor = new Color(150, 0, 0, 0.2);
			}

			var buttonRefresh = new ButtonExt { HorizontalOptions = LayoutOptions.End };

			buttonRefresh.SetBinding(Button.CommandProperty, new Binding("RefreshLogCommand"));

			// On Android the refresh button shows a glyph from the icon font. On other platforms
			// it shows an image file.
			if(Device.RuntimePlatform == Device.Android) {
				buttonRefresh.Font = App.IconFont;
				buttonRefresh.Text = AppIcons.Refresh;
				buttonRefresh.TextColor = SharedStyles.AccentColor;
			} else {
				buttonRefresh.ImageSource = "icon_refresh.png";
			}

			buttonRefresh.Effects.Add(Effect.Resolve("123.ButtonIcon"));

			var buttonClear = new ButtonExt { HorizontalOptions = LayoutOptions.End, Text = "Clear" };

			buttonClear.SetBinding(Button.CommandProperty, new Binding("ClearLogCommand"));

			var buttonsStack = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				Children = { buttonRefresh, buttonClear }
			};

			var label = new Label {
				HorizontalOptions = LayoutOptions.Center,
				Margin = new Thickness(12),
				Text = "No errors logged",
				Style = SharedStyles.GetStyle(SharedStylesEnum.LabelSmall),
				TextColor = SharedStyles.SoftTextColor,
			};
			// The static "No errors logged" text is replaced as soon as the Message binding
			// resolves. The label is shown only while IsMessageVisible is true.
			label.SetBinding(Label.TextProperty, "Message");
			label.SetBinding(IsVisibleProperty, "IsMessageVisible");

			var stack = new StackLayout { Children = { label } };

			// RecycleElement reuses cells while scrolling. HasUnevenRows lets log entries differ
			// in height.
			var listView = new ListView(ListViewCachingStrategy.RecycleElement) {
				SeparatorVisibility = SeparatorVisibility.None,
				BackgroundColor = Color.Transparent,
				HasUnevenRows = true,
				ItemTemplate = new DataTemplate(typeof(CellLogViewCell))
			};
			listView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, new Binding("CellLogItems"));

			// Three rows: the button bar and the message size to their content, and the list takes
			// the rest of the height.
			var logErrorsGrid = new Grid {
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				RowSpacing = 5,
				ColumnSpacing = 0,
				RowDefinitions = {
					new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
					new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
					new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
				},
				ColumnDefinitions = {
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
				}
			};
			logErrorsGrid.SetBinding(IsVisibleProperty, "IsLogVisible");
			logErrorsGrid.Children.Add(buttonsStack, 0, 0);
			logErrorsGrid.Children.Add(stack, 0, 1);
			logErrorsGrid.Children.Add(listView, 0, 2);

			var socLabel = new Label {
				Text = "State of Charge history",
				VerticalOptions = LayoutOptions.Center,
				FontAttributes = FontAttributes.Bold,
				Style = SharedStyles.GetStyle(SharedStylesEnum.LabelSmall)
			};

			var buttonRefreshSoCHistory = new ButtonExt { HorizontalOptions = LayoutOptions.End };

			buttonRefreshSoCHistory.SetBinding(Button.CommandProperty, new Binding("RefreshSoCHistoryCommand"));

			if(Device.RuntimePlatform == Device.Android) {
				buttonRefreshSoCHistory.Font = App.IconFont;
				buttonRefreshSoCHistory.Text = AppIcons.Refresh;
				buttonRefreshSoCHistory.TextColor = SharedStyles.AccentColor;
			} else {
				buttonRefreshSoCHistory.ImageSource = "icon_refresh.png";
			}

			buttonRefreshSoCHistory.Effects.Add(Effect.Resolve("123.ButtonIcon"));

			var buttonsSoCHistoryStack = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				Children = { socLabel, buttonRefreshSoCHistory }
			};

			_socChart = new ChartView { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, DesiredAspectRatio = 1.75f };
			_socChart.SetBinding(ChartView.ChartProperty, new Binding("SoCHistoryChart"));

			var socHistoryList = new ListView(ListViewCachingStrategy.RecycleElement) {
				SeparatorVisibility = SeparatorVisibility.None,
				BackgroundColor = Color.Transparent,
				HasUnevenRows = true,
				ItemTemplate = new DataTemplate(typeof(StateOfChargeHistoryViewCell))
			};
			socHistoryList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, new Binding("StateOfChargeHistoryItems"));

			var socHistoryStack = new Grid {
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				RowSpacing = 5,
				ColumnSpacing = 0,
				RowDefinitions = {
					new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
					new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
					new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
				},
				ColumnDefinitions = {
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
				}
			};
			socHistoryStack.SetBinding(IsVisibleProperty, "IsHistoryVisible");
			socHistoryStack.Children.Add(buttonsSoCHistoryStack, 0, 0);
			socHistoryStack.Children.Add(_socChart, 0, 1);

			// Wrapping the history grid in a ScrollView lets the chart area scroll when it is
			// taller than the screen.
			var scrollView = new ScrollView { Content = socHistoryStack };

			// The child order must match the tab order: index 0 is the SoC history and index 1 is
			// the error log, so one SelectedSegment value drives both controls.
			var viewSwitcher = new ViewSwitcher { Animate = true };
			viewSwitcher.Children.Add(scrollView);
			viewSwitcher.Children.Add(logErrorsGrid);
			viewSwitcher.SetBinding(ViewSwitcher.SelectedIndexProperty, new Binding("SelectedSegment"));

			var tabHost = new TabHostView {
				BackgroundColor = SharedStyles.ToolbarColor,
				Margin = new Thickness(0)
			};

			tabHost.SetBinding(TabHostView.SelectedIndexProperty, new Binding("SelectedSegment"));

			// Sends the new index to the view model. The null-conditional skips the call while
			// ViewModel is still unset, before a binding context arrives.
			tabHost.SelectedTabIndexChanged += (sender, args) => ViewModel?.SegmentSelectedCommand.Execute(tabHost.SelectedIndex);

			tabHost.Tabs.Add(new UnderlinedTabItem {
				BackgroundColor = SharedStyles.ToolbarColor,
				UnselectedLabelColor = SharedStyles.SoftTextColor,
				SelectedTabColor = SharedStyles.AccentColor,
				HeightRequest = 50,
				Label = "SoC History"
			});

			tabHost.Tabs.Add(new UnderlinedTabItem {
				BackgroundColor = SharedStyles.ToolbarColor,
				UnselectedLabelColor = SharedStyles.SoftTextColor,
				SelectedTabColor = SharedStyles.AccentColor,
				HeightRequest = 50,
				Label = "Errors"
			});

			// Starts on the Errors tab until the SelectedSegment binding supplies a value.
			tabHost.SelectedIndex = 1;

			// The outer grid has rows for the tab strip (auto), the content (star) and the bottom
			// (auto), and columns for the status dot (auto) and the content (star).
			var grid = new Grid {
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				RowSpacing = 5,
				ColumnSpacing = 0,
				RowDefinitions = {
					new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
					new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
					new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
				},
				ColumnDefinitions = {
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
				}
			};

			var connectionStatus = new ConnectionStatusView {
				VerticalOptions = LayoutOptions.End,
				WidthRequest = 18,
				HeightRequest = 18,
				Margin = new Thickness(10)
			};
			connectionStatus.SetBinding(ConnectionStatusView.IsConnectedProperty, new Binding("IsConnected"));

			if(App.ShowLayout)
				grid.BackgroundColor = Color.FromRgba(100, 100, 0, 0.3);

			// The arguments are left, right, top, bottom. The tab strip spans both columns in row
			// 0, and the switcher spans both columns across rows 1 and 2. The status dot therefore
			// sits over the switcher's bottom-left corner in column 0, row 2.
			grid.Children.Add(tabHost, 0, 2, 0, 1);
			grid.Children.Add(viewSwitcher, 0, 2, 1, 3);
			grid.Children.Add(connectionStatus, 0, 1, 2, 3);

			// Applies the margin once at construction. OnSizeAllocated applies it again whenever
			// the page gets a real size.
			UpdateChartMargins();

			Content = grid;

			// ViewModel is set only through this handler, so it stays null until a binding context
			// is assigned.
			BindingContextChanged += SetViewModelFromBindingContext;
		}

		protected override void OnViewModelPropertyChanged(string propertyName)
		{
			// A newly assigned chart does not repaint the Skia surface on its own, so the surface
			// is invalidated here.
			if(propertyName == nameof(CellLogViewModel.SoCHistoryChart))
				_socChart.InvalidateSurface();
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			// UpdateChartMargins reads Width, so it runs after every size allocation to follow
			// rotation.
			UpdateChartMargins();
		}

		void UpdateChartMargins()
		{
			// In landscape, a sixth of the page width is reserved on each side. For example, Width
			// 900 gives a margin of 150 left and right, leaving 600 for the chart. In any other
			// orientation the margin is zero.
			_socChart.Margin = Orientation == OrientationEnum.Landscape ? new Thickness(Width / 6, 0) : new Thickness();
		}
		private void SetViewModelFromBindingContext(object sender, EventArgs args)
		{
			// The "as" cast gives null when the context is not a CellLogViewModel, which leaves
			// ViewModel unset as far as the guarded callers are concerned.
			ViewModel = BindingContext as CellLogViewModel;
		}
	}
}
