/*
 * Shows one of three relay pictures, open, force open or closed, stacked in the same full-size
 * AbsoluteLayout slot. Update hides all three and then raises the one that matches the state,
 * dimmed when disabled. UpdateCommand gives all three buttons the same Command, so a tap runs it
 * whichever picture is visible.
 */
using Xamarin.Forms;

namespace _lorvaVia.Views
{
    public class RelayStateView : ContentView
    {
        /// <summary>
        /// This is the opacity given to the matching picture when Update is called with disabled
        /// true.
        /// </summary>
        private const float DisabledOpacity = 0.3f;

        private readonly ImageButton _relayOpenImage;
        private readonly ImageButton _relayClosedImage;
        private readonly ImageButton _relayForceOpenImage;

        public RelayStateView()
        {
            _relayOpenImage = new ImageButton
            {
                Aspect = Aspect.AspectFit,
                BackgroundColor = Color.Transparent,
                Source = "relay_open.png",
            };

            _relayForceOpenImage = new ImageButton
            {
                Aspect = Aspect.AspectFit,
                BackgroundColor = Color.Transparent,
                Source = "relay_force_open.png",
            };

            _relayClosedImage = new ImageButton
            {
                Aspect = Aspect.AspectFit,
                BackgroundColor = Color.Transparent,
                Source = "relay_closed.png",
            };

            if (App.ShowLayout)
            {
                BackgroundColor = new Color(0, 255, 0, 0.25);
            }

            // Children are added open, force open, closed, so later ones draw on top. Before the
            // first Update all three are at full opacity, with closed drawn uppermost.
            Content = new AbsoluteLayout
            {
                Children =
                {
                    { _relayOpenImage, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All },
                    { _relayForceOpenImage, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All },
                    { _relayClosedImage, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All },
                },
            }.SetIsHeadless();
        }

        public void UpdateCommand(Command command)
        {
            _relayOpenImage.Command = command;
            _relayForceOpenImage.Command = command;
            _relayClosedImage.Command = command;
        }

        public void Update(RelayState state, bool disabled)
        {
            // All three are zeroed first so that only the matching picture stays visible. A state
            // not handled by the switch leaves every picture hidden.
            _relayOpenImage.Opacity = 0;
            _relayForceOpenImage.Opacity = 0;
            _relayClosedImage.Opacity = 0;

            // Example: Closed with disabled true gives the closed picture opacity 0.3 and the
            // other two 0.
            var opacity = disabled ? DisabledOpacity : 1;

            switch (state)
            {
                case RelayState.Open:
                    _relayOpenImage.Opacity = opacity;
                    break;
                case RelayState.ForceOpen:
                    _relayForceOpenImage.Opacity = opacity;
                    break;
                case RelayState.Closed:
                    _relayClosedImage.Opacity = opacity;
                    break;
            }
        }
    }
}
