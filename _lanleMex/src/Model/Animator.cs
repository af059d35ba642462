/*
 * Animates a GaugeModel's input value in a straight line from one number to another over
 * DurationMillis, driven by a System.Threading.Timer. Start records the endpoints and start time
 * and arms the timer to tick every 50 ms. Each tick in Elapsed works out the elapsed fraction,
 * interpolates, and pushes the value through SetInputValue. Once the duration has passed it calls
 * Stop, which disarms the timer and raises EndEvent. Ticks run on thread-pool threads, not on the
 * thread that called Start.
 */
using System;
using System.Threading;

namespace _lanleMex.Model
{
    public class Animator
    {
        private readonly GaugeModel _model;
        private readonly Timer _animationTimer;
        private DateTime _startTime;

        public Animator(GaugeModel model, int durationMillis)
        {
            _model = model;
            DurationMillis = durationMillis;

            // Created disarmed, with both due time and period infinite; only Start arms it.
            _animationTimer = new Timer(Elapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        public int DurationMillis { get; set; }
        public float FromValue { get; set; }
        public float ToValue { get; set; }
        public int Smoothing { get; set; }

        public Action BeginEvent { get; set; }
        public Action EndEvent { get; set; }

        public void Start(float fromValue, float toValue)
        {
            // Endpoints closer than 0.001 skip the animation: the target is set at once and
            // EndEvent fires without any BeginEvent.
            if (Math.Abs(fromValue - toValue) < 0.001)
            {
                _model.SetInputValue(toValue, 0);
                EndEvent?.Invoke();
                return;
            }

            FromValue = fromValue;
            ToValue = toValue;

            _startTime = DateTime.Now;
            // The first tick is due immediately on a pool thread, so it can run before BeginEvent
            // below; calling Start during a run restarts from the new endpoints and a new start
            // time.
            _animationTimer.Change(0, 50);

            BeginEvent?.Invoke();
        }

        private void Stop()
        {
            _animationTimer.Change(Timeout.Infinite, Timeout.Infinite);
            EndEvent?.Invoke();
        }

        private void Elapsed(object sender)
        {
            double millis = DateTime.Now.Subtract(_startTime).TotalMilliseconds;
            // A DurationMillis of zero gives infinity or NaN here; both count as done.
            float percentThru = (float) (millis / DurationMillis);
            percentThru = percentThru > 1f || float.IsNaN(percentThru) ? 1f : percentThru;
            percentThru = percentThru < 0f ? 0f : percentThru;

            // Get the value delta - original value could be lower or higher so figure it out
            float delta = ToValue > FromValue ? ToValue - FromValue : FromValue - ToValue;

            // Now calculate according to the percentages
            float value = ToValue > FromValue
                ? FromValue + (percentThru * delta)
                : FromValue - (percentThru * delta);

            // Example: From 10, To 30, duration 1000; at 250 ms the fraction is 0.25, so 15 is
            // sent; going from 30 to 10 the same tick sends 25.
            _model.SetInputValue(value, 0);

            // Stopping needs millis to pass the duration strictly, so a tick landing exactly on it
            // sends the target value and a later tick stops the timer.
            if (millis > DurationMillis)
            {
                Stop();
            }
        }
    }
}
