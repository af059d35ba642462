/*
 * Row view model that adds only an IsBusy flag, which reaches bindings through
 * RaiseAndSetIfChanged when it changes.
 */
namespace _velreRia.ViewModels
{
    public class ActivityEntryViewModel : BaseEntryViewModel
    {
        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set { RaiseAndSetIfChanged(() => IsBusy, ref _isBusy, value); }
        }
    }
}
