/*
 * Builds list-row views that show an entry's number text with its voltage and temperature, plus a
 * strip of error indicators. CellNrView stacks two labels with the same text. When IsLastUpdated
 * becomes true it shows the upper label in OnColor and fades it out over one second.
 * CellStatusViewCell places a CellNrView and two DigitLabels with unit labels in a proportional
 * AbsoluteLayout, bound by name to DisplayNr, IsLastUpdated, Voltage, VoltageBalance,
 * VoltageError, Temperature and TemperatureError on its BindingContext. CellOverviewState lays
 * five ErrorIndicatorViews across a seven-column grid, binds their tap commands to named commands,
 * and has one method per indicator to switch it.
 */
using System.Linq;
using System.Threading.Tasks;
using _velreRia.Views;
using _123Helpers;
using Xamarin.Forms;
using SystemLog = _123Helpers.SystemLog;

namespace _lorvaVia.Views
{
    public class CellNrView : ContentView
    {
        #region STATIC PROPERTIES (Xamarin.Forms Properties)
        /// <summary>
        /// Bindings write through SetValue, not the CLR setter, so the change callback is what runs
        /// UpdateView for bound values; the CLR setter below also calls UpdateView itself.
        /// </summary>
        public static readonly BindableProperty IsLastUpdatedProperty = BindableProperty.Create(nameof(IsLastUpdated), typeof(bool), typeof(CellNrView), default(bool),
            BindingMode.TwoWay, null, OnLastUpdatePropertyChanged);

        /// <summary>
        /// The constructor copies the default of 21.0 into both labels. This property has no change
        /// callback, so later values reach the labels only through the FontSize setter.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create("FontSize", typeof(double), typeof(CellNrView), 21.0, BindingMode.TwoWay);

        /// <summary>
        /// Works like FontSize: the empty-string default goes into the labels at construction, and
        /// only the CLR setter passes later values on.
        /// </summary>
        public static readonly BindableProperty FontFamilyProperty =
            BindableProperty.Create("FontFamily", typeof(string), typeof(CellNrView), "", BindingMode.TwoWay);

        /// <summary>
        /// Each change, whether bound or set, copies the text into both labels at once through
        /// UpdateNr.
        /// </summary>
        public static readonly BindableProperty NrProperty =
            BindableProperty.Create("Nr", typeof(string), typeof(CellNrView), "", BindingMode.TwoWay, null, OnNrPropertyChanged);

        /// <summary>
        /// Only UpdateView reads this, copying it to the upper label's text colour, so a new colour
        /// shows from the next UpdateView.
        /// </summary>
        public static readonly BindableProperty OnColorProperty =
            BindableProperty.Create("OnColor", typeof(Color), typeof(CellNrView), Color.Green, BindingMode.TwoWay);
        #endregion

        #region STATIC PROPERTIES
        
        private static void OnLastUpdatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = bindable as CellNrView;

            if (view == null)
                return;

            view.UpdateView((bool) newValue);
        }

        /// <summary>
        /// True repaints the text and colour and flashes the upper label. False hides the label,
        /// unless a timed FadeOn is still running.
        /// </summary>
        public bool IsLastUpdated
        {
            get { return (bool) GetValue(IsLastUpdatedProperty); }
            set
            {
                SetValue(IsLastUpdatedProperty, value);
                UpdateView(value);
            }
        }

        public double FontSize
        {
            get { return (double) GetValue(FontSizeProperty); }
            set
            {
                SetValue(FontSizeProperty, value);
                _labelOn.FontSize = value;
                _labelOff.FontSize = value;
            }
        }

        public string FontFamily
        {
            get { return (string) GetValue(FontFamilyProperty); }
            set
            {
                SetValue(FontFamilyProperty, value);
                _labelOn.FontFamily = value;
                _labelOff.FontFamily = value;
            }
        }
        
        
        private static void OnNrPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = bindable as CellNrView;

