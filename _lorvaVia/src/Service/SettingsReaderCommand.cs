/*
 * Reads the device configuration one step at a time. OnStart sends the version request.
 * OnCurrentDataChanged then parses each complete reply with the parser for the current _step,
 * advances _step and sends the next request. The version reply sets FirmwareVersion, sets
 * Generation on older devices and creates fresh charge and load relays, and every later parser
 * uses these to choose its field counts and fields. Older generations stop after the second block,
 * firmware below 3.3.0 stops after the third, and newer firmware goes on to read both relay
 * blocks, while a parse failure logs the raw reply and ends the command through OnFailure.
 */
using System;
using System.Linq;
using _123Connection;
using _123Helpers;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    /// <summary>
    /// Reads the configuration as a chain of requests, each sent only after the previous reply
    /// parsed. Versions are read first because every later parser checks the firmware version to
    /// know how many fields to expect.
    /// </summary>
    public class SettingsReaderCommand : BMSServiceCommand
    {
        /// <summary>
        /// Request strings sent through WriteCommand, one per step; each parser expects the reply
        /// to the request sent just before it.
        /// </summary>
        private const string VersionAddress = "V@";
        private const string Settings1Address = "S1@";
        private const string Settings2Address = "S2@";
        private const string Settings3Address = "S3@";
        /// <summary>
        /// Format template filled with 0 for the charge relay at step 4 and with 1 for the
        /// discharge relay at step 5.
        /// </summary>
        private const string SettingsRelayAddress = "SRY{0}@";
        private readonly SystemLog _log = new SystemLog(typeof(SettingsReaderCommand));

        /// <summary>
        /// Index of the reply being waited for: 0 version, 1 to 3 settings blocks, 4 charge relay,
        /// 5 discharge relay.
        /// </summary>
        private int _step;
        
        public SettingsReaderCommand(BMS bms, DeviceConnection connection, int timeOut)
            : base(bms, connection, BMSCommandEnum.ReadConfiguration, timeOut)
        {
            Retry = true;
        }

        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);

            WriteCommand(VersionAddress);
        }

        public override void OnCurrentDataChanged(string data)
        {
            // Empty updates are skipped before the carriage-return check runs.
            if (string.IsNullOrEmpty(data))
                return;
            
            // Partial data without a carriage return is ignored, so a reply is parsed only once it
            // is complete.
            if(data.Any(c => c == '\r'))
            {
                // Each case handles the reply to the request the previous case sent. A failed
                // parse leaves _step unchanged and calls OnFailure. On success _step is
                // incremented before the next request is written, so the following reply lands in
                // the next case.
                switch (_step)
                {
                    case 0:
                        // Trim removes the carriage return and surrounding whitespace before the
                        // parser splits on underscores, so the last field carries no line ending.
                        if (!ParseVersion(data.Trim()))
                        {
                            _log.Trace("Version could not be parsed: " + data);
                            OnFailure("Failure executing command");
                        }
                        else
                        {
                            _step++;
                            WriteCommand(Settings1Address);
                        }
                        break;
                    case 1:
                        if (!ParseSettings1(data.Trim()))
                        {
                            _log.Trace("_settings 1 could not be parsed: " + data);
                            OnFailure("Failure executing command");
                        }
                        else
                        {
                            _step++;
                            WriteCommand(Settings2Address);
                        }
                        break;
                    case 2:
                        if (!ParseSettings2(data.Trim()))
                        {
                            _log.Trace("_settings 2 could not be parsed: " + data);
                            OnFailure("Failure executing command");
                        }
                        else
                        {
                            // Older generations have no third settings block, so reading ends here
                            // for them.
                            if (!BMS.IsGen3OrNewer)
                            {
                                _log.Trace("Finished reading configuration");
                                OnSuccess();
                            }
                            else
                            {
                                _step++;
                                // Only Gen3 or newer devices reach the third block.
                                WriteCommand(Settings3Address);
                            }
                        }
                        break;
                    case 3:
                        if (!ParseSettings3(data.Trim()))
                        {
                            _log.Trace("_settings 3 could not be parsed: " + data);
                            OnFailure("Failure executing command");
                        }
                        else
                        {
                            // Relay settings blocks exist only from firmware 3.3.0, so older
                            // firmware stops after the third block.
                            if (BMS.FirmwareVersion < BMS.Firmware3_3_0)
                            {
                                _log.Trace("Finished reading configuration");
                                OnSuccess();
                            }
                            else
                            {
                                _step++;
                                WriteCommand(string.Format(SettingsRelayAddress, 0));
                            }
                        }
                        break;
                    case 4:
                        // ChargeRelay and DischargeRelay are the relay objects created in
                        // ParseVersion earlier in this same read, so this step fills the freshly
                        // rebuilt relay list.
                        if (!ParseSettingsRelay(BMS.ChargeRelay, data.Trim()))
                        {
                            _log.Trace("_relay could not be parsed: " + data);
                            OnFailure("Failure executing command");
                        }
                        else
                        {
                            _step++;
                            WriteCommand(string.Format(SettingsRelayAddress, 1));
                        }
                        break;
                    case 5:
                        if (!ParseSettingsRelay(BMS.DischargeRelay, data.Trim()))
                        {
                            _log.Trace("_relay could not be parsed: " + data);
                            OnFailure("Failure executing command");
                        }
                        else
                        {
                            // Reaching this point means all six steps parsed in order.
                            _log.Trace("Finished reading configuration");
                            OnSuccess();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Expects exactly six underscore-separated fields. Field 0 holds the version, field 3 the
        /// first status byte and field 4 the balance voltage.
        /// </summary>
        private bool ParseVersion(string data)
        {
            // The field count is checked before ValidateData, so a reply of the wrong shape is
            // rejected before it is validated.
            string[] parts = data.Split('_');
            if(parts.Length != 6)
                return false;
            
            if (!BMS.Service.ValidateData(data))
                return false;

            try
            {
                // On newer generations, field 0 splits into major, minor and build digits, for
                // example "32A" gives 3.2.10. On older ones it is a single number, for example
                // 0x1F = 31 gives 3.1.0, and the major part also sets the generation.
                if (BMS.IsGen3OrNewer)
                {
                    // This branch relies on the generation already stored on BMS, because on this
                    // path the version reply does not update Generation.
                    int major = Hex.ParseInt(parts[0].Substring(0, 1));
                    int minor = Hex.ParseInt(parts[0].Substring(1, 1));
                    // Substring(2) takes everything after the second character, so the build part
                    // may have more than one hex digit.
                    int build = Hex.ParseInt(parts[0].Substring(2));
                    BMS.FirmwareVersion = new Version(major, minor, build);
                }
                else
                {
                    // For example, 0x16 = 22 gives major 2, minor 2, so version 2.2.0 and
                    // generation 2.
                    int version = Hex.ParseInt(parts[0]);
                    int major = version / 10;
                    int minor = version % 10;
                    BMS.FirmwareVersion = new Version(major, minor, 0);
                    BMS.Generation = BMS.FirmwareVersion.Major;
                }

                // Device may be null; the version and its length are copied onto it only when a
                // device is present.
                if (BMS.Device != null)
                {
                    BMS.Device.FirmwareVersion = BMS.FirmwareVersion;
                    BMS.Device.FirmwareVersionLength = BMS.FirmwareVersionLength;
                }

                // Field 3 goes to ParseStatusByte1 as an integer, and field 4 is parsed within the
                // BMS voltage limits; fields 1, 2 and 5 are not read here.
                BMS.ParseStatusByte1(BMS, Hex.ParseInt(parts[3]));
                BMS.BalanceVoltage = Hex.ParseCellVoltage(parts[4], BMS.MinVoltageLimit, BMS.MaxVoltageLimit);

                // Force-off applies only to the 3.2.x range: for example 3.2.10 gives true, while
                // 3.1.0 and 3.3.0 give false.
                bool hasForceOff = BMS.FirmwareVersion >= BMS.Firmware3_2_0 && BMS.FirmwareVersion < BMS.Firmware3_3_0;

                // Relays are rebuilt on every read, because which relay features exist depends on
                // the firmware version just parsed. Later steps write into these objects through
                // ChargeRelay and DischargeRelay.
                BMS.ClearRelays();
                // Settings exist from 3.2.0 onward, so firmware 3.1.0 gets relays without
                // settings.
                bool hasSettings = BMS.FirmwareVersion >= BMS.Firmware3_2_0;
                BMS.AddRelay(new Relay{Nr = 1, Name = "Charge", HasSettings = hasSettings, HasForceOff = hasForceOff, ForceOff = false});
                BMS.AddRelay(new Relay{Nr = 2, Name = "Load", HasSettings = hasSettings, HasForceOff = hasForceOff, ForceOff = false});

                _log.Trace("Firmware: " + BMS.FirmwareVersion);
            }
            catch (Exception ex)
            {
                // Any exception from hex parsing or from the BMS updates is logged and reported as
                // a failed parse, so the step does not advance.
                _log.Error("Error parsing version: " + data, ex);
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Field 3 holds the PIN as four two-digit hex character codes. With fewer than eight
        /// characters, Substring throws, and no catch is present here.
        /// </summary>
        private bool ParseSettings1(string data)
        {
            // Exactly five fields are required; fields 0 to 3 are read and field 4 is not.
            string[] parts = data.Split('_');
            if(parts.Length != 5)
                return false;
            
            if (!BMS.Service.ValidateData(data))
                return false;

            // Each value is parsed within the BMS minimum and maximum for that setting.
            BMS.SolarPeakPower = Hex.ParseWatt(parts[0], BMS.MinSolarPeakPower, BMS.MaxSolarPeakPower);
            BMS.InverterPeakPower = Hex.ParseWatt(parts[1], BMS.MinInverterPeakPower, BMS.MaxInverterPeakPower);
            BMS.BatteryFactoryCapacity = Hex.ParseCapacity(parts[2], BMS.MinBatteryFactoryCapacityLimit, BMS.MaxBatteryFactoryCapacityLimit);
            // Each pair of hex digits is a character code, for example "31" is 49, which is the
            // character '1'.
            char char1 = (char)int.Parse(parts[3].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            char char2 = (char)int.Parse(parts[3].Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            char char3 = (char)int.Parse(parts[3].Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            char char4 = (char)int.Parse(parts[3].Substring(6, 2), System.Globalization.NumberStyles.HexNumber);

            BMS.PIN = $"{char1}{char2}{char3}{char4}";

            _log.Trace("SolarPeakPower: " + BMS.SolarPeakPower + " InverterPeakPower: " + BMS.InverterPeakPower +
                       " BatteryCapacity:" + BMS.BatteryFactoryCapacity);

            return true;
        }
        
        /// <summary>
        /// The required field count grows with firmware: at least 11 from 3.3.0, 7 from 3.2.0, and
        /// 6 before that. Optional fields are read only when present.
        /// </summary>
        private bool ParseSettings2(string data)
        {
            string[] parts = data.Split('_');
            // The last field is not counted as a setting. For example, a reply with 12 parts has
            // 11 settings, enough for 3.3.0 firmware, and fields 0 to 10 are read.
            int numberOfSettings = parts.Length - 1;
            if (BMS.FirmwareVersion >= BMS.Firmware3_3_0)
            {
                if (numberOfSettings < 11)
                    return false;
            }
            else if (BMS.FirmwareVersion >= BMS.Firmware3_2_0)
            {
                if (numberOfSettings < 7)
                    return false;
            }
            else
            {
                if (numberOfSettings < 6)
                    return false;
            }

            // Validation runs only after the count check has passed.
            if (!BMS.Service.ValidateData(data))
                return false;

            BMS.CellVoltageLowerLimit = Hex.ParseCellVoltage(parts[0], BMS.MinVoltageLimit, BMS.MaxVoltageLimit);
            BMS.CellVoltageUpperLimit = Hex.ParseCellVoltage(parts[1], BMS.MinVoltageLimit, BMS.MaxVoltageLimit);
            BMS.CellTemperatureCharge = Hex.ParseTemperature(parts[2], BMS.MinTemperatureLimit, BMS.MaxTemperatureLimit);
            BMS.CellTemperatureUpperLimit = Hex.ParseTemperature(parts[3], BMS.MinTemperatureLimit, BMS.MaxTemperatureLimit);
            BMS.ChargeRestartPercentage = Hex.ParsePercentage(parts[4]);
            BMS.DischargeRestartPercentage = Hex.ParsePercentage(parts[5]);

            // An out-of-range discharge temperature falls back to the charge temperature.
            if (numberOfSettings > 6)
            {
                // Read without limits so that the range can be tested here, rather than inside the
                // parser.
                int temperature = Hex.ParseTemperature(parts[6]);
                if (temperature < BMS.MinTemperatureLimit || temperature > BMS.MaxTemperatureLimit)
                {
                    BMS.CellTemperatureDischarge = BMS.CellTemperatureCharge;       // migration from firmware <= 3.1.X
                }
                else
                {
                    BMS.CellTemperatureDischarge = temperature;
                }
            }

            // Fields 7 to 10 are read only when present, so a 3.2.x reply with exactly 7 settings
            // leaves CellVoltageLow, CellVoltageNominal and both hysteresis values as they were.
            if (numberOfSettings > 7)
            {
                BMS.CellVoltageLow = Hex.ParseCellVoltage(parts[7], BMS.MinVoltageLimit, BMS.MaxVoltageLimit);
            }
            
            if (numberOfSettings > 8)
            {
                BMS.CellVoltageNominal = Hex.ParseCellVoltage(parts[8], BMS.MinVoltageLimit, BMS.MaxVoltageLimit);
            }
            
            if (numberOfSettings > 9)
            {
                BMS.CellVoltageLowerLimitHysteresis = Hex.ParseCellVoltageHysteresis(parts[9], BMS.MinVoltageHysteresisLimit, BMS.MaxVoltageHysteresisLimit);
            }
            
            if (numberOfSettings > 10)
            {
                BMS.CellVoltageUpperLimitHysteresis = Hex.ParseCellVoltageHysteresis(parts[10], BMS.MinVoltageHysteresisLimit, BMS.MaxVoltageHysteresisLimit);
            }

            _log.Trace("CellVoltageLowerLimit: " + BMS.CellVoltageLowerLimit +
                       " CellVoltageUpperLimit: " + BMS.CellVoltageUpperLimit +
                       " CellTemperatureCharge: " + BMS.CellTemperatureCharge +
                       " CellTemperatureDischarge: " + BMS.CellTemperatureDischarge +
                       " CellTemperatureUpperLimit:" + BMS.CellTemperatureUpperLimit +
                       " ChargeRestartPercentage:" + BMS.ChargeRestartPercentage +
                       " DischargeRestartPercentage:" + BMS.DischargeRestartPercentage +
                       " CellVoltageLow:" + BMS.CellVoltageLow +
                       " CellVoltageNominal:" + BMS.CellVoltageNominal +
                       " CellVoltageLowerLimitHysteresis:" + BMS.CellVoltageLowerLimitHysteresis +
                       " CellVoltageUpperLimitHysteresis:" + BMS.CellVoltageUpperLimitHysteresis);

            return true;
        }

        /// <summary>
        /// The minimum field count depends on firmware: 12 from 3.3.3, 11 from 3.3.0, 4 from 3.2.0,
        /// and 2 before that. Every field is guarded, so shorter replies on older firmware still
        /// parse.
        /// </summary>
        private bool ParseSettings3(string data)
        {
            string[] parts = data.Split('_');
            // As in ParseSettings2, the last field is not counted, so a 5-part reply gives 4
            // settings, the minimum for 3.2.x.
            int numberOfSettings = parts.Length - 1;
            // The checks run from the newest firmware down, so 3.3.5 must meet the 12-setting rule
            // and is never tested against the 11-setting one.
            if (BMS.FirmwareVersion >= BMS.Firmware3_3_3)
            {
                if (numberOfSettings < 12)
                    return false;
            }
            else if (BMS.FirmwareVersion >= BMS.Firmware3_3_0)
            {
                if (numberOfSettings < 11)
                    return false;
            }
            else
            {
                if (BMS.FirmwareVersion >= BMS.Firmware3_2_0)
                {
                    if (numberOfSettings < 4)
                        return false;
                }
                else
                {
                    if (numberOfSettings < 2)
                        return false;
                }
            }

            if (!BMS.Service.ValidateData(data))
                return false;

            if (numberOfSettings > 0)
            {
                BMS.SensorType = (SensorTypeEnum)Hex.ParseInt(parts[0]);
            }

            if (numberOfSettings > 1)
            {
                // The flags in this block are true only for the value 1; any other number reads as
                // false.
                BMS.CriticalMode = Hex.ParseInt(parts[1]) == 1;
            }

            if (numberOfSettings > 2)
            {
                // ForceOff is written into the relay objects ParseVersion created. A 3.2.x reply
                // with exactly 4 settings reads both flags, and a pre-3.2.0 reply with exactly 2
                // settings reads neither.
                BMS.ChargeRelay.ForceOff = Hex.ParseInt(parts[2]) == 1;
            }

            if (numberOfSettings > 3)
            {
                BMS.DischargeRelay.ForceOff = Hex.ParseInt(parts[3]) == 1;
            }

            if (numberOfSettings > 4)
            {
                BMS.UseMeasuredCapacity = Hex.ParseInt(parts[4]) == 1;
            }

            if (numberOfSettings > 5)
            {
                // Delays are parsed within the BMS minimum and maximum for that delay.
                BMS.ChargeRestartDelay = Hex.ParseRestartDelay(parts[5], BMS.MinRestartDelayLimit, BMS.MaxRestartDelayLimit);
            }

            if (numberOfSettings > 6)
            {
                BMS.DischargeRestartDelay = Hex.ParseRestartDelay(parts[6], BMS.MinRestartDelayLimit, BMS.MaxRestartDelayLimit);
            }

            if (numberOfSettings > 7)
            {
                BMS.ChargePauseDelay = Hex.ParsePauseDelay(parts[7], BMS.MinPauseDelayLimit, BMS.MaxPauseDelayLimit);
            }

            if (numberOfSettings > 8)
            {
                BMS.DischargePauseDelay = Hex.ParsePauseDelay(parts[8], BMS.MinPauseDelayLimit, BMS.MaxPauseDelayLimit);
            }

            if (numberOfSettings > 9)
            {
                BMS.SocVoltageCorrection = Hex.ParseInt(parts[9]) == 1;
            }

            if (numberOfSettings > 10)
            {
                BMS.BatteryChemistry = (BatteryChemistryEnum)Hex.ParseInt(parts[10]);
            }

            if (numberOfSettings > 11)
            {
                // Read only with 12 or more settings, which is the count required from 3.3.3.
                BMS.SyncFullTailCurrent = Hex.ParseFullSyncTailCurrent(parts[11], BMS.MinSyncFullTailCurrentLimit, BMS.MaxSyncFullTailCurrentLimit);
            }

            _log.Trace("SensorType: " + BMS.SensorType + " CriticalMode: " + BMS.CriticalMode + 
                       " Charge relay force off: " + BMS.ChargeRelay.ForceOff +
                       " Discharge relay force off: " + BMS.DischargeRelay.ForceOff + 
                       " Use measured capacity: " + BMS.UseMeasuredCapacity + 
                       " Charge restart delay: " + BMS.ChargeRestartDelay + 
                       " Charge pause delay: " + BMS.ChargePauseDelay +
                       " Discharge restart delay: " + BMS.DischargeRestartDelay +
                       " Discharge pause delay: "  + BMS.DischargePauseDelay + 
                       " SoC voltage correction: "  + BMS.SocVoltageCorrection + 
                       " Battery chemistry: " + BMS.BatteryChemistry);

            return true;
        }
        
        /// <summary>
        /// Only firmware from 3.3.0 gets a field-count check. Earlier firmware never reaches this
        /// step, because reading stops after the third block.
        /// </summary>
        private bool ParseSettingsRelay(Relay relay, string data)
        {
            string[] parts = data.Split('_');
            // Counted as in the other blocks, a 5-part reply gives 4 settings. Only parts 0 to 2
            // are read, while ValidateData receives the whole reply.
            int numberOfSettings = parts.Length - 1;
            if (BMS.FirmwareVersion >= BMS.Firmware3_3_0)
            {
                if (numberOfSettings < 4)
                    return false;
            }

            if (!BMS.Service.ValidateData(data))
                return false;

            // The relay is passed in by the caller, so this one parser fills ChargeRelay at step 4
            // and DischargeRelay at step 5.
            relay.ForcePosition = (RelayForcePositionEnum)Hex.ParseInt(parts[0]);
            relay.Function = (RelayFunctionEnum)Hex.ParseInt(parts[1]);
            relay.Invert = Hex.ParseInt(parts[2]) == 1;
            
            _log.Trace("Relay nr: " + relay.Nr + " ForcePosition: " + relay.ForcePosition + " Function: " + relay.Function + " Invert: " + relay.Invert);

            return true;
        }
    }
}
