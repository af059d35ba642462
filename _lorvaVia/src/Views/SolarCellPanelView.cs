/*
 * Provides one overlay cell for the solar panel picture: a single image that starts hidden. FadeOn
 * and FadeOff fade it to full or to zero over 400 ms, and each can run an optional callback once
 * the fade finishes. PercentageFrom and PercentageTo hold the band the cell stands for, which
 * callers read to decide when to fade it.
 */
using System;
using Xamarin.Forms;

namespace _lorvaVia.Views
{
    public class SolarCellPanelView : ContentView
    {
        private Image _dotOn;

        public SolarCellPanelView(string onImage)
        {
            _dotOn = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = onImage,
            };

            Content = new AbsoluteLayout
            {
                Children =
                {
                    { _dotOn, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All }
                }
            };

            _dotOn.Opacity = 0;
        }

        public int PercentageFrom { get; set; }
        public int PercentageTo { get; set; }

        public void FadeOn(Action continueWith = null)
        {
            // The callback runs through ContinueWith after the fade task completes, with no UI
            // scheduler passed.
            this._dotOn.FadeTo(1, 400).ContinueWith(task =>
            {
                continueWith?.Invoke();
            });
        }

        public void FadeOff(Action continueWith = null)
        {
            this._dotOn.FadeTo(0, 400).ContinueWith(task =>
            {
                continueWith?.Invoke();
            });
        }
    }
}
