/*
 * Translates relay function values to descriptive labels for a selection list and back again, with
 * a single dictionary serving both directions.
 */
using System.Collections.Generic;
using System.Linq;
using _velreRia;
using _velreRia.ViewModels;
using _velreRia.Views;
using _lorvaVia.Model;

namespace _lorvaVia.ViewModels
{
    public class RelayFunctionEntryViewModel : EnumListOptionEntryViewModel<RelayFunctionEnum>
    {
        /// <summary>
        /// Unknown maps to an empty label, and every label must be distinct for the reverse lookup
        /// to find the right key.
        /// </summary>
        Dictionary<RelayFunctionEnum, string> options = new Dictionary<RelayFunctionEnum, string>
        {
            { RelayFunctionEnum.Unknown, "" },
            { RelayFunctionEnum.AllowedToCharge, "Allowed to charge" },
            { RelayFunctionEnum.AllowedToDischarge, "Allowed to discharge" },
            { RelayFunctionEnum.MainRelay, "Main relay (combined charge & discharge)" },
            { RelayFunctionEnum.Prealarm, "Prealarm" },
        };

        public RelayFunctionEntryViewModel(IBaseAppHandler appHandler) : base(appHandler)
        {
        }

        /// <summary>
        /// Falls back to the enum name for any value not listed above.
        /// </summary>
        public override string TranslateToOption(RelayFunctionEnum option)
        {
            if (options.TryGetValue(option, out string result))
            {
                return result;
            }
            return option.ToString();
        }

        /// <summary>
        /// Finds the first entry with an equal label; when none matches, the default pair gives the
        /// enum's default value.
        /// </summary>
        public override RelayFunctionEnum TranslateFromOption(string option)
        {
            return options.FirstOrDefault(x => x.Value == option).Key;
        }
    }
}
