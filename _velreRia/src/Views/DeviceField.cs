/*
 * Builds a tappable row for one discovered device from the view model passed in. The row shows an
 * icon, a title, a subtitle, a tooltip and a status column. Tapping flashes the row and runs the
 * view model's Command with its Device. The BindingContext is assigned after all bindings are
 * defined.
 */
using _velreRia.ViewModels;
using _123Helpers;
using Xamarin.Forms;

namespace _velreRia.Views
{
	/// <summary>
	/// A field that will be used when scanning for discovered servers
	/// </summary>
	public class DeviceField:BaseField
	{
		readonly SystemLog _log = new SystemLog(typeof(DoubleField));

		public DeviceField(DeviceEntryViewModel viewModel)
		{
			// One extra Auto column gives columns 0 icon, 1 labels, 2 status.
			var mainLayout = CreateLayout(true, BaseApp.FieldHeight, 1);

			var icon = GetIconLabel();
			mainLayout.Children.Add(icon, 0, 0);

			var title = GetTitleLabel();
			var subTitle = GetSubTitleLabel();
			var tooltipButton = GetTooltipButton();

			var labels = GetLabelsLayout(title, subTitle, tooltipButton);
			mainLayout.Children.Add(labels, 1, 0);

			var connected = new FontLabel
			{
				Text = BaseApp.CheckmarkGlyph,
				TextColor = SharedStyles.AccentColor
			};
			mainLayout.Children.Add(connected, 2, 0);
			connected.SetBinding(VisualElement.IsVisibleProperty, nameof(DeviceEntryViewModel.IsConnected));

			var spinner = new ActivityIndicator
			{
				Color = SharedStyles.AccentColor,
				Margin = new Thickness(5)
			};
			// The spinner shares column 2 with the checkmark. Each is shown by its own flag, so
			// both appear when IsConnected and IsConnecting are both true.
			mainLayout.Children.Add(spinner, 2, 0);
			// IsRunning and IsVisible use the same flag, so the spinner animates only while it is
			// shown.
			spinner.SetBinding(ActivityIndicator.IsRunningProperty, nameof(DeviceEntryViewModel.IsConnecting));
			spinner.SetBinding(VisualElement.IsVisibleProperty, nameof(DeviceEntryViewModel.IsConnecting));

			var tapped = new TapGestureRecognizer();
			tapped.Tapped += (s, e) => {
				
				var vm = BindingContext as DeviceEntryViewModel;
				// Leaving here before AnimateTouch means there is no flash when the context is not
				// a DeviceEntryViewModel.
				if (vm == null)
					return;

				AnimateTouch();

				vm.Command.Execute(vm.Device);
			};
			GestureRecognizers.Add(tapped);

			if (BaseApp.ShowLayout) {
				title.BackgroundColor = Color.Lime;
				subTitle.BackgroundColor = Color.Green;
				labels.BackgroundColor = Color.Purple;
			}
			Content = mainLayout;
			// The child views take this context, so every binding set above resolves against the
			// view model.
			BindingContext = viewModel;
		}
	}
}
