/*
 * Builds a row with an icon, a title, a subtitle, a tooltip button and a switch, all bound to a
 * BooleanEntryViewModel. The switch only reads the view model's Toggled value, and user changes go
 * back through the view model's ToggledCommand.
 */
using _velreRia.ViewModels;
using _123Helpers;
using Xamarin.Forms;

namespace _velreRia.Views
{
	/// <summary>
	/// Field to handle boolean entry
	/// </summary>
	public class BooleanField:BaseField
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public BooleanField()
		{
			// An icon column plus 2 extra Auto columns gives four columns: 0 icon, 1 labels
			// (Star), 2 switch, 3 empty. The row height is fixed at FieldHeight.
			var mainLayout = CreateLayout(true, BaseApp.FieldHeight, 2);

			var icon = GetIconLabel();
			mainLayout.Children.Add(icon, 0, 0);

			var title = GetTitleLabel();
			var subTitle = GetSubTitleLabel();
			var tooltipButton = GetTooltipButton();

			var labels = GetLabelsLayout(title, subTitle, tooltipButton);
			mainLayout.Children.Add(labels, 1, 0);

			var booleanSwitch = new Switch {
								VerticalOptions = LayoutOptions.Center, 
								OnColor = SharedStyles.SwitchOnColor
			};
			// OneWay, so the view model sets the switch but never receives its value through the
			// binding. The Toggled handler below does that.
			booleanSwitch.SetBinding(Switch.IsToggledProperty, nameof(BooleanEntryViewModel.Toggled), BindingMode.OneWay);

			booleanSwitch.Toggled += (sender, e) => {

				var vm = BindingContext as BooleanEntryViewModel;
				// With no BooleanEntryViewModel as the context, the toggle is ignored.
				if (vm == null)
					return;
				
				vm.ToggledCommand?.Execute(e.Value);
			};
			
			mainLayout.Children.Add(labels, 1, 0);
			mainLayout.Children.Add(booleanSwitch, 2, 0);

			if (BaseApp.ShowLayout) {
				icon.BackgroundColor = Color.LightSalmon;
				title.BackgroundColor = Color.Lime;
				subTitle.BackgroundColor = Color.Green;
				labels.BackgroundColor = Color.Purple;
				BackgroundColor = Color.DarkGray;
			}

			Content = mainLayout;
		}
	}
}
