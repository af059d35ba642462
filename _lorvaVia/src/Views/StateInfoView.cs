/*
 * Shows an info icon with an alert icon stacked over it in the same full-size slot. Setting
 * IsError to true fades the alert in over 400 ms, and setting it to false fades it out over 300
 * ms. The alert starts hidden, and Off hides it at once without changing IsError.
 */
using Xamarin.Forms;

namespace _lorvaVia.Views
{
    public class StateInfoView : ContentView
    {
        private Image _errorIcon;
        private bool _isError;

        public StateInfoView()
        {
            var infoIcon = new Image { Aspect = Aspect.AspectFit, Source = "infoicon.png", };

            _errorIcon = new Image {Aspect = Aspect.AspectFit, Source = "infoalerticon.png"};
            _errorIcon.Opacity = 0;

            if (App.ShowLayout)
            {
                BackgroundColor = new Color(0, 255, 0, 0.25);
            }

            var container = new AbsoluteLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            container.Children.Add(infoIcon, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            container.Children.Add(_errorIcon, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            Content = container;
        }

        public bool IsError
        {
            get => _isError;
            set
            {
                // Only a real change starts a fade, so setting the same value again does not
                // restart the animation.
                if (_isError == value)
                {
                    return;
                }

                _isError = value;

                if (_isError)
                {
                    FadeOn();
                }
                else
                {
                    FadeOff();
                }
            }
        }

        /// <summary>
        /// Off leaves _isError unchanged. After Off while IsError is true, setting true again does
        /// nothing, and the alert stays hidden until IsError goes false and then true.
        /// </summary>
        public void Off()
        {
            _errorIcon.Opacity = 0;
        }

        public void FadeOn()
        {
            _errorIcon.FadeTo(1, 400);
        }

        public void FadeOff()
        {
            _errorIcon.FadeTo(0, 300);
        }
    }
}
