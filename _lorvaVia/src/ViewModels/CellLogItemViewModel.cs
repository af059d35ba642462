/*
 * Wraps one CellLog as a bindable list row, loading it in the constructor. Load turns the log type
 * into a title and error flags and copies the cell number, voltage and temperature. It formats the
 * time of occurrence twice, as a Dutch short date and time and as an English relative phrase.
 * Every setter goes through SetProperty, so bindings are notified of each change.
 */
using System;
using System.Globalization;
using _123Helpers;
using _lorvaVia.Model;
using Humanizer;

namespace _lorvaVia.ViewModels
{
	public class CellLogItemViewModel : BaseObject
    {
        #region fields

        /// <summary>
        /// Used only to record failures of the relative-time formatting in Load.
        /// </summary>
        private SystemLog _log = new SystemLog(typeof(CellLogItemViewModel));

		string _title;
        int _cellNr;
        bool _isCellError;
        double _voltage;
        bool _isVoltageError;
        int _temperature;
        bool _isTemperatureError;
        string _timeStamp;
        string _humanTimeStamp;

        #endregion

        #region constructor

        public CellLogItemViewModel(CellLog log)
        {
            Load(log);
        }

        public string Title
		{
			get
			{
				return _title;
			}
			set
			{
				SetProperty(ref _title, value);
			}
		}

		/// <summary>
		/// Pads the cell number to at least three digits: 7 gives "#007" and 1234 gives "#1234".
		/// </summary>
		public string DisplayNr
		{
			get
			{ 
				return "#" + CellNr.ToString("000");
			}
		}

		public int CellNr
		{
			get
			{
				return _cellNr;
			}
			set
			{
				SetProperty(ref _cellNr, value);
				// DisplayNr has no backing field, so its change is announced whenever CellNr is
				// set.
				OnPropertyChanged(nameof(DisplayNr));
			}
		}

        public bool IsCellError
        {
            get
            {
				return _isCellError;
            }
            set
			{
				SetProperty(ref _isCellError, value);
            }
        }

        public double Voltage
        {
            get
            {
				return _voltage;
            }
            set
			{
				SetProperty(ref _voltage, value);
            }
        }

        public bool IsVoltageError
        {
            get
            {
				return _isVoltageError;
            }
            set
			{
				SetProperty(ref _isVoltageError, value);
            }
        }

        public int Temperature
        {
            get
            {
				return _temperature;
            }
            set
			{
				SetProperty(ref _temperature, value);
            }
        }

        public bool IsTemperatureError
        {
            get
            {
				return _isTemperatureError;
            }
            set
			{
				SetProperty(ref _isTemperatureError, value);
            }
        }

        public string TimeStamp
        {
            get
            {
				return _timeStamp;
            }
            set
			{
				SetProperty(ref _timeStamp, value);
            }
        }
        
        public string HumanTimeStamp
        {
			get
			{
				return _humanTimeStamp;
			}
			set
			{
				SetProperty(ref _humanTimeStamp, value);
			}
        }
		#endregion

		#region public members
		
		public void Load(CellLog cellLog)
        {
            // Resetting first means a reused instance cannot keep flags from an earlier log type.
            IsCellError = false;
            IsVoltageError = false;
            IsTemperatureError = false;

            // Voltage types set IsVoltageError and temperature types set IsTemperatureError;
            // Communication sets neither.
            switch(cellLog.LogType)
            {
                case CellLogTypeEnum.Vlow:
                    Title = "Vlow";
					IsVoltageError = true;
                    break;

                case CellLogTypeEnum.Vhigh:
                    Title = "Vhigh";
					IsVoltageError = true;
					break;

                case CellLogTypeEnum.Thigh:
                    Title = "Thigh";
					IsTemperatureError = true;
					break;

                case CellLogTypeEnum.TlowCharge:
                    Title = "Tlow";
					IsTemperatureError = true;
					break;

                case CellLogTypeEnum.TlowDischarge:
                    Title = "Tlow discharge";
					IsTemperatureError = true;
					break;
				
                case CellLogTypeEnum.Communication:
                    Title = "Comm. error";
					break;

				// Any other log type uses its enum name as the title and raises no error flag.
				default:
					Title = cellLog.LogType.ToString();
					break;
			}

			// Derived after the switch, so a Communication entry ends with IsCellError false.
			IsCellError = IsVoltageError || IsTemperatureError;

			CellNr = cellLog.Nr;
            Voltage = cellLog.Voltage;
            Temperature = cellLog.Temperature;
            // The "g" format with the "nl" culture gives the short date followed by the short
            // time.
            TimeStamp = cellLog.TimeOfOccurence.ToString("g",new CultureInfo("nl"));

			try
			{
				// Humanizer renders the time in English relative to now, for example "2 hours
				// ago".
				HumanTimeStamp = cellLog.TimeOfOccurence.Humanize(false, null, new CultureInfo("en"));
			}
			catch (Exception e)
			{
				// A failure is only logged, and HumanTimeStamp keeps its earlier value, which is
				// null on a first load.
				_log.Error("Humanize exception", e);
			}
		}
		#endregion
	}
}
