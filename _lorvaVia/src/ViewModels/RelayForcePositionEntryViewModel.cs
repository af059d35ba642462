/*
 * Maps each relay force position to the label shown in a pick list and maps a picked label back to
 * its enum value through one shared dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using _velreRia;
using _velreRia.ViewModels;
using _velreRia.Views;
using _lorvaVia.Model;

namespace _lorvaVia.ViewModels
{
    public class RelayForcePositionEntryViewModel : EnumListOptionEntryViewModel<RelayForcePositionEnum>
    {
        /// <summary>
        /// Labels must stay unique, because the reverse lookup takes the first entry whose label
        /// matches.
        /// </summary>
        Dictionary<RelayForcePositionEnum, string> options = new Dictionary<RelayForcePositionEnum, string>
        {
            { RelayForcePositionEnum.Unknown, "" },
            { RelayForcePositionEnum.Inactive, "Inactive" },
            { RelayForcePositionEnum.KeepOff, "Force relay off" },
            { RelayForcePositionEnum.KeepOn, "Force relay on (manual supervision may be needed!)" },
        };

        public RelayForcePositionEntryViewModel(IBaseAppHandler appHandler) : base(appHandler)
        {
        }

        /// <summary>
        /// Values without an entry are shown by their enum name.
        /// </summary>
        public override string TranslateToOption(RelayForcePositionEnum option)
        {
            if (options.TryGetValue(option, out string result))
            {
                return result;
            }
            return option.ToString();
        }

        /// <summary>
        /// Unmatched text, including a fallback enum name, yields the default value of the enum,
        /// because FirstOrDefault returns an empty pair.
        /// </summary>
        public override RelayForcePositionEnum TranslateFromOption(string option)
        {
            return options.FirstOrDefault(x => x.Value == option).Key;
        }
    }
}
