/*
 * Draws a solar panel picture with twenty overlay cells and lights them to match a bindable
 * Percentage. Each cell covers a band of 5 points. A change of Percentage reaches UpdatePercentage
 * through the property-changed callback with the old and new values. That method clamps both to
 * 0..100, then fades on the cells below a rising value or fades off the cells at or above a
 * falling one. The last applied pair is stored, so a repeated identical pair does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace _lorvaVia.Views
{
    public class SolarPanelImageView : ContentView
    {
        /// <summary>
        /// The binding is one-way by default. The change callback receives the previous and the new
        /// int value, and that pair decides which cells fade.
        /// </summary>
        public static readonly BindableProperty PercentageProperty = BindableProperty.Create(
            propertyName: "Percentage",
            returnType: typeof(int),
            declaringType: typeof(SolarPanelImageView),
            defaultValue: 0,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: OnPercentagePropertyChanged);


        /// <summary>
        /// Holds all twenty cells in construction order: from the 80–100 row down to the 0–20 row,
        /// and within each row the lowest band first.
        /// </summary>
        private readonly List<SolarCellPanelView> _cells;
        private List<SolarCellPanelView> _cellsToAnimate;
        /// <summary>
        /// These hold the last clamped pair applied. Both start at 0, matching the property's
        /// default.
        /// </summary>
        private int _from = 0;
        private int _to = 0;

        public SolarPanelImageView()
        {
            _cells = new List<SolarCellPanelView>();

            var image = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = "solarpanel.png",
                HorizontalOptions = LayoutOptions.Center,
            };
            if (App.ShowLayout)
            {
                BackgroundColor = new Color(0, 0, 170, 0.25);
            }

            var layout = new AbsoluteLayout
            {
                Children =
                {
                    { image, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All }
                }
            };

            // Five rows of four cells give twenty bands of 5 points that together cover 0 to 100.
            for (int i = 1; i < 6; i++)
            {
                for (int j = 1; j < 5; j++)
                {
                    // Example: i = 2, j = 3 gives baseIndex 60, a band of 70 to 75 and
                    // maxPercentage 15, so the image name ends in 15. With i = 5, j = 1 the band
                    // is 0 to 5 and the name ends in 01.
                    int baseIndex = 100 - (i * 20);
                    int from = baseIndex + ((j - 1) * 5);
                    int to = baseIndex + (j * 5);
                    int maxPercentage = (int)Math.Round(to / 5d);

                    var panel = new SolarCellPanelView($"solarpanel_on_{maxPercentage:00}.png")
                    {
                        PercentageFrom = from,
                        PercentageTo = to,
                    };
                    _cells.Add(panel);
                    // Each cell spans the whole layout, like the base image. Because cells are
                    // added after the base image, they draw above it.
                    layout.Children.Add(panel, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
                }
            }

            Content = layout;
        }

        private static void OnPercentagePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // This guard skips other bindable types. The int casts below rely on the property
            // being declared as int.
            if (!(bindable is SolarPanelImageView control))
            {
                return;
            }

            control.UpdatePercentage((int)oldValue, (int)newValue);
        }

        public int Percentage
        {
            get => (int)GetValue(PercentageProperty);
            set => SetValue(PercentageProperty, value);
        }

        private void UpdatePercentage(int from, int to)
        {
            // Raw, unclamped values are compared here against the stored clamped pair. So
            // out-of-range input, such as 150 to 150 after 100 to 100 was stored, passes this
            // check and is clamped again.
            if (_from == from && to == _to)
            {
                return;
            }

            // Both ends are clamped to 0..100. For example, a change from 120 to 40 is treated as
            // 100 to 40.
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

            // The pair is stored before any fade starts. When the clamped values are equal,
            // neither branch runs and no cell changes.
            _from = from;
            _to = to;

            // When the value rises, every cell whose band starts below the new value fades on,
            // lowest band first, including cells that are already lit. For example, to = 42 picks
            // the nine cells starting at 0 through 40.
            if (to > from)
            {
                _cellsToAnimate = _cells.Where(p => to > p.PercentageFrom).OrderBy(p => p.PercentageFrom).ToList();

                // Fades are started one after another without waiting, so they run together; the
                // ordering only sets the start order.
                foreach (var panel in _cellsToAnimate)
                {
                    panel.FadeOn();
                }
            }
            else if (from > to)
            {
                // Falling: every cell whose band starts at or above the new value fades off, the
                // cells that rising leaves off; Reverse follows construction order reversed, not
                // percentage order.
                _cellsToAnimate = _cells.Where(p => p.PercentageFrom >= to).Reverse().ToList();
                // Example: a fall to 42 fades off the eleven cells starting at 45 and above. The
                // 40–45 cell stays lit even though 42 falls inside its band.
                foreach (var panel in _cellsToAnimate)
                {
                    panel.FadeOff();
                }
            }
        }
    }
}
