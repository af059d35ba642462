/*
 * Converts sensor types to display strings for an enum option picker and back again. Four
 * dual-range types have fixed texts, Unknown shows as an empty string, and any other value shows
 * its enum name. Going back, strings starting with "Single" are rewritten into an enum name and
 * parsed, the four dual-range texts match exactly, and anything else falls back to
 * DualRange500A_20A.
 */
using System;
using _velreRia;
using _velreRia.ViewModels;
using _lorvaVia.Model;
using Xamarin.Forms;

namespace _lorvaVia.ViewModels
{
    public class SensorTypeEntryViewModel : EnumListOptionEntryViewModel<SensorTypeEnum>
    {
        public SensorTypeEntryViewModel(IBaseAppHandler appHandler) : base(appHandler)
        {
        }

        public override string TranslateToOption(SensorTypeEnum option)
        {
            switch (option)
            {
                case SensorTypeEnum.Unknown:
                    // No case in TranslateFromOption matches the empty string, so it maps back to
                    // DualRange500A_20A rather than Unknown.
                    return string.Empty;
                case SensorTypeEnum.DualRange125A_5A:
                    return "Dual range 125A - 5A";
                case SensorTypeEnum.DualRange250A_10A:
                    return "Dual range 250A - 10A";
                case SensorTypeEnum.DualRange500A_20A:
                    return "Dual range 500A - 20A";
                case SensorTypeEnum.DualRange1000A_40A:
                    return "Dual range 1000A - 40A";
                default:
                    // Values without a fixed text, such as any single-range type, show their enum
                    // name.
                    return option.ToString();
            }
        }

        public override SensorTypeEnum TranslateFromOption(string option)
        {
            // A string like "Single range X" becomes "SingleRangeX"; Enum.Parse throws
            // ArgumentException when no member has that name, and a null option throws before this
            // point.
            if (option.StartsWith("Single"))
            {
                var enumString = option.Replace("Single range ", "SingleRange");
                return (SensorTypeEnum)Enum.Parse(typeof(SensorTypeEnum), enumString);
            }

            switch (option)
            {
                case "Dual range 125A - 5A":
                    return SensorTypeEnum.DualRange125A_5A;
                case "Dual range 250A - 10A":
                    return SensorTypeEnum.DualRange250A_10A;
                case "Dual range 500A - 20A":
                    return SensorTypeEnum.DualRange500A_20A;
                case "Dual range 1000A - 40A":
                    return SensorTypeEnum.DualRange1000A_40A;
                default:
                    // Every unmatched text, the empty string included, falls back to this type.
                    return SensorTypeEnum.DualRange500A_20A;
            }
        }
    }
}
