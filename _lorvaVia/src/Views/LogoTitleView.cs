/*
 * Title bar content: a small connection indicator, bound to the binding context's IsConnected
 * property, sits in an auto-width column beside the centered logo, which fills the rest. Tapping
 * anywhere on the view counts taps, and five taps within five seconds of the first one raise
 * ToggleDeveloperModeEvent.
 */
using System;
using _lorvaVia;
using _lorvaVia.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Views {
    public class LogoTitleView : ContentView {
        private int _tapCount;
        /// <summary>
        /// Start of the current tap window; it stays MinValue until the first tap.
        /// </summary>
        private DateTime _firstTap = DateTime.MinValue;

        public delegate void ToggleDeveloperMode();

        public event ToggleDeveloperMode ToggleDeveloperModeEvent;

        public LogoTitleView() {
            var layout = new Grid {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 5,
                ColumnSpacing = 0,
                RowDefinitions = new RowDefinitionCollection {
                    new RowDefinition {
                        Height = new GridLength(1, GridUnitType.Star)
                    }
                },
                ColumnDefinitions = new ColumnDefinitionCollection {
                    new ColumnDefinition {
                        Width = new GridLength(1, GridUnitType.Auto)
                    },
                    new ColumnDefinition {
                        Width = new GridLength(1, GridUnitType.Star)
                    }
                }
            };

            var connectionIndicator = new ConnectionStatusView {
                VerticalOptions = LayoutOptions.End,
                WidthRequest = 14,
                HeightRequest = 14,
                Margin = new Thickness(5)
            };

            connectionIndicator.SetBinding(ConnectionStatusView.IsConnectedProperty, "IsConnected");

            var logoImage = new Image {

                Source = "title_logo.png",
                WidthRequest = 200,
                HeightRequest = 44,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            // The indicator takes the auto-width column 0, the logo column 1.
            layout.Children.Add(connectionIndicator, 0, 0);
            layout.Children.Add(logoImage, 1, 0);
            // Example: taps at 0, 1, 2, 3 and 4 s raise the event on the fifth tap and reset the
            // count. A tap more than 5 s after the first resets the count without being counted,
            // so the next tap opens a new window.
            GestureRecognizers.Add(new TapGestureRecognizer((arg1, arg2) => {
                _tapCount++;
                if (_tapCount == 1) {
                    _firstTap = DateTime.Now;
                }

                if ((DateTime.Now - _firstTap).TotalSeconds > 5) {
                    _tapCount = 0;
                    return;
                }
                if (_tapCount >= 5 && _firstTap > DateTime.MinValue) {
                    if ((DateTime.Now - _firstTap).TotalSeconds < 5) {
                        _tapCount = 0;
                        // Listeners decide what toggling means; with none attached, the taps only
                        // reset the count.
                        ToggleDeveloperModeEvent?.Invoke();
                    }
                }
            }));

            Content = layout;

        }
    }
}
