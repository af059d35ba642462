/*
 * Row carrying a button caption and a command-visibility flag; a tap raises TappedEvent and then
 * runs Command with a null parameter.
 */
using Xamarin.Forms;

namespace _velreRia.ViewModels
{
    public class ButtonEntryViewModel : BaseEntryViewModel
    {
		private string _buttonTitle = null;
		public string ButtonTitle
		{
			get { return _buttonTitle; }
			set { SetProperty(ref _buttonTitle, value); }
		}

		/// <summary>
		/// Hidden by default; ButtonTitle starts null.
		/// </summary>
		private bool _isVisibleCommand = false;
		public bool IsVisibleCommand
		{
			get { return _isVisibleCommand; }
			set { SetProperty(ref _isVisibleCommand, value); }
		}
        public Command Command { get; set; }


		public override void OnTapped()
		{
            base.OnTapped();
            this.Command?.Execute(null);
		}
	}
}
