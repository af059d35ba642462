using _123Connection;
using _velreRia.ViewModels;
using _123Helpers;
using Xamarin.Forms;

namespace _velreRia.Views
{
	/// <summary>
	/// Base type for all fields
	/// </summary>
	public class BaseField:ContentView
	{
		/// <summary>
		/// Constructor
		/// </summary>
		protected BaseField()
		{
			// Stored but never read here; the selection animation uses the shared style directly.
			SelectedBackgroundColor = SharedStyles.SelectedFieldBackgroundColor;

			// Every field follows its view model's enabled and visible flags, so a BindingContext
			// without these properties leaves the defaults in place.
			SetBinding(IsEnabledProperty, new Binding(nameof(BaseEntryViewModel.IsEnabled)));
			this.SetBinding(IsVisibleProperty, nameof(BaseEntryViewModel.IsVisible));
		}

		/// <summary>
		/// Gets or sets whether or not the field is selected - used by forms builder
		/// </summary>
		/// <value><c>true</c> if is selected; otherwise, <c>false</c>.</value>
		public bool IsSelected { get; set; }

		/// <summary>
		/// Gets or sets the color of the selected background.
		/// </summary>
		/// <value>The color of the selected background.</value>
		Color SelectedBackgroundColor { get; set; }

		/// <summary>
		/// Animates the field to show that it is selected - used by forms builder
		/// </summary>
		public void AnimateSelection()
		{
			// Shares the "colorchange" handle with the touch flash, so starting one replaces a
			// running one. Runs 200 ms at 16 ms ticks and never repeats, ending on the selected
			// background or transparent.
			this.Animate("colorchange", Update, 16, 200, null, OnSelectionAnimationFinished, () => false);
		}

		/// <summary>
		/// Flash effect shown when the field is tapped.
		/// </summary>
		public void AnimateTouch()
		{
			// Disabled fields give no tap feedback.
			if (!IsEnabled)
				return;

			// Holds the highlight for 160 ms, then always clears to transparent, even if the field
			// is selected.
			this.Animate("colorchange", x => BackgroundColor = SharedStyles.FieldHighlightColor, 16, 160, null, (e, f) => BackgroundColor = Color.Transparent, () => false);
		}

		/// <summary>
		/// During the selection animation the highlight shows only while selected; x is ignored.
		/// </summary>
		void Update(double x) => BackgroundColor = IsSelected ? SharedStyles.FieldHighlightColor : Color.Transparent;

		/// <summary>
		/// After the animation a selected field keeps the selected background and an unselected one
		/// goes transparent.
		/// </summary>
		void OnSelectionAnimationFinished(double x, bool finished) => BackgroundColor = IsSelected ? SharedStyles.SelectedFieldBackgroundColor : Color.Transparent;

		/// <summary>
		/// Gets a new instance of <see cref="Label"/>. Built in to make it easier/more consistent to update <see cref="Label"/> styling
		/// </summary>
		/// <returns>The label.</returns>
		/// <param name="style">Style to use for the label.</param>
		protected static Label GetLabel(SharedStylesEnum style)
			=> new Label
			{
				Style = SharedStyles.GetStyle(style),
				VerticalOptions = LayoutOptions.Center
			};

		/// <summary>
		/// Gets the icon label - A <see cref="Label"/> that is used to display the icon associated with the <see cref="BaseEntryViewModel"/>
		/// </summary>
		/// <returns>The icon label.</returns>
		protected static FontLabel GetIconLabel()
		{
			var label = new FontLabel();
			label.SetBinding(Label.TextProperty, nameof(BaseEntryViewModel.Icon));
			return label;
		}

		/// <summary>
		/// Gets the title label - A <see cref="Label"/> that is used to display the title associated with the <see cref="BaseEntryViewModel"/>
		/// </summary>
		/// <returns>The title label.</returns>
		protected static Label GetTitleLabel()
		{
			var label = GetLabel(SharedStylesEnum.TitleLabel);
			label.SetBinding(Label.TextProperty, nameof(BaseEntryViewModel.Title));
			label.SetBinding(VisualElement.IsEnabledProperty, nameof(BaseEntryViewModel.IsEnabled));
			return label;
		}

