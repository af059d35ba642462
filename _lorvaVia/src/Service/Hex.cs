/*
 * Converts the hex fields of BMS messages into scaled values and back. ParseInt reads a signed hex
 * string, each Parse method multiplies it by a BMS step constant, and most clamp the result with
 * Limit. ToTemperature is the inverse of ParseTemperature and is used when writing limits.
 */
using System;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    public static class Hex
    {
        public static double ParseCellVoltage(string hex, double min, double max)
        {
            var v = ParseInt(hex);
            return Limit(BMS.VoltStep * v, min, max);
        }
        public static double ParseCellVoltageHysteresis(string hex, double min, double max)
        {
            var v = ParseInt(hex);
            return Limit(BMS.VoltHysteresisStep * v, min, max);
        }

        public static double ParseVoltageExtreme(string hex)
        {
            var v = ParseInt(hex);
            // Clamped to 0..1300 whatever the step gives.
            return Limit(BMS.VoltageExtremeStep * v, 0, 1300);
        }

        public static double ParseBatteryVolt(string hex)
        {
            var v = ParseInt(hex);
            return Limit(BMS.VoltStep * v, 0, 1300);
        }

        /// <summary>
        /// Not clamped; the caller supplies the step.
        /// </summary>
        public static double ParsePower(string hex, double step)
        {
            return ParseInt(hex) * step;
        }

        /// <summary>
        /// Linear sensor mapping: raw 300 (hex "12C") gives -232.1 + 257.1 = 25 degrees.
        /// </summary>
        public static int ParseTemperature(string hex, int min, int max)
        {
            return Limit((int)Math.Round(-232.1 + (ParseInt(hex) * 0.857)), min, max);
        }

        public static int ParseTemperature(string hex)
        {
            return ((int)Math.Round(-232.1 + (ParseInt(hex) * 0.857)));
        }

        /// <summary>
        /// Inverse of ParseTemperature, rounded: 25 gives 257.1 / 0.857 = 300.
        /// </summary>
        public static int ToTemperature(int value)
        {
            return ((int)Math.Round((232.1 + value) / 0.857));
        }

        public static int ParseWatt(string hex, int min, int max)
        {
            var v = ParseInt(hex);
            return Limit(BMS.WattStep * v, min, max);
        }

        public static int ParseCapacity(string hex, int min, int max)
        {
            var v = ParseInt(hex);
            return Limit(BMS.WattHourStep * v, min, max);
        }

        public static int ParsePercentage(string hex)
        {
            var v = ParseInt(hex);
            return Limit(v, 0, 100);
        }

        public static int ParsePauseDelay(string hex, int min, int max)
        {
            var v = ParseInt(hex);
            return Limit(BMS.PauseDelayStep * v, min, max);
        }

        public static int ParseRestartDelay(string hex, int min, int max)
        {
            var v = ParseInt(hex);
            return Limit(BMS.RestartDelayStep * v, min, max);
        }

        public static double ParseFullSyncTailCurrent(string hex, double min, double max)
        {
            var v = ParseInt(hex);
            return Limit(BMS.SyncFullTailCurrentStep * v, min, max);
        }

        /// <summary>
        /// min is applied first, so if min exceeds max the result is max.
        /// </summary>
        private static int Limit(int value, int min, int max)
        {
            if (value < min)
                value = min;
            if (value > max)
                value = max;
            return value;
        }

        private static double Limit(double value, double min, double max)
        {
            if (value < min)
                value = min;
            if (value > max)
                value = max;
            return value;
        }

        /// <summary>
        /// hex must be non-empty, or hex[0] throws. A leading 'X' returns xValue; a leading sign is
        /// stripped and applied, so "-1A" gives -26; text that is not hex gives 0.
        /// </summary>
        public static int ParseInt(string hex, int xValue = 0)
        {
            if (hex[0] == 'X')
                return xValue;
            int factor = 1;
            if (hex[0] == '+' || hex[0] == '-')
            {
                factor = hex[0] == '-' ? -1 : 1;
                hex = hex.Substring(1);
            }


            if (int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var val1))
                return val1 * factor;
            return 0;
        }
    }
}
