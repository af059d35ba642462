/*
 * Holds the icon font's glyphs as one-character strings in the Unicode Private Use Area, so they
 * render as icons only in a font that maps them, such as the one App sets as BaseApp.IconFont. The
 * constants name each glyph by its picture. The properties below give app-level names to a subset
 * of them; for example, HighBattery returns the charged-battery glyph.
 */
namespace _lorvaVia {
    public static class AppIcons {
        /// <summary>
        /// \x takes up to four hex digits, so "\xf100" is the single character U+F100.
        /// </summary>
        public const string IPhoneGlyph = "\xf100";
        public const string CarBatteryGlyph = "\xf101";
        public const string WarningShieldGlyph = "\xf102";
        public const string SolarPanelGlyph = "\xf103";
        public const string SearchGlyph = "\xf104";
        public const string BroomGlyph = "\xf105";
        public const string CheckmarkGlyph = "\xf106";
        public const string ElectricalGlyph = "\xf107";
        public const string ElectricityGlyph = "\xf108";
        public const string MailEnvelopeGlyph = "\xf109";
        public const string FeedbackGlyph = "\xf10A";
        public const string LightbulbGlyph = "\xf10B";
        public const string LightbulbIdeaGlyph = "\xf10C";
        public const string TemperatureGlyph = "\xf10D";
        public const string TemperatureSensitiveGlyph = "\xf10E";
        public const string VirtualSupportGlyph = "\xf10F";
        public const string PasswordGlyph = "\xf110";
        public const string MobilePhoneGlyph = "\xf111";
        public const string NextButtonGlyph = "\xf112";
        public const string HighTemperatureGlyph = "\xf113";
        public const string ChargingBatteryGlyph = "\xf114";
        public const string ChargingBattery2Glyph = "\xf115";
        public const string ChargedBatteryGlyph = "\xf116";
        public const string ChargedBattery2Glyph = "\xf117";
        public const string EmptyBatteryGlyph = "\xf118";
        public const string EmptyBattery2Glyph = "\xf119";
        /// <summary>
        /// Codes jump from U+F119 to U+F11B, and later from U+F125 to U+F127, so each constant must
        /// keep its exact code and not be renumbered.
        /// </summary>
        public const string RelayHomeAutomationGlyph = "\xF11B";
        public const string SettingsGlyph = "\xF11C";
        public const string Settings2Glyph = "\xF11D";
        public const string MonitorGlyph = "\xF11E";
        public const string ManometerSensorGlyph = "\xF11F";
        public const string BarrierGlyph = "\xF120";
        public const string SynchronizeFilledGlyph = "\xF121";
        public const string BluetoothConnectedGlyph = "\xF122";
        public const string BluetoothGlyph = "\xF123";
        public const string DownloadingUpdatesGlyph = "\xF124";
        public const string InstallingUpdatesGlyph = "\xF125";
        public const string InstallingUpdates2Glyph = "\xF127";
        public const string DownArrowGlyph = "\xF128";

        public const string BelowGlyph = "\xF129";

        public const string TouchscreenSmartphoneGlyph = "\xF12A";
        public const string Bluetooth2Glyph = "\xF12B";
        public const string Bluetooth22Glyph = "\xF12C";
        public const string RelayGlyph = "\xF12D";
        public const string AdjustGlyph = "\xF12E";

        /// <summary>
        /// Properties are read at run time, while const values are copied into calling code when it
        /// is compiled, so changing a mapping here reaches callers in other assemblies without
        /// rebuilding them.
        /// </summary>
        public static string Broom => BroomGlyph;

        public static string SolarPanel => SolarPanelGlyph;

        public static string Electrical => ElectricalGlyph;

        public static string CarBattery => CarBatteryGlyph;

        public static string WarningShield => WarningShieldGlyph;

        public static string Electricity => ElectricityGlyph;

        public static string TemperatureSensitive => TemperatureSensitiveGlyph;

        public static string HighBattery => ChargedBatteryGlyph;

        public static string LowBattery => EmptyBatteryGlyph;

        public static string Relay => RelayGlyph;

        public static string TouchscreenSmartphone => TouchscreenSmartphoneGlyph;

        /// <summary>
        /// The name describes the use, not the picture: VirtualMachine shows the monitor glyph.
        /// </summary>
        public static string VirtualMachine => MonitorGlyph;

        public static string Feedback => FeedbackGlyph;

        public static string Search => SearchGlyph;

        public static string Checkmark => CheckmarkGlyph;

        public static string ManometerSensor => ManometerSensorGlyph;

        /// <summary>
        /// BatteryParameters uses the adjust glyph, and Refresh uses the synchronize glyph.
        /// </summary>
        public static string BatteryParameters => AdjustGlyph;

        public static string Barrier => BarrierGlyph;

        public static string Refresh => SynchronizeFilledGlyph;

        /// <summary>
        /// The background-disconnect setting is shown with the plain Bluetooth glyph.
        /// </summary>
        public static string DisconnectInBackground => BluetoothGlyph;

    }
}