		/// <summary>
		/// Gets the sub title label - A <see cref="Label"/> that is used to display the sub title associated with the <see cref="BaseEntryViewModel"/>
		/// </summary>
		/// <returns>The sub title label.</returns>
		protected static Label GetSubTitleLabel()
		{
			var label = GetLabel(SharedStylesEnum.SubTitleLabel);
			label.SetBinding(Label.TextProperty, nameof(BaseEntryViewModel.SubTitle));
			label.SetBinding(VisualElement.IsVisibleProperty, nameof(BaseEntryViewModel.SubTitleVisible));
			label.SetBinding(VisualElement.IsEnabledProperty, nameof(BaseEntryViewModel.IsEnabled));
			return label;
		}

		/// <summary>
		/// Gets the tooltip button.
		/// </summary>
		/// <returns>The tooltip button.</returns>
		protected static IconButton GetTooltipButton()
		{
			// Visible and enabled only when the view model allows it, so a field without a tooltip
			// shows no button.
			var button = new IconButton(BaseApp.InformationGlyph, BaseApp.IconFont);
			button.SetBinding(Button.CommandProperty, nameof(BaseEntryViewModel.ShowTooltipCommand));
			button.SetBinding(VisualElement.IsVisibleProperty, nameof(BaseEntryViewModel.TooltipVisible));
			button.SetBinding(VisualElement.IsEnabledProperty, nameof(BaseEntryViewModel.IsEnabled));
			return button;
		}

		/// <summary>
		/// Gets the labels layout - returns the title and subtitle laid out in a consistent layout across all fields
		/// </summary>
		/// <returns>The labels layout.</returns>
		/// <param name="title">Title.</param>
		/// <param name="subTitle">Sub title.</param>
		/// <param name="tooltipButton">Tooltip button.</param>
		protected static Layout GetLabelsLayout(Label title, Label subTitle, ImageButton tooltipButton)
		{
			var stack = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Center,
				Padding = 0,
				Margin = 0
			};

			stack.Children.Add(title);
			stack.Children.Add(subTitle);

			// Star column for the labels and an auto column for the tooltip, so the button sits
			// right against the text and the labels take the rest.
			var grid = new Grid
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				ColumnSpacing = 0,
				Padding = 0,
				Margin = 0,
				RowSpacing = 0
			};
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });

			grid.Children.Add(stack, 0, 0);
			grid.Children.Add(tooltipButton, 1, 0);

			return grid;
		}

		/// <summary>
		/// Gets a new instance of a <see cref="FloatingEntry"/>
		/// </summary>
		/// <returns>The entry.</returns>
		/// <param name="placeholder">Entry placeholder.</param>
		/// <param name="text">Entry text.</param>
		protected static FloatingEntry GetEntry(string placeholder, string text) => new FloatingEntry
		{
			Placeholder = placeholder,
			PlaceholderColor = SharedStyles.PlaceHolderColor,
			Text = text,
			TextColor = SharedStyles.TextColor,
			ActivePlaceholderColor = SharedStyles.AccentColor
		};

		/// <summary>
		/// Create the configurable grid for fields - FixedHeight is ONLY used in ManagedForms layout. If no <see cref="BaseField"/> has a fixed height,
		/// the height is set to auto and will grow to fit its content.
		/// </summary>
		/// <returns>The layout.</returns>
		/// <param name="includeIcon">If set to <c>true</c> include icon column.</param>
		/// <param name="fixedHeight">If set to something other than -1, sets a fixed height grid.</param>
		/// <param name="extraAutoColumns">If set to >0, creates the set number of columns with Auto sizes for the content.</param>
		protected static Grid CreateLayout(bool includeIcon = true, int fixedHeight = -1, int extraAutoColumns = -1)
		{
			// -1 means no fixed height: the row sizes to its content. Any other value, zero
			// included, becomes an absolute height, so 48 gives a 48-unit row.
			var size = fixedHeight != -1 ? new GridLength(fixedHeight, GridUnitType.Absolute) : new GridLength(1, GridUnitType.Auto);
			var grid = new Grid
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				ColumnSpacing = 0,
				Padding = 0,
				RowSpacing = 0
			};
			grid.RowDefinitions.Add(new RowDefinition { Height = size });
			// Column 0 is the icon column; removing it when includeIcon is false makes the star
			// column index 0, so callers must shift their child columns.
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			if (!includeIcon)
				grid.ColumnDefinitions.RemoveAt(0);

			// Zero and negative values add nothing; 2 gives columns 2 and 3 as auto width after
			// the icon and label columns.
			if (extraAutoColumns > 0)
				for (var i = 0; i < extraAutoColumns; i++)
					grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });

			return grid;
		}
	}
}
