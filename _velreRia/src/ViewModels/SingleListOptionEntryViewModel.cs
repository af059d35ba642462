/*
 * Row that lets the user pick one string from Options. On iOS, tapping pushes a picker page. On
 * Android, it shows the app handler's list dialog and passes a confirmed pick to
 * InvokeSelectedEvent, which subclasses override.
 */
using System;
using System.Collections.Generic;
using _velreRia.Helpers;
using _velreRia.ViewModels;
using Xamarin.Forms;

namespace _velreRia.ViewModels
{
	public class SingleListOptionEntryViewModel : BaseEntryViewModel
	{
		protected readonly IBaseAppHandler _appHandler;
		private string _selectedOption;


		public SingleListOptionEntryViewModel(IBaseAppHandler appHandler)
		{
			_appHandler = appHandler;
		}
		
		/// <summary>
		/// Setting the selection also shows it as the row subtitle, and the change is raised even
		/// when the value is unchanged.
		/// </summary>
		public string SelectedOption
		{
			get { return _selectedOption; }
			set
			{
				_selectedOption = value;
				SubTitle = value;
				RaisePropertyChanged(nameof(SelectedOption));
			}
		}
		
		public string DialogTitle { get; set; }
		public List<string> Options { get; set; }

		public virtual void InvokeSelectedEvent(string newValue)
		{
		}
		
		public override async void OnTapped()
		{
			base.OnTapped();

			// Other platforms do nothing on tap.
			if (Device.RuntimePlatform == Device.iOS)
			{
				await Application.Current.MainPage.Navigation.PushAsync(new PickerContentPage(this));
			}
			else if (Device.RuntimePlatform == Device.Android)
			{
				// The dialog title falls back to the row title. A dialog closed without Ok changes
				// nothing.
				var result = await _appHandler.DisplaySingleListOptions(DialogTitle ?? Title, Options, SelectedOption);
				if (result.Ok)
					InvokeSelectedEvent(result.Input1);
			}
		}
	}
}
