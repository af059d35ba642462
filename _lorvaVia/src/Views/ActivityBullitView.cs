/*
 * Draws one activity dot by stacking an "on" image over a dimmed "off" image, both filling the
 * view, and switches the dot by changing the on image's opacity, either at once or with a fade.
 * FadeOn keeps its fade task, so an Off call made while that fade is still running only records a
 * request, and the fade's continuation runs Off again once the fade ends. Every public method
 * first resets the off image to _offOpacity. FadeOn with zero duration then hides the off image.
 */
namespace _lorvaVia.Views
{
    using _velreRia;
    using _123Helpers;

    using System.Threading.Tasks;

    using Xamarin.Forms;

    public class ActivityBullitView : ContentView
    {
        private Image _dotOn;
        private Image _dotOff;
        /// <summary>
        /// Set only by a FadeOn with a non-zero duration. Off checks it to see whether a fade-in is
        /// still running.
        /// </summary>
        private Task _animationOnTask;
        /// <summary>
        /// Set by no method shown here. FadeOff's fade is not tracked, so Off never waits for it.
        /// </summary>
        private Task _animationOffTask;
        /// <summary>
        /// True while an Off call is waiting for the running fade-in to end. A completed Off clears
        /// it.
        /// </summary>
        private bool _offRequested;
        private float _offOpacity;

        public ActivityBullitView()
        {
            _offOpacity = 0.3f;
            _dotOff = new Image()
            {
                Aspect = Aspect.AspectFit,
                Source = ImageSource.FromFile("activityOff.png")
            };

            _dotOn = new Image()
            {
                Aspect = Aspect.AspectFit,
                Source = ImageSource.FromFile("activityOn.png")
            };

            if (App.ShowLayout)
            {
                BackgroundColor = new Color(0, 255, 0, 0.25);
            }

            var mainLayout = new AbsoluteLayout();
            mainLayout.Children.Add(_dotOff, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            // Added after the off image, so the on image is drawn on top of it at the same
            // full-size rectangle.
            mainLayout.Children.Add(_dotOn, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            Content = mainLayout;

            // Gives the same dim level as _offOpacity before any method has run.
            _dotOff.Opacity = 0.3;
        }

        public void Off()
        {
            // Also restores the off image after a zero-duration FadeOn has hidden it.
            _dotOff.Opacity = _offOpacity;
            if (_animationOnTask != null && !_animationOnTask.IsCompleted)
            {
                // Switching the on image off now would be overwritten by the running FadeTo. The
                // request is replayed from the FadeOn continuation instead.
                _offRequested = true;
                return;
            }

            // Reached directly, or on the main thread from the FadeOn continuation once the fade
            // has completed.
            _dotOn.Opacity = 0;
            _offRequested = false;
        }

        public void FadeOn(uint duration = 0)
        {
            _dotOff.Opacity = _offOpacity;
            if (duration > 0)
            {
                // The continuation hands a deferred Off to the UI thread, once the fade has
                // completed.
                _animationOnTask = _dotOn.FadeTo(1, duration);
                _animationOnTask.ContinueWith(p =>
                {
                    if (_offRequested)
                    {
                        Device.BeginInvokeOnMainThread(Off);
                    }
                });
            }
            else
            {
                // With a zero duration the dot lights at once: the off image is hidden and the on
                // image shown.
                _dotOff.Opacity = 0;
                _dotOn.Opacity = 1;
            }
        }

        public void FadeOff(uint duration = 0)
        {
            _dotOff.Opacity = _offOpacity;
            if (duration > 0)
            {
                // The returned task is not kept, so an Off during this fade-out is applied at once
                // rather than deferred.
                _dotOn.FadeTo(0, duration);
            }
            else
            {
                _dotOn.Opacity = 0;
            }
        }
    }
}
