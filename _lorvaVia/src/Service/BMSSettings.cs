/*
 * Persists app and device preferences through an ISettingsHandler, with each property reading and
 * writing one named key and falling back to a fixed default. Per-device values are keyed by serial
 * number, so several devices keep separate entries. Enum and integer values are converted to and
 * from the stored form on each access.
 */
using _123Helpers;

namespace _lorvaVia.Service
{
    public class BMSSettings
    {
        readonly ISettingsHandler _handler;

        public BMSSettings(ISettingsHandler handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// True when a non-empty serial has been saved; an empty string counts as no preferred
        /// device.
        /// </summary>
        public bool HasPreferredDevice => !string.IsNullOrEmpty(PreferredDeviceSerial);

        /// <summary>
        /// Returns -1 when nothing is stored for this serial or the text is not an integer, so
        /// callers can treat -1 as nothing read yet; e.g. stored "42" gives 42 and stored "abc"
        /// gives -1.
        /// </summary>
        public int GetLastCellLogTimeStamp(string serialNumber)
        {
            var str = _handler.GetString($"LastCellLogIndex_{serialNumber}");
            if (string.IsNullOrEmpty(str))
            {
                return -1;
            }
            var parsed = int.TryParse(str, out var i);
            return parsed ? i : -1;
        }

        /// <summary>
        /// Writes under the same serial-specific key that GetLastCellLogTimeStamp reads.
        /// </summary>
        public void SetLastCellLogTimeStamp(string serialNumber, int timeStamp)
        {
            _handler.SetString($"LastCellLogIndex_{serialNumber}", timeStamp.ToString());
        }

        public bool ShowSimulator
        {
            get
            {
                return _handler.GetBool("ShowSimulator", false);
            }
            set
            {
                _handler.SetBool("ShowSimulator", value);
            }
        }

        public string NewPIN
        {
            set
            {
                _handler.SetString("NewPIN", value);
            }
            get
            {
                return _handler.GetString("NewPIN");
            }
        }

        /// <summary>
        /// Defaults to true when the key has never been written, as DisconnectInBackground does,
        /// while ShowSimulator, BeepConnectDisconnect, ExpertMode and DeveloperMode default to
        /// false.
        /// </summary>
        public bool PreventLock
        {
            get
            {
                return _handler.GetBool("PreventLock", true);
            }
            set
            {
                _handler.SetBool("PreventLock", value);
            }
        }

        public bool DisconnectInBackground
        {
            get
            {
                return _handler.GetBool("DisconnectInBackground", true);
            }
            set
            {
                _handler.SetBool("DisconnectInBackground", value);
            }
        }

        public bool BeepConnectDisconnect
        {
            get
            {
                return _handler.GetBool("BeepConnectDisconnect", false);
            }
            set
            {
                _handler.SetBool("BeepConnectDisconnect", value);
            }
        }

        public bool ExpertMode
        {
            get
            {
                return _handler.GetBool("ExpertMode", false);
            }
            set
            {
                _handler.SetBool("ExpertMode", value);
            }
        }

        public bool DeveloperMode
        {
            get
            {
                return _handler.GetBool("DeveloperMode", false);
            }
            set
            {
                _handler.SetBool("DeveloperMode", value);
            }
        }

        public string PreferredDeviceSerial
        {
            get
            {
                return _handler.GetString("PreferredDeviceSerial");
            }
            set
            {
                _handler.SetString("PreferredDeviceSerial", value);
            }
        }

        /// <summary>
        /// Taken as true until a value is written, so a preferred device of unknown generation is
        /// treated as Gen3 or newer.
        /// </summary>
        public bool IsPreferredDeviceGen3OrNewer
        {
            get
            {
                return _handler.GetBool("IsPreferredDeviceGen3OrNewer", true);
            }
            set
            {
                _handler.SetBool("IsPreferredDeviceGen3OrNewer", value);
            }
        }

        /// <summary>
        /// Both counters start at 0 and are read and replaced whole, so an increment is a read
        /// followed by a separate write.
        /// </summary>
        public int ConnectedCount
        {
            get { return _handler.GetInt("ConnectedCount", 0); }
            set { _handler.SetInt("ConnectedCount", value); }
        }

        public int RequestCountReviews
        {
            get { return _handler.GetInt("RequestCountReviews", 0); }
            set { _handler.SetInt("RequestCountReviews", value); }
        }
        
        public System.Action RotationPreferenceChanged { get; set; }
        
        /// <summary>
        /// A missing value is written back as ScreenOrientationSensorAware on the first read, so
        /// later reads come from storage. Enum.Parse throws if the stored text does not name a
        /// RotationPreferenceEnum member.
        /// </summary>
        public RotationPreferenceEnum Rotation
        {
            get
            {
                var preferenceString = _handler.GetString("Rotation");
                if (string.IsNullOrEmpty(preferenceString))
                {
                    Rotation = RotationPreferenceEnum.ScreenOrientationSensorAware;
                    return RotationPreferenceEnum.ScreenOrientationSensorAware;
                }

                return (RotationPreferenceEnum)System.Enum.Parse(typeof(RotationPreferenceEnum), preferenceString);
            }
            // Stores the enum member name, which is the form the getter parses back.
            set { _handler.SetString("Rotation", value.ToString()); }
        }
    }
}