            if (view == null)
                return;

            view.UpdateNr((string) newValue);
        }

        public string Nr
        {
            get { return (string) GetValue(NrProperty); }
            set
            {
                SetValue(NrProperty, value);
                UpdateNr(value);
            }
        }

        public Color OnColor
        {
            get { return (Color) GetValue(OnColorProperty); }
            set
            {
                SetValue(OnColorProperty, value);
            }
        }
        #endregion

        #region PRIVATE FIELDS
        
        /// <summary>
        /// _labelOn sits above _labelOff and is shown only through its opacity, so the coloured
        /// text overlays the plain text during a flash.
        /// </summary>
        private StatusLabel _labelOn;
        private StatusLabel _labelOff;
        /// <summary>
        /// Holds the continuation from the last timed FadeOn, so Off can avoid cutting that fade-in
        /// short. UpdateView's FadeOn(0) never sets it.
        /// </summary>
        private Task _animationOnTask;
        private SystemLog _log = new SystemLog(typeof(CellNrView));
        #endregion

        #region CONSTRUCTORS

        public CellNrView()
        {
            var layout = new AbsoluteLayout();
            _labelOff = new StatusLabel
            {
                FontFamily = FontFamily,
                FontSize = FontSize,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            _labelOn = new StatusLabel
            {
                FontFamily = FontFamily,
                FontSize = FontSize,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
            };

            // Both labels fill the layout proportionally, since (0, 0, 1, 1) uses the All flags.
            // _labelOn is added second, so it is drawn on top.
            layout.Children.Add(_labelOff, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            layout.Children.Add(_labelOn, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            
            Content = layout;
            
            // The upper label starts hidden, so only _labelOff shows until a flash.
            _labelOn.Opacity = 0;
        }
        #endregion

        #region INSTANCE METHODS
 
        /// <summary>
        /// Text and colour are refreshed from Nr and OnColor before the opacity is chosen, so a
        /// flash always shows the current number. For example, true sets the upper label to opacity
        /// 1 at once, then fades it to 0 over 1000 ms with CubicIn.
        /// </summary>
        internal  void UpdateView(bool isLastUpdated)
        {
            _labelOn.Text = Nr;
            _labelOff.Text = Nr;
            _labelOn.TextColor = OnColor;
            
            if (isLastUpdated)
            {
                FadeOn(0);
                FadeOff(1000);
            }
            else
            {
                Off();
            }
        }

        /// <summary>
        /// Only the text changes here; opacity and colour are left to UpdateView.
        /// </summary>
        public void UpdateNr(string newValue)
        {
            _labelOn.Text = newValue;
            _labelOff.Text = newValue;

        }
        
       
      
        /// <summary>
        /// Hides the upper label at once, but leaves it alone while the task from a timed FadeOn is
        /// still pending.
        /// </summary>
        public void Off()
        {
            if (_animationOnTask == null || _animationOnTask.IsCompleted)
            {
                _labelOn.Opacity = 0;
            }
        }

        /// <summary>
        /// With a positive duration the label fades in over that time, and the continuation then
        /// starts FadeOff with the same duration. FadeOn(500) therefore gives 500 ms up and 500 ms
        /// down. The stored task completes once the fade-out has started, not when it ends.
        /// </summary>
        public void FadeOn(uint duration = 0)
        {
            if (duration > 0)
            {
                _animationOnTask = _labelOn.FadeTo(1, duration, Easing.CubicInOut).ContinueWith(
                    p =>
                    {
                        FadeOff(duration);
                    });
                
            }
            else
            {
                _labelOn.Opacity = 1;
            }
        }

        /// <summary>
        /// A positive duration fades to 0 with CubicIn; this animation is not stored, so Off does
        /// not wait for it. Zero hides the label at once.
        /// </summary>
        public void FadeOff(uint duration = 0)
        {
            if (duration > 0)
            {
                _labelOn.FadeTo(0, duration, Easing.CubicIn);
            }
            else
            {
                _labelOn.Opacity = 0;
            }
        }
        #endregion
    }

    /// <summary>
    /// Each indicator's OnImage command binds by name to a command on the BindingContext, and each
    /// public method switches one indicator.
    /// </summary>
    public class CellOverviewState : ContentView
    {
        private readonly ErrorIndicatorView _commError;
        private readonly ErrorIndicatorView _exceedTmax;
        private readonly ErrorIndicatorView _exceedTmin;
        private readonly ErrorIndicatorView _exceedVmax;
        private readonly ErrorIndicatorView _exceedVmin;


        public CellOverviewState()
        {
            if (App.ShowLayout)
            {
                BackgroundColor = Color.Aqua;
            }
            _commError = new ErrorIndicatorView("error_off.png", "error_on.png");
            _commError.OnImage.SetBinding(ImageButton.CommandProperty, "ShowErrorInfoCommand");
            _exceedVmax = new ErrorIndicatorView("error_vh_off.png", "error_vh_on.png");
            _exceedVmax.OnImage.SetBinding(ImageButton.CommandProperty, "ShowVhighInfoCommand");
            _exceedVmin = new ErrorIndicatorView("error_vl_off.png", "error_vl_on.png");
            _exceedVmin.OnImage.SetBinding(ImageButton.CommandProperty, "ShowVlowInfoCommand");
            _exceedTmax = new ErrorIndicatorView("error_th_off.png", "error_th_on.png");
            _exceedTmax.OnImage.SetBinding(ImageButton.CommandProperty, "ShowTmaxInfoCommand");
            _exceedTmin = new ErrorIndicatorView("error_tl_off.png", "error_tl_on.png");
            _exceedTmin.OnImage.SetBinding(ImageButton.CommandProperty, "ShowTminInfoCommand");

            // Seven star columns of 1/7 each give equal widths. The indicators sit in columns 0,
            // 2, 3, 5 and 6, so columns 1 and 4 stay empty as gaps between _commError, the two V
            // indicators and the two T indicators.
            int divisor = 7;
            Content = new Grid
            {
                ColumnSpacing = 2,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(10, 5, 10, 5),
                RowDefinitions =
                {
                    new RowDefinition{ Height = new GridLength(1, GridUnitType.Star), }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength((1.0 / divisor), GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength((1.0 / divisor), GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength((1.0 / divisor), GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength((1.0 / divisor), GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength((1.0 / divisor), GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength((1.0 / divisor), GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength((1.0 / divisor), GridUnitType.Star) },
                },
                Children =
                {
                   
                    {_commError, 0, 0},
                    {_exceedVmax, 2, 0},
                    {_exceedVmin, 3, 0},
                    {_exceedTmax, 5, 0},
                    {_exceedTmin, 6, 0},
                }
            };
        }

        /// <summary>
        /// Error drives _commError. TempHigh, TempLow, VoltHigh and VoltLow drive the Tmax, Tmin,
        /// Vmax and Vmin indicators.
        /// </summary>
        public void Error(bool enable)
        {
            _commError.Update(enable, true);
        }

        public void TempHigh(bool enable)
        {
            _exceedTmax.Update(enable, true);
        }

        public void TempLow(bool enable)
        {
            _exceedTmin.Update(enable, true);
        }

        public void VoltHigh(bool enable)
        {
            _exceedVmax.Update(enable, true);
        }

        public void VoltLow(bool enable)
        {
            _exceedVmin.Update(enable, true);
        }
    }

    public class CellStatusViewCell : ViewCell
    {
        public CellStatusViewCell()
        {
            IsEnabled = false;
            var statusFont = App.StatusFont;
            // Fonts are set through the CLR setters here, which is the only way CellNrView passes
            // them to its labels.
            var labelNr = new CellNrView
            {
                FontFamily = statusFont.FontFamily,
                FontSize = statusFont.FontSize,
                OnColor = Color.FromRgb(96, 220, 68)
            };
            // These bindings reach CellNrView through its change callbacks, so DisplayNr updates
            // the text and IsLastUpdated triggers the flash.
            labelNr.SetBinding(CellNrView.NrProperty, "DisplayNr");
            labelNr.SetBinding(CellNrView.IsLastUpdatedProperty, "IsLastUpdated");
            if (App.ShowLayout)
            {
                labelNr.BackgroundColor = Color.Yellow;
            }
            // The digits use twice the status font size from the view model; for example, 12 gives
            // 24.
            var fontSize = App.AppViewModel.GetStatusFontSize() * 2;
            var labelVoltage = new DigitLabel
            {
                Format = "0.00",
                FontSize = fontSize
            };
            labelVoltage.SetBinding(DigitLabel.ValueProperty, new Binding("Voltage"));
            // VoltageBalance drives the warning state of the voltage digits, and VoltageError
            // drives their error state.
            labelVoltage.SetBinding(DigitLabel.IsWarningProperty, new Binding("VoltageBalance"));
            labelVoltage.SetBinding(DigitLabel.IsErrorProperty, new Binding("VoltageError"));
            if (App.ShowLayout)
            {
                labelVoltage.BackgroundColor = Color.Purple;
            }

            var voltageUnitLabel = new FontLabel
            {
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.White,
                Text = "V ",
                FontFamily = statusFont.FontFamily,
                FontSize = statusFont.FontSize,
            };
            if (App.ShowLayout)
            {
                voltageUnitLabel.BackgroundColor = Color.Yellow;
            }
            // As a .NET custom numeric format, the three sections cover positive, negative and
            // zero values, so 5 reads +05, -3 reads -03 and 0 reads +00.
            var temperatureLabel = new DigitLabel{FontSize = fontSize, Format = "+00;-00;+00"};
            temperatureLabel.SetBinding(DigitLabel.ValueProperty, "Temperature");
            temperatureLabel.SetBinding(DigitLabel.IsErrorProperty, "TemperatureError");
            if (App.ShowLayout)
            {
                temperatureLabel.BackgroundColor = Color.Purple;
            }
           var temperatureUnitLabel = new FontLabel
            {
               VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.White,
                Text = "°C",
                FontFamily = statusFont.FontFamily,
                FontSize = statusFont.FontSize,
            };
            if (App.ShowLayout)
            {
                temperatureUnitLabel.BackgroundColor = Color.Yellow;
            }

            // With AbsoluteLayoutFlags.All, x and y are proportions of the space left after the
            // child's size: left edge = x × (1 − width). For example, labelVoltage at 0.30 with
            // width 0.28 starts at 0.30 × 0.72 = 0.216 and ends at 0.496 of the row width. Height
            // 1 makes y irrelevant, since 0.50 × (1 − 1) = 0.
            AbsoluteLayout CreateLayout()
            {
                var layout = new AbsoluteLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                
                if (App.ShowLayout)
                {
                    layout.BackgroundColor = new Color(120, 0, 0, 0.1);
                }
                layout.Children.Add(labelNr, new Rectangle(0.05f, 0.50, 0.18, 1), AbsoluteLayoutFlags.All);
                layout.Children.Add(labelVoltage, new Rectangle(0.30f, 0.50, 0.28, 1), AbsoluteLayoutFlags.All);
                layout.Children.Add(voltageUnitLabel, new Rectangle(0.58f, 0.50, 0.15, 1), AbsoluteLayoutFlags.All);
                layout.Children.Add( temperatureLabel, new Rectangle(0.78f, 0.50, 0.25, 1), AbsoluteLayoutFlags.All);
                layout.Children.Add(temperatureUnitLabel, new Rectangle(0.95f, 0.50, 0.15, 1), AbsoluteLayoutFlags.All);
                return layout;
            }



            View = CreateLayout();
        }
    }
}
