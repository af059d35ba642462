using Xamarin.Forms;

namespace _lorvaVia
{
    /// <summary>
    /// Keys of the styles only this app registers.
    /// </summary>
    public enum StylesEnum
    {
        PointsList,
        SystemConfigEntry,
        SystemConfigUnit,
        BatteryParamEntry,
        BatteryParamUnit
    }

    public static partial class AppStyles
    {
        public static Color GraphAxisColor { get; private set; }
        public static Color GraphLineColor { get; private set; }
        public static Color GraphTickMarkColor { get; private set; }
    }
}
