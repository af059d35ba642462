/*
 * Identifies a battery chemistry from a BMS's per-cell voltage and temperature settings by
 * comparing them against a fixed table of presets, and hands out the preset values for a chosen
 * chemistry. The table is built on first access to Profiles, which also checks that no two presets
 * match each other. MatchProfile walks the table calling IsMatch on each preset with the device's
 * settings and firmware version, returning the first chemistry that fits, while GetPreset looks a
 * preset up by chemistry in the same cached list.
 */
using _123Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace _lorvaVia.Model
{
    /// <summary>
    /// Implements IBmsPresetProfile itself, so one preset can be passed as the bms argument of
    /// another preset's IsMatch, as the uniqueness guard in InitProfiles does.
    /// </summary>
    public class BatteryParametersPreset : IBmsPresetProfile
    {
        private static readonly SystemLog _log = new SystemLog(typeof(BatteryParametersPreset));

        #region Is Match
        /// <summary>
        /// All eight checks must pass. A flag stays false when this preset's own value fails
        /// IsValid, so a preset with such a threshold can never match. Voltages are compared with
        /// NearlyEquals, while temperatures use exact integer equality.
        /// </summary>
        private bool IsMatch(IBmsPresetProfile bms, Version firmwareVersion)
        {
            bool voltageLowerLimitMatches = false;
            bool voltageUpperLimitMatches = false;
            bool voltageLowMatches = false;
            bool voltageNominalMatches = false;
            bool voltageBalanceMatches = false;
            bool temperatureChargeMatches = false;
            bool temperatureDischargeMatches = false;
            bool temperatureUpperLimitMatches = false;

            #region Voltages

            if (CellVoltageLowerLimit.IsValid())
                if (bms.CellVoltageLowerLimit.NearlyEquals(CellVoltageLowerLimit))
                    voltageLowerLimitMatches = true;
            // Firmware below Firmware3_3_0 gets the low and nominal voltage checks counted as
            // passing without any comparison, so only the other six settings decide the match.
            if (firmwareVersion < BMS.Firmware3_3_0)
                voltageLowMatches = true;
            else if (CellVoltageLow.IsValid())
                if (bms.CellVoltageLow.NearlyEquals(CellVoltageLow))
                    voltageLowMatches = true;

            if (firmwareVersion < BMS.Firmware3_3_0)
                voltageNominalMatches = true;
            else if (CellVoltageNominal.IsValid())
                if (bms.CellVoltageNominal.NearlyEquals(CellVoltageNominal))
                    voltageNominalMatches = true;

            if (CellVoltageUpperLimit.IsValid())
                if (bms.CellVoltageUpperLimit.NearlyEquals(CellVoltageUpperLimit))
                    voltageUpperLimitMatches = true;

            if (BalanceVoltage.IsValid())
                if (bms.BalanceVoltage.NearlyEquals(BalanceVoltage))
                    voltageBalanceMatches = true;

            #endregion

            #region Temperatures

            if (CellTemperatureCharge.IsValid())
                if (bms.CellTemperatureCharge == CellTemperatureCharge)
                    temperatureChargeMatches = true;

            // Firmware below Firmware3_2_0 likewise gets the discharge temperature check counted
            // as passing.
            if (firmwareVersion < BMS.Firmware3_2_0)
                temperatureDischargeMatches = true;
            else if (CellTemperatureDischarge.IsValid())
                if (bms.CellTemperatureDischarge == CellTemperatureDischarge)
                    temperatureDischargeMatches = true;

            if (CellTemperatureUpperLimit.IsValid())
                if (bms.CellTemperatureUpperLimit == CellTemperatureUpperLimit)
                    temperatureUpperLimitMatches = true;

            #endregion

            return voltageLowerLimitMatches && voltageLowMatches && voltageNominalMatches &&
                   voltageUpperLimitMatches && voltageBalanceMatches &&
                   temperatureChargeMatches && temperatureDischargeMatches && temperatureUpperLimitMatches;
        }
        #endregion

        #region Profile Database
        private static List<BatteryParametersPreset> _profiles;
        /// <summary>
        /// Built on first read and cached. If InitProfiles throws, _profiles stays null and the
        /// next read tries again.
        /// </summary>
        private static IEnumerable<BatteryParametersPreset> Profiles => _profiles ?? (_profiles = InitProfiles());

        /// <summary>
        /// Checks every ordered pair of distinct presets with IsMatch at Firmware3_2_0 and throws
        /// if any pair matches. A preset edit that makes two entries match under that firmware
        /// therefore fails on the first use of Profiles.
        /// </summary>
        private static List<BatteryParametersPreset> InitProfiles()
        {
            // NMC and NCA share the upper limit 4.15, the balance voltage 4.00, the nominal
            // voltage 3.7 and all three temperatures. Only the lower limit (3.32 vs 3.28) and the
            // low voltage (3.39 vs 3.35) set them apart.
            var profiles = new List<BatteryParametersPreset>
            {
                new BatteryParametersPreset
                {
                    // Each entry sets all eight thresholds. IsMatch needs this, since any
                    // threshold that fails IsValid makes its preset unmatchable.
                    BatteryChemistry = BatteryChemistryEnum.LFP,
                    CellVoltageLowerLimit = 2.90,
                    CellVoltageUpperLimit = 3.70,
                    CellVoltageLow = 2.97,
                    CellVoltageNominal = 3.30,
                    BalanceVoltage = 3.50,
                    CellTemperatureCharge = 0,
                    CellTemperatureDischarge = -20,
                    CellTemperatureUpperLimit = 55
                },
                new BatteryParametersPreset
                {
                    BatteryChemistry = BatteryChemistryEnum.LTO,
                    CellVoltageLowerLimit = 2.06,
                    CellVoltageUpperLimit = 2.8,
                    CellVoltageLow = 2.12,
                    CellVoltageNominal = 2.3,
                    BalanceVoltage = 2.6,
                    CellTemperatureCharge = -30,
                    CellTemperatureDischarge = -30,
                    CellTemperatureUpperLimit = 55
                },
                new BatteryParametersPreset
                {
                    BatteryChemistry = BatteryChemistryEnum.NMC,
                    CellVoltageLowerLimit = 3.32,
                    CellVoltageUpperLimit = 4.15,
                    CellVoltageLow = 3.39,
                    CellVoltageNominal = 3.7,
                    BalanceVoltage = 4.00,
                    CellTemperatureCharge = 0,
                    CellTemperatureDischarge = -20,
                    CellTemperatureUpperLimit = 55
                },
                new BatteryParametersPreset
                {
                    BatteryChemistry = BatteryChemistryEnum.NCA,
                    CellVoltageLowerLimit = 3.28,
                    CellVoltageUpperLimit = 4.15,
                    CellVoltageLow = 3.35,
                    CellVoltageNominal = 3.7,
                    BalanceVoltage = 4.00,
                    CellTemperatureCharge = 0,
                    CellTemperatureDischarge = -20,
                    CellTemperatureUpperLimit = 55
                }
            };

            // add and test unique guard
            foreach (BatteryParametersPreset p in profiles)
                foreach (BatteryParametersPreset q in profiles)
                    if ((p != q) && (p.IsMatch(q, BMS.Firmware3_2_0)))
                        throw new Exception("Battery Parameters Profiles must be unique");

            return profiles;
        }
        #endregion

        #region Load Battery Presets
        public static BatteryChemistryEnum MatchProfile(IBmsPresetProfile bms, Version firmwareVersion)
        {
            // A device whose balance voltage fails IsValid is reported Unknown without scanning
            // the presets.
            if (!bms.BalanceVoltage.IsValid())
                return BatteryChemistryEnum.Unknown;

            // Presets are tried in list order and the first match wins. For example, take a device
            // on firmware below Firmware3_3_0 with lower limit 2.90, upper 3.70, balance 3.50,
            // charge 0, discharge -20 and upper temperature 55. It matches LFP whatever its low
            // and nominal voltages are.
            foreach (BatteryParametersPreset p in Profiles)
                if (p.IsMatch(bms, firmwareVersion))
                {
                    _log.Trace("MatchProfile: " + p.BatteryChemistry);
                    return p.BatteryChemistry;
                }

            return BatteryChemistryEnum.Unknown;
        }

        /// <summary>
        /// Returns the shared preset instance, not a copy. It returns null for Unknown, for
        /// Other, or for a chemistry with no preset. SingleOrDefault would throw if two
        /// presets had the same chemistry.
        /// </summary>
        public static BatteryParametersPreset GetPreset(BatteryChemistryEnum chemistry)
        {
            // Unknown and Other return null before any search, so Profiles is not built for them.
            if (chemistry == BatteryChemistryEnum.Unknown || chemistry == BatteryChemistryEnum.Other)
                return null;

            return Profiles.SingleOrDefault((x) =>
            {
                return x.BatteryChemistry == chemistry;
            });
        }
        #endregion

        #region Lipo Chemistry and Thresholds
        /// <summary>
        /// Each threshold defaults to the minimum value of its type until a preset sets it. The
        /// chemistry defaults to Unknown, which MatchProfile also returns when nothing fits.
        /// </summary>
        public BatteryChemistryEnum BatteryChemistry { get; set; } = BatteryChemistryEnum.Unknown;
        // Per cell values
        public double CellVoltageLowerLimit { get; set; } = Double.MinValue;
        public double CellVoltageLow { get; set; } = Double.MinValue;
        public double CellVoltageNominal { get; set; } = Double.MinValue;
        public double CellVoltageUpperLimit { get; set; } = Double.MinValue;
        public double BalanceVoltage { get; set; } = Double.MinValue;
        // Temperature limits
        public int CellTemperatureCharge { get; set; } = Int32.MinValue;
        public int CellTemperatureDischarge { get; set; } = Int32.MinValue;
        public int CellTemperatureUpperLimit { get; set; } = Int32.MinValue;
        #endregion
    }
}
