using _123Helpers;
using Xamarin.Forms;

namespace _velreRia
{
    /// <summary>
    /// Page that picks between portrait and landscape content; with only one assigned, that one is
    /// always shown.
    /// </summary>
    public class OrientationContentPage : ContentPage
    {
        private View _portraitContent;
        private View _landscapeContent;

        protected View PortraitContent
        {
            get => _portraitContent;

            set
            {
                if (_portraitContent == value)
                {
                    return;
                }
                OnPropertyChanging(nameof(PortraitContent));
                _portraitContent = value;
                OnPropertyChanged(nameof(PortraitContent));
                // Refreshing immediately lets a subclass assign content in any order.
                SetContent();
            }
        }

        protected View LandscapeContent
        {
            get => _landscapeContent;

            set
            {
                if (_landscapeContent == value)
                {
                    return;
                }
                OnPropertyChanging(nameof(LandscapeContent));
                _landscapeContent = value;
                OnPropertyChanged(nameof(LandscapeContent));
                SetContent();
            }
        }

        /// <summary>
        /// Sets the page content based on whether portrait content or landscape content has been assigned
        /// </summary>
        private void SetContent()
        {
            // With neither assigned, the existing Content is left untouched.
            if (_portraitContent != null || _landscapeContent != null)
            {
                if (_portraitContent != null && _landscapeContent == null)
                {
                    Content = _portraitContent;
                }
                else if (_portraitContent == null && _landscapeContent != null)
                {
                    Content = _landscapeContent;
                }
                else
                {
                    // Both assigned: the current Orientation chooses.
                    Content = Orientation == OrientationEnum.Landscape ? _landscapeContent : _portraitContent;
                }
            }
        }

        /// <summary>
        /// Gets the device orientation
        /// </summary>
        protected OrientationEnum Orientation
        {
            set;
            get;
        }

        /// <summary>
        /// Handle the change starting
        /// </summary>
        public virtual void OnOrientationChanging()
        { }

        /// <summary>
        /// Called when width and height is known.  Note that this will first be called with zero x zero.
        /// </summary>
        /// <param name="width">The available width.</param>
        /// <param name="height">The available height.</param>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Only records orientation, without calling SetContent; content switches only through
            // OnOrientationChanged. The first call with 0 x 0 gives Landscape because Width <
            // Height is false.
            Orientation = Width < Height ? OrientationEnum.Portrait : OrientationEnum.Landscape;
        }

        /// <summary>
        /// Called when the orientation has sufficiently changed to perform an update
        /// </summary>
        /// <param name="orientation">New device orientation.</param>
        public virtual void OnOrientationChanged(OrientationEnum orientation)
        {
            // Ignores repeats so content is not reassigned needlessly.
            if (Orientation == orientation)
            {
                return;
            }
            Orientation = orientation;
            SetContent();
        }
    }
}
