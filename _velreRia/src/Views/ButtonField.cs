using _velreRia.ViewModels;
using _123Helpers;
using Xamarin.Forms;

namespace _velreRia.Views
{
	/// <summary>
	/// The most versatile and complex of all the field controls. Will includes an icon, title, subtitle, tooltip and command
	/// button according to the specifications set in the viewmodel.
	/// </summary>
	public class ButtonField : BaseField
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public ButtonField()
		{
			var mainLayout = CreateLayout(true, BaseApp.FieldHeight, 2);

			var icon = GetIconLabel();
			mainLayout.Children.Add(icon, 0, 0);

			var title = GetTitleLabel();
			var subTitle = GetSubTitleLabel();
			var tooltipButton = GetTooltipButton();

			var labels = GetLabelsLayout(title, subTitle, tooltipButton);
			mainLayout.Children.Add(labels, 1, 0);

			var button = new Button { VerticalOptions = LayoutOptions.Center };
			button.SetBinding(Button.TextProperty, nameof(ButtonEntryViewModel.ButtonTitle));
			// Visibility follows IsVisibleCommand, so the button can be hidden while the rest of
			// the row stays.
			button.SetBinding(VisualElement.IsVisibleProperty, nameof(ButtonEntryViewModel.IsVisibleCommand));
			button.SetBinding(Button.CommandProperty, nameof(ButtonEntryViewModel.Command));

			// The labels view is added a second time at the same cell.
			mainLayout.Children.Add(labels, 1, 0);
			mainLayout.Children.Add(button, 2, 0);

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
