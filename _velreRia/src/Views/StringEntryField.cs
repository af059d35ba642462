/*
 * Builds a text input row with an icon, a floating-label entry and an optional unit label after
 * it. The caller's updatedValue callback gets the text when the entry loses focus or is completed,
 * and the optional textChangedValue gets it on every text change.
 */
using _velreRia.ViewModels;
using System;
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class StringEntryField : BaseField
    {
        public StringEntryField(string icon, string placeholder, Action<string> updatedValue) : this(icon, placeholder, null, updatedValue) { }

        public StringEntryField(string icon, string placeholder, string labelAfter, Action<string> updatedValue, Action<string> textChangedValue = null)
        {
            // Fixed height 50 on Android; other platforms pass -1 to CreateLayout.
            var height = Device.RuntimePlatform == Device.Android ? 50 : -1;
            var grid = CreateLayout(true, height, 1);

            var iconLabel = GetIconLabel();
            iconLabel.Text = icon;
            this.Entry = GetEntry(placeholder, "");
            grid.Children.Add(iconLabel, 0, 0);
			grid.Children.Add(Entry, 1, 0);

			// Without labelAfter, column 2 stays empty.
			if (!string.IsNullOrEmpty(labelAfter))
            {
                var unitLabel = BaseField.GetLabel(SharedStylesEnum.UnitLabel);
                unitLabel.Text = labelAfter;
                unitLabel.VerticalOptions = LayoutOptions.End;
                // Matches the entry's font size so unit and value read at the same size; on iOS
                // the label also sits 8 units above the bottom.
                unitLabel.FontSize = Entry.FontSize;
                unitLabel.BackgroundColor = Color.AliceBlue;
                if (Device.RuntimePlatform == Device.iOS)
                {
                    unitLabel.Margin = new Thickness(0, 0, 0, 8);
                }
                grid.Children.Add(unitLabel, 2, 0);
            }
            Entry.Unfocused += (sender, args) =>
            {
                // Completing and then leaving the entry calls updatedValue twice with the same
                // text, so the callback should tolerate repeats.
                updatedValue(Entry.Text);
            };
            Entry.Completed += (sender, args) =>
            {
                updatedValue(Entry.Text);
            };
            Entry.TextChanged += (sender, args) =>
            {
                textChangedValue?.Invoke(Entry.Text);
            };

            Content = grid;
        }

        public string Text
        {
            get { return Entry.Text; }
            set { Entry.Text = value; }
        }

        public FloatingEntry Entry { get; private set; }
    }
}
