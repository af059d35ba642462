/*
 * Converts BatteryChemistryEnum members to display text and back for an enum option list, and
 * falls back to Unknown when the text does not parse.
 */
using System;
using _velreRia;
using _velreRia.ViewModels;
using _lorvaVia.Model;

namespace _lorvaVia.ViewModels
{
	public class BatteryChemistryEntryViewModel : EnumListOptionEntryViewModel<BatteryChemistryEnum>
	{
		public BatteryChemistryEntryViewModel(IBaseAppHandler appHandler) : base(appHandler)
		{
		}

		public override string TranslateToOption(BatteryChemistryEnum option)
		{
			// "_or_" is replaced before the other underscores, so a member named A_or_B_C becomes
			// "A/B-C" and not "A-or-B-C".
			return option.ToString().Replace("_or_", "/").Replace("_", "-");
		}

		public override BatteryChemistryEnum TranslateFromOption(string option)
		{
			// Reverses the display mapping, so "A/B-C" becomes "A_or_B_C", and parses it ignoring
			// case.
			if (Enum.TryParse<BatteryChemistryEnum>(option.Replace("-", "_").Replace("/", "_or_"), true, out BatteryChemistryEnum bcEnum))
				return bcEnum;
			else
				return BatteryChemistryEnum.Unknown;
		}
	}
}
