/*
 * Base for the view models: keeps a started flag that Start sets and Stop clears, so overrides
 * should call the base to keep it true, and offers a keyboard-hiding helper that resolves
 * IKeyboardService through DependencyService on each call.
 */
using _velreRia.Services;
using _123Helpers;
using Xamarin.Forms;

namespace _velreRia.ViewModels
{
    public class BaseViewModel : BaseObject
    {

        private bool _isStarted;
        public bool IsStarted
        {
            get { return _isStarted; }
            set { SetProperty(ref _isStarted, value); }
        }

        public virtual void Start()
        {
            IsStarted = true;
        }

        public virtual void Stop()
        {
            IsStarted = false;
        }

        protected static void HideKeyboard()
        {
            DependencyService.Get<IKeyboardService>().HideKeyboard();
        }

    }
}
