/*
 * Picker row whose options are the names of an enum's members. The options are built once in the
 * constructor. A picked string is mapped back to its enum member and sent through
 * SelectedOptionCommand.
 */
using System;
using System.Collections.Generic;
using _123Helpers;
using _velreRia.Helpers;
using Xamarin.Forms;

namespace _velreRia.ViewModels
{
	public class EnumListOptionEntryViewModel<T> : SingleListOptionEntryViewModel where T : struct
	{
		public EnumListOptionEntryViewModel(IBaseAppHandler appHandler) : base(appHandler)
		{
			// Runs during construction, so an override of TranslateToOption executes before a
			// derived class's constructor body.
			UpdateOptions();
		}
		
		public Command<T> SelectedOptionCommand { get; set; }
		
		void UpdateOptions()
		{
			Options = new List<string>();
			foreach (T item in Enum.GetValues(typeof(T)))
			{
				// Members with negative underlying values are left out of the list, but
				// TranslateFromOption can still match them.
				if (Convert.ToInt32(item) >= 0)
					Options.Add(TranslateToOption(item));
			}
		}

		public virtual string TranslateToOption(T option)
		{
			return option.ToString();
		}

		public virtual T TranslateFromOption(string option)
		{
			foreach (T item in Enum.GetValues(typeof(T)))
			{
				if (TranslateToOption(item) == option)
					return item;
			}

			// Text that matches no member yields the enum's default value, with underlying 0.
			return default;
		}
		
		public override void InvokeSelectedEvent(string newValue)
		{
			T value = TranslateFromOption(newValue);

			// SelectedOptionCommand must be set before any selection arrives.
			SelectedOptionCommand.Execute(value);
		}
	}
}
