/*
 * Carries the details of a setting change for a nullable value type: the raw input, old and new
 * values, a divisor, a format string and an error message.
 */
using System;

namespace _velreRia.Helpers
{
    public class UpdateSettingEventArgs<T> : EventArgs
        where T : struct
    {
        public UpdateSettingEventArgs(string input, T? oldValue, T? newValue, double divideBy, string stringFormat, string errorMessage)
        {
            Input = input;
            OldValue = oldValue;
            NewValue = newValue;
            DivideBy = divideBy;
            StringFormat = stringFormat;
            Error = errorMessage;
        }

        public UpdateSettingEventArgs(T? oldValue, T? newValue)
        {
        }

        public string Input { get; private set; }

        /// <summary>
        /// Error is the only property writable after construction.
        /// </summary>
        public string Error { get; set; }

        public T? OldValue { get; private set; }

        public T? NewValue { get; private set; }

        public double DivideBy { get; private set; }

        public string StringFormat { get; private set; }
    }
}
