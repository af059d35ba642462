/*
 * IsValid treats double.MinValue as a missing-value marker; NearlyEquals compares within 0.001, so
 * 1.0 and 1.0005 count as equal.
 */
using System;
                                                        namespace System
{
    public static class DoubleExtensions
    {
        public static bool IsValid(this double value)
        {
            return Math.Abs(value - double.MinValue) > 0.001;
        }

        public static bool NearlyEquals(this double value, double obj)
        {
            return Math.Abs(value - obj) < 0.001;
        }
    }
}
