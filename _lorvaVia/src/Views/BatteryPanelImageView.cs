/*
 * Draws a battery gauge by stacking a background image, a charge-off image, 21 level images and a
 * StateInfoView in the same full-size rectangle. Only one level image is normally opaque. A change
 * of Percentage selects the image whose [from, to) band holds the new value and swaps opacities.
 * ErrorState forwards its value to StateInfoView.IsError. AnimateNextCell offers a stepwise path:
 * it stores a direction, then GetNextCell returns the neighbouring cell toward _to, FadeOn or
 * FadeOff fades it over 2000 ms, and the fade's continuation calls AnimateNextCell again until
 * GetNextCell returns null.
 */
namespace _lorvaVia.Views
{
    using _123Helpers;

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Xamarin.Forms;

    public class BatteryPanelImageView : ContentView
    {
        public static readonly BindableProperty PercentageProperty = BindableProperty.Create(
            propertyName: "Percentage",
            returnType: typeof(int),
            declaringType: typeof(BatteryPanelImageView),
            defaultValue: 0,
            propertyChanged: OnPercentagePropertyChanged);

        public static readonly BindableProperty ErrorStateProperty = BindableProperty.Create(
            propertyName: "ErrorState",
            returnType: typeof(bool),
            declaringType: typeof(BatteryPanelImageView),
            defaultValue: false,
            propertyChanged: OnErrorPropertyChanged);

        private readonly SystemLog _log;
        /// <summary>
        /// Ordered by band, so index i covers [5i, 5i+5). GetNextCell relies on this order to step
        /// by index.
        /// </summary>
        private readonly List<PercentageStateImage> _statusImages;
        private readonly AbsoluteLayout _portraitLayout;

        private readonly Image _backgroundImage;
        private readonly Image _chargeOffBatteryImage;

        /// <summary>
        /// The level image currently shown. UpdateImage and the fade methods replace it.
        /// </summary>
        private PercentageStateImage _currentImage;

        private int _from;
        /// <summary>
        /// Target percentage that GetNextCell steps toward.
        /// </summary>
        private int _to;

        /// <summary>
        /// Direction for GetNextCell: true walks up the bands, false walks down.
        /// </summary>
        private bool _upOrDown;

        public BatteryPanelImageView()
        {
            _log = new SystemLog(typeof(BatteryPanelImageView));
            _statusImages = new List<PercentageStateImage>();

            if (App.ShowLayout)
            {
                BackgroundColor = new Color(0, 0, 170, 0.25);
            }

            _backgroundImage = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = ImageSource.FromFile("battery.png"),
                HorizontalOptions = LayoutOptions.Center,
            };

            _chargeOffBatteryImage = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = ImageSource.FromFile("battery_charge_off.png"),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            _portraitLayout = new AbsoluteLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // Builds 21 bands of 5: [0,5), [5,10), … [100,105). A value of 100 falls in the last
            // band, i = 20. For example, 37 falls in i = 7, [35,40).
            for (var i = 0; i < 21; i++)
            {
                var from = i * 5;
                var to = (i + 1) * 5;

                var img = new PercentageStateImage
                {
                    Aspect = Aspect.AspectFit,
                    Source = ImageSource.FromFile($"battery_charge_{i:00}.png"),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    PercentageFrom = from,
                    PercentageTo = to,
                    Opacity = 0
                };
                _statusImages.Add(img);
            }

            StateInfoView = new StateInfoView();
            // The lowest band starts visible, matching the default Percentage of 0.
            _currentImage = _statusImages[0];
            _currentImage.Opacity = 1;

            ReLayout();
        }

        public StateInfoView StateInfoView { get; private set; }

