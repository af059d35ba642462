/*
 * Supplies display labels for the firmware update channel choices and converts a chosen label back
 * to its enum value, using one dictionary for both directions.
 */
using System.Collections.Generic;
using System.Linq;
using _velreRia;
using _velreRia.ViewModels;
using _velreRia.Views;
using _lorvaVia.Model;

namespace _lorvaVia.ViewModels
{
    public class FirmwareUpdateChannelViewModel : EnumListOptionEntryViewModel<FirmwareUpdateChannelEnum>
    {
        /// <summary>
        /// Unknown maps to an empty label, so an empty selection reads back as Unknown.
        /// </summary>
        Dictionary<FirmwareUpdateChannelEnum, string> options = new Dictionary<FirmwareUpdateChannelEnum, string>
        {
            { FirmwareUpdateChannelEnum.Unknown, "" },
            { FirmwareUpdateChannelEnum.Release, "Latest release" },
            { FirmwareUpdateChannelEnum.ReleaseCandidate, "Latest release candidate" },
        };

        public FirmwareUpdateChannelViewModel(IBaseAppHandler appHandler) : base(appHandler)
        {
        }

        /// <summary>
        /// Values missing from the dictionary fall back to their enum name.
        /// </summary>
        public override string TranslateToOption(FirmwareUpdateChannelEnum option)
        {
            if (options.TryGetValue(option, out string result))
            {
                return result;
            }
            return option.ToString();
        }

        /// <summary>
        /// Reverse lookup by label. Text not in the dictionary yields the default pair, whose Key
        /// is the enum's default value, so a fallback name does not round-trip.
        /// </summary>
        public override FirmwareUpdateChannelEnum TranslateFromOption(string option)
        {
            return options.FirstOrDefault(x => x.Value == option).Key;
        }
    }
}
