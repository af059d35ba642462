/*
 * Holds a gauge's layout settings, its visual parts (scales, segment displays, icons, texts) and a
 * set of GaugeModels looked up by Key. Each added model is subscribed to. Every model update is
 * copied to the scale and segment display that share its key, and then ShouldRenderEvent asks for
 * a redraw; GaugeView sets that event to post an invalidation to the UI thread. Changes to scale
 * or range visibility set BackgroundDirty instead of raising the event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using SkiaSharp;

// ReSharper disable IdentifierTypo

namespace _lanleMex.Model
{
    public class Gauge
    {
        /// <summary>
        /// Keys here match scale and segment display keys; that shared key is the only link between
        /// a model and its parts.
        /// </summary>
        private readonly Dictionary<string, GaugeModel> _models = new Dictionary<string, GaugeModel>();
        public bool Enabled { get; set; }
        public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;
        public int OriginalSize { get; set; } = 400;
        public Assembly ResourcesAssembly { get; set; }
        public SKBitmap BackgroundStream { get; set; }
        public float KnobSize { get; set; } = 40f;
        public string KnobSvg { get; set; }
        public float ScaleDiameter { get; set; } = 275f;
        public List<GaugeScale> Scales { get; set; } = new List<GaugeScale>();
        public List<GaugeSegmentDisplay> SegmentDisplays { get; set; } = new List<GaugeSegmentDisplay>();
        public List<GaugeIcon> Icons { get; set; } = new List<GaugeIcon>();
        public List<GaugeText> Texts { get; set; } = new List<GaugeText>();
        public Action ShouldRenderEvent { get; set; }
        public bool BackgroundDirty { get; set; }
        public float Padding { get; set; } = 10f;
        public Color BackgroundColor { get; set; } = Color.Transparent;
        public Color DebugColor { get; set; } = Color.FromArgb(100, 255, 0, 0);

        public void AddModel(GaugeModel model)
        {
            // Dictionary.Add throws on a duplicate key, before the event is subscribed.
            _models.Add(model.Key, model);
            model.UpdatedEvent += OnModelUpdate;
            // Called once directly so the matching scale and segment show the model's current
            // value without waiting for its first update.
            OnModelUpdate(model);
        }

        public GaugeModel GetModel(string key)
        {
            if (_models.ContainsKey(key))
            {
                return _models[key];
            }

            return null;
        }

        /// <summary>
        /// Unlike the lookups below, this throws for an unknown model key, or when the scales don't
        /// hold exactly one entry for each key.
        /// </summary>
        public void ToggleScale(string show, string hide)
        {
            _models[show].Enabled = true;
            _models[hide].Enabled = false;
            Scales.Single(x => x.Key == hide).IsDisplayed = false;
            Scales.Single(x => x.Key == show).IsDisplayed = true;
            BackgroundDirty = true;
        }

        private void OnModelUpdate(GaugeModel model)
        {
            // Also update our main scale
            var scale = Scales.SingleOrDefault(x => x.Key == model.Key);
            // SingleOrDefault yields null when no scale has this key, and throws if more than one
            // does.
            scale?.UpdateInputValue(model);

            var segment = SegmentDisplays.SingleOrDefault(x => x.Key == model.Key);
            if (segment != null)
            {
                // Segment displays take the model's CurrentDisplayValue, while the scale is handed
                // the whole model.
                segment.Value = model.CurrentDisplayValue;
            }

            ShouldRenderEvent?.Invoke();
        }

        public void UpdateSegment(string key, float value)
        {
            // Sets a display's value directly, bypassing any model; an unknown key is ignored and
            // no render is requested.
            var segment = SegmentDisplays.SingleOrDefault(x => x.Key == key);
            if (segment == null)
            {
                return;
            }

            segment.Value = value;
            ShouldRenderEvent?.Invoke();
        }

        public void ShowScaleRange(string scaleKey, string rangeKey, bool show)
        {
            var range = GetScaleRange(scaleKey, rangeKey);
            if (range == null)
            {
                return;
            }

            range.IsDisplayed = show;
            BackgroundDirty = true;
        }

        public void UpdateScaleRange(string scaleKey, string rangeKey, float start, float end, bool display)
        {
            var range = GetScaleRange(scaleKey, rangeKey);
            if (range == null)
            {
                return;
            }

            range.StartValue = start;
            range.EndValue = end;
            range.IsDisplayed = display;
            BackgroundDirty = true;
        }

        private GaugeScaleRange GetScaleRange(string scaleKey, string rangeKey)
        {
            var scale = Scales.SingleOrDefault(x => x.Key == scaleKey);
            // Returns null when the scale is missing or has no Ranges list, so both callers then
            // do nothing.
            if (scale == null || scale.Ranges == null)
            {
                return null;
            }

            return scale.Ranges.SingleOrDefault(x => x.Key == rangeKey);
        }
    }
}
