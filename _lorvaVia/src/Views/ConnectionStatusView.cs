/*
 * Provides two status views built the same way: images stacked in an AbsoluteLayout whose
 * opacities carry the state. ConnectionStatusView fades a connected image in over 400 ms, or out
 * over 800 ms, above a disconnected image as IsConnected changes. ConsumptionPanelImageView stacks
 * a background image, twenty-one 5% band images and a zero image, and keeps one band or zero image
 * visible through _currentImage. A new Percentage is clamped to 0..100 and mapped to the image
 * whose band contains it.
 */
using System.Linq;
using Xamarin.Forms;

namespace _lorvaVia.Views
{
    public class ConnectionStatusView : ContentView
    {
        /// <summary>
        /// _dotOn lies over the disconnected image, whose opacity is never changed, so hiding
        /// _dotOn reveals it.
        /// </summary>
        private readonly Image _dotOn;
        /// <summary>
        /// Bound values reach Update through OnConnectedPropertyChanged; the CLR setter also calls
        /// Update directly.
        /// </summary>
        public static readonly BindableProperty IsConnectedProperty = BindableProperty.Create(nameof(IsConnected), typeof(bool), typeof(ConnectionStatusView), default(bool),
            BindingMode.TwoWay, null, OnConnectedPropertyChanged);

        public ConnectionStatusView()
        {

            var dotOff = new Image
            {
                
                Aspect = Aspect.AspectFit, 
                HorizontalOptions = LayoutOptions.Start, 
                Source = "disconnected.png"
            };


            _dotOn = new Image
            {
                
                Aspect = Aspect.AspectFit, 
                HorizontalOptions = LayoutOptions.Start, 
                Source = "connected.png"
            };

            var layout = new AbsoluteLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            layout.Children.Add(dotOff, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            layout.Children.Add(_dotOn, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            Content = layout;
            
            if (App.ShowLayout)
            {
                BackgroundColor = Color.FromRgba(0, 200, 0, 0.4);
            }
            
            // Starts hidden, which matches the false default of IsConnected.
            _dotOn.Opacity = 0;
        }

        private void FadeOn()
        {
            _dotOn.FadeTo(1, 400, Easing.CubicInOut);
        }

        private void FadeOff()
        {
            _dotOn.FadeTo(0, 800, Easing.CubicInOut);
        }

        private static void OnConnectedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = bindable as ConnectionStatusView;

            if (view == null)
                return;

            view.Update((bool) newValue);
        }
        public bool IsConnected
        {
            get { return (bool) GetValue(IsConnectedProperty); }
            set
            {
                SetValue(IsConnectedProperty, value);
                Update(value);
            }
        }

        /// <summary>
        /// True fades the connected image in over 400 ms and false fades it out over 800 ms, both
        /// with CubicInOut.
        /// </summary>
        private void Update(bool newValue)
        {
            if (newValue)
            {
                FadeOn();
            }
            else
            {
                FadeOff();
            }
        }
    }

    public class ConsumptionPanelImageView : ContentView
    {
        public static readonly BindableProperty PercentageProperty = BindableProperty.Create(nameof(Percentage), typeof(int), typeof(ConsumptionPanelImageView), default(int),
            BindingMode.TwoWay, null, OnPercentagePropertyChanged);
        /// <summary>
        /// Band images in creation order; the image at index i covers the range (i×5, (i+1)×5].
        /// </summary>
        private System.Collections.Generic.List<PercentageStateImage> _statusImages;

        public ConsumptionPanelImageView()
        {
            _statusImages = new System.Collections.Generic.List<PercentageStateImage>();
         
            var roundIndicator = new Image()
            {
                HorizontalOptions = LayoutOptions.Center,
                Source = $"consumption.png",
                Aspect = Aspect.AspectFit
            };

            if (App.ShowLayout)
            {
                roundIndicator.BackgroundColor = new Color(0, 0, 170, 0.25);
            }

            var layout = new AbsoluteLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            

            layout.Children.Add(roundIndicator, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            // Builds 21 bands. i = 0 covers (0, 5] with consumption_01.png, i = 7 covers (35, 40]
            // with consumption_08.png, and i = 20 covers (100, 105] with consumption_21.png. All
            // bands start transparent.
            for (int i = 0; i < 21; i++)
            {
                var from = i * 5;
                var to = (i+1) * 5;
                var lightStatus = new PercentageStateImage
                {
                    Aspect = Aspect.AspectFit,
                    Source = $"consumption_{(i+1):00}.png",
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    PercentageFrom = from,
                    PercentageTo = to,
                    Opacity = 0
                };
                _statusImages.Add(lightStatus);
                layout.Children.Add(lightStatus, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            }

            // _zeroImage lies over the band images and shows at 0%.
            _zeroImage=new PercentageStateImage
            {
                Aspect = Aspect.AspectFit,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Source = $"consumption_00.png",
                PercentageFrom = 0,
                PercentageTo = 0,
            };
            layout.Children.Add(_zeroImage, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            // _currentImage must always point at the visible image, because UpdateImage hides it
            // before switching.
            _currentImage=_zeroImage;
            
            _currentImage.Opacity = 1;
            
            Content = layout;
        }

        private PercentageStateImage _currentImage;
        private PercentageStateImage _zeroImage;


        private static void OnPercentagePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = bindable as ConsumptionPanelImageView;

            if (view == null)
                return;

            view.UpdatePercentage((int) oldValue, (int) newValue);
        }
        public int Percentage
        {
            get { return (int) GetValue(PercentageProperty); }
            set
            {
                // The old value is read before SetValue overwrites it, so both values can be
                // passed on.
                var oldPercentage = this.Percentage;
                SetValue(PercentageProperty, value);
                UpdatePercentage(oldPercentage, value);
            }
        }

        /// <summary>
        /// Clamps both arguments to 0..100, but only to is passed on. The clamp is what guarantees
        /// UpdateImage finds an image; for example, 130 becomes 100.
        /// </summary>
        public void UpdatePercentage(int from, int to)
        {
            if (from > 100)
            {
                from = 100;
            }

            if (to > 100)
            {
                to = 100;
            }

            if (to < 0)
            {
                to = 0;
            }

            if (from < 0)
            {
                from = 0;
            }
            
            UpdateImage(to);
        }

        public void UpdateImage(int to)
        {
            // Bands are half-open, so each value from 1 to 100 matches one image: 37 picks (35,
            // 40], 5 picks (0, 5] and 100 picks (95, 100]. A value outside 0..100 matches none and
            // leaves image null, so callers must clamp first, as UpdatePercentage does.
            var image = to == 0 ? _zeroImage : _statusImages.SingleOrDefault(x=>to>x.PercentageFrom && to<=x.PercentageTo);
            // Hiding the previous image before showing the new one keeps a single layer visible.
            // When the same image is picked again, it ends visible because its opacity is set back
            // to 1.
            _currentImage.Opacity = 0;
            _currentImage = image;
            _currentImage.Opacity = 1;
        }
    }
}
