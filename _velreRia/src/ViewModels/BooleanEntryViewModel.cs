/*
 * Toggle row whose subtitle shows ToggledTitle or UnToggledTitle to match its state.
 */
using System;
using Xamarin.Forms;

namespace _velreRia.ViewModels
{
    public class BooleanEntryViewModel : BaseEntryViewModel
    {
        private bool _toggled;

        public Command<bool> ToggledCommand { get; set; }

		public String UnToggledTitle { get; set; }
		public String ToggledTitle { get; set; }

        public bool Toggled
        {
            get { return _toggled; }
            set
            {
                RaiseAndSetIfChanged(() => Toggled, ref _toggled, value);
                // Both titles must be set before Toggled, since the subtitle is only recomputed
                // here.
                SubTitle = _toggled ? ToggledTitle : UnToggledTitle;
            }
        }

        public override void OnTapped()
        {
            base.OnTapped();
            // Sends the opposite state without changing Toggled: false executes with true, so the
            // command must set Toggled itself.
            ToggledCommand?.Execute(!this.Toggled);
        }
    }
}