        private static void OnPercentagePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = bindable as BatteryPanelImageView;
            // The framework runs this only when the value actually changes, so setting the same
            // Percentage again does not swap images.
            view?.UpdatePercentage((int)oldValue, (int)newValue);
        }

        public int Percentage
        {
            get
            {
                return (int)GetValue(PercentageProperty);
            }

            set
            {
                SetValue(PercentageProperty, value);
            }
        }

        private static void OnErrorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = bindable as BatteryPanelImageView;
            if (view != null)
            {
                // Goes through the ErrorState setter so that StateInfoView is updated. The
                // SetValue inside it stores an equal value and so raises no further change, which
                // stops a loop.
                view.ErrorState = (bool)newValue;
            }
        }

        public bool ErrorState
        {
            get
            {
                return (bool)GetValue(ErrorStateProperty);
            }

            set
            {
                SetValue(ErrorStateProperty, value);
                StateInfoView.IsError = value;
            }
        }

        private void ReLayout()
        {
            // Order matters: children added later are drawn on top, so the level images cover the
            // background images and the StateInfoView sits above everything.
            _portraitLayout.Children.Clear();

            _portraitLayout.Children.Add(_backgroundImage, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            _portraitLayout.Children.Add(_chargeOffBatteryImage, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            for (var i = 0; i < 21; i++)
            {
                _portraitLayout.Children.Add(_statusImages[i], new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            }

            _portraitLayout.Children.Add(StateInfoView, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            Content = _portraitLayout;
        }

        private void UpdateImage(int to)
        {
            // The bands do not overlap, so at most one image matches. Values below 0 or at 105 and
            // above match none; for example, -3 or 120 leave img null.
            var img = _statusImages.SingleOrDefault(x => x.PercentageFrom <= to && to < x.PercentageTo);
            if (img == null)
            {
                // Out-of-range values fall back to the lowest band.
                img = _statusImages[0];
            }

            // The old image is hidden before the new one is shown. If both are the same image, it
            // ends visible.
            _currentImage.Opacity = 0;

            _currentImage = img;
            _currentImage.Opacity = 1;
        }

        private void UpdatePercentage(int from, int to)
        {
            UpdateImage(to);
        }

        private void OnTimerChanged(object state)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
            });
        }

        private void AnimateNextCell(Func<PercentageStateImage, PercentageStateImage> GetNextCell, bool pOnOff)
        {
            _upOrDown = pOnOff;
            // GetNextCell reads _upOrDown, so the direction must be stored first, as done above.
            var next = GetNextCell(_currentImage);
            if (next == null)
            {
                return;
            }

            if (pOnOff)
            {
                _log.Trace("FadeOn: " + next.PercentageFrom + "-" + next.PercentageTo);
                // The continuation recurses, so each fade starts only after the previous one has
                // completed. Stepping up never fades out the cells already lit.
                FadeOn(next, () => { AnimateNextCell(GetNextCell, pOnOff); });
            }
            else
            {
                _log.Trace("FadeOff: " + next.PercentageFrom + "-" + next.PercentageTo);
                FadeOff(next, () => { AnimateNextCell(GetNextCell, pOnOff); });
            }
        }

        public void FadeOn(PercentageStateImage cell, Action continueWith)
        {
            // The cell becomes _currentImage before its fade starts, so the next GetNextCell steps
            // on from it.
            _currentImage = cell;
            _currentImage
                .FadeTo(1, 2000)
                .ContinueWith(task => { continueWith(); });
        }

        public void FadeOff(PercentageStateImage cell, Action continueWith)
        {
            _currentImage = cell;
            _currentImage
                .FadeTo(0, 2000)
                .ContinueWith(task => { continueWith(); });
        }

        private PercentageStateImage GetNextCell(PercentageStateImage currentImage)
        {
            if (_upOrDown)
            {
                // Step up while the target lies past the cell's upper bound. Example: from [35,40)
                // with _to 47, 47 > 40 gives [40,45), 47 > 45 gives [45,50), then 47 > 50 fails
                // and the walk stops.
                if (_to > currentImage.PercentageTo)
                {
                    var index = _statusImages.IndexOf(currentImage);
                    return _statusImages[index + 1];
                }

                return null;
            }

            // Step down while the target lies below the cell's lower bound. Example: from [45,50)
            // with _to 37, 37 < 45 gives [40,45), 37 < 40 gives [35,40), then 37 < 35 fails and
            // the walk stops.
            if (_to < currentImage.PercentageFrom)
            {
                var index = _statusImages.IndexOf(currentImage);
                return _statusImages[index - 1];
            }

            return null;
        }
    }
}
