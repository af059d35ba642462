/*
 * Shows an on/off indicator by stacking a tappable on image over a fixed off image in the same
 * full-size AbsoluteLayout slot. Update fades only the on image in or out. The off image's opacity
 * is never changed, so it stays visible underneath, and the indicator reads as off whenever the on
 * image is at opacity 0.
 */
using Xamarin.Forms;

namespace _lorvaVia.Views
{
    public class ErrorIndicatorView : ContentView
    {
        private readonly float _disabledOpacity = 0.3f;
        private readonly Image _offImage;

        public ErrorIndicatorView(string offImage, string onImage)
        {
            _offImage = new Image
            {
                Aspect = Aspect.AspectFit,
                WidthRequest = 40,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Source = offImage,
            };

            // The on image starts at opacity 0, so the indicator shows off until Update is called
            // with isOn true.
            OnImage = new ImageButton
            {
                Aspect = Aspect.AspectFit,
                WidthRequest = 40,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                Source = onImage,
                Opacity = 0,
            };

            if (App.ShowLayout)
            {
                BackgroundColor = new Color(0, 255, 0, 0.25);
            }

            Content = new AbsoluteLayout
            {
                Children =
                {
                    { _offImage, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All },
                    { OnImage, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All },
                }
            }.SetIsHeadless();
        }

        /// <summary>
        /// This property is public and settable, so callers can reach the on image to attach a
        /// Command or a handler to it.
        /// </summary>
        public ImageButton OnImage { get; set; }

        public void Update(bool isOn, bool enabled = true)
        {
            // When disabled, opacity is snapped to 0 first, so a fade toward 1 starts from fully
            // off instead of from its current value.
            if (!enabled)
            {
                OnImage.Opacity = 0;
            }

            // The 400 ms cubic fade runs in both cases. Its task is not awaited, so Update returns
            // before the animation ends.
            OnImage.FadeTo(isOn ? 1 : 0, 400u, Easing.CubicInOut);
        }
    }
}
