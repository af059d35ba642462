/*
 * Shows three ActivityBullitView dots, either in a horizontal row (Landscape) or a vertical column
 * (any other orientation). UpdateUi picks the layout for the current Orientation. It empties the
 * other layout so the dots can move into the chosen one, then makes that layout the Content.
 * Changing Orientation, whether through the property or a binding, reaches UpdateUi through the
 * bindable property's change callback. The constructor builds the dots and both layouts before the
 * first UpdateUi, which uses the Portrait default, and then switches all dots off.
 */
namespace _lorvaVia.Views
{
    using _velreRia;
    using _123Helpers;


    using Xamarin.Forms;

    public class ActivityView : ContentView
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(
            "Orientation",
            typeof(OrientationEnum),
            typeof(ActivityView),
            OrientationEnum.Portrait,
            propertyChanged: OnOrientationPropertyChanged,
            defaultBindingMode: BindingMode.OneWay);

        private readonly AbsoluteLayout _portraitLayout;
        private readonly AbsoluteLayout _landscapeLayout;

        public ActivityView()
        {
            if (App.ShowLayout)
            {
                BackgroundColor = Color.Aqua;
            }

            Dot1 = new ActivityBullitView();
            Dot2 = new ActivityBullitView();
            Dot3 = new ActivityBullitView();

            _landscapeLayout = new AbsoluteLayout();
            _portraitLayout = new AbsoluteLayout();

            // Must follow the creation of the dots and both layouts, because UpdateUi reads all of
            // them.
            UpdateUi();

            Off();
        }

        public ActivityBullitView Dot1 { get; private set; }
        public ActivityBullitView Dot2 { get; private set; }
        public ActivityBullitView Dot3 { get; private set; }

        private static void OnOrientationPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = bindable as ActivityView;
            if (view != null)
            {
                    view.UpdateUi();
            }
        }

        public OrientationEnum Orientation
        {
            get => (OrientationEnum)GetValue(OrientationProperty);
            set
            {
                // Setting the current value again does nothing, so the dots are not re-laid out.
                if (Orientation == value)
                {
                    return;
                }

                SetValue(OrientationProperty, value);
                OnOrientationPropertyChanged(this, value, value);
            }
        }

        public void UpdateUi()
        {
            if (Orientation == OrientationEnum.Landscape)
            {
                // A view can sit in only one layout, so the dots are removed from the portrait
                // layout before being added to the landscape one.
                _portraitLayout.Children.Clear();

                // Proportional rectangles with x at 0, 0.5 and 1 place the dots flush left,
                // centred and flush right on the middle line. Each dot is a quarter of the width
                // and height.
                _landscapeLayout.Children.Add(Dot1, new Rectangle(0, 0.5, 0.25, 0.25), AbsoluteLayoutFlags.All);
                _landscapeLayout.Children.Add(Dot2, new Rectangle(0.5, 0.5, 0.25, 0.25), AbsoluteLayoutFlags.All);
                _landscapeLayout.Children.Add(Dot3, new Rectangle(1, 0.5, 0.25, 0.25), AbsoluteLayoutFlags.All);

                Content = _landscapeLayout;
            }
            else
            {
                _landscapeLayout.Children.Clear();

                // Here y at 0, 0.5 and 1 stacks the dots top, middle and bottom down the centre
                // line, again at quarter size.
                _portraitLayout.Children.Add(Dot1, new Rectangle(0.5, 0, 0.25, 0.25), AbsoluteLayoutFlags.All);
                _portraitLayout.Children.Add(Dot2, new Rectangle(0.5, 0.5, 0.25, 0.25), AbsoluteLayoutFlags.All);
                _portraitLayout.Children.Add(Dot3, new Rectangle(0.5, 1, 0.25, 0.25), AbsoluteLayoutFlags.All);

                Content = _portraitLayout;
            }
        }

        public void Off()
        {
            // Each dot defers its own switch-off if it is still fading in.
            Dot1.Off();
            Dot2.Off();
            Dot3.Off();
        }
    }
}
