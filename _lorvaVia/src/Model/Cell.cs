/*
 * Holds one cell's number, voltage and temperature readings together with their balance and error
 * flags, each stored through the base class's SetProperty, and lets cells be sorted by number.
 * DisplayNr is derived from Nr rather than stored.
 */
using System;
using _123Helpers;

namespace _lorvaVia.Model
{
    public class Cell : BaseObject, IComparable
    {
        int _nr;
        bool _isLastUpdated;
        double _voltage;
        bool _voltageBalance;
        bool _voltageError;
        int _temperature;
        bool _temperatureError;

        public int Nr { get => _nr; set => SetProperty(ref _nr, value); }

        /// <summary>
        /// Pads the number to at least three digits, so 7 shows as "#007" and 1024 as
        /// "#1024".
        /// </summary>
        public string DisplayNr { get => $"#{Nr:000}"; }

        public bool IsLastUpdated { get => _isLastUpdated; set => SetProperty(ref _isLastUpdated, value); }
        public double Voltage { get => _voltage; set => SetProperty(ref _voltage, value); }
        public bool VoltageBalance { get => _voltageBalance; set => SetProperty(ref _voltageBalance, value); }
        public bool VoltageError { get => _voltageError; set => SetProperty(ref _voltageError, value); }

        public int Temperature { get => _temperature; set => SetProperty(ref _temperature, value); }
        public bool TemperatureError { get => _temperatureError; set => SetProperty(ref _temperatureError, value); }

        /// <summary>
        /// Orders by Nr alone, so two cells with equal numbers compare as 0 whatever their
        /// readings, and a null argument sorts before any cell.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) return 1;

            // The as cast yields null for any non-Cell object, so a wrong type reaches the throw
            // below rather than being compared.
            Cell c = obj as Cell;
            if (c == null)
            {
                throw new ArgumentException($"Object is not of type {nameof(Cell)}");
            }
            return Nr.CompareTo(c.Nr);
        }
    }
}
