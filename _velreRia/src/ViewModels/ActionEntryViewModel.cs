/*
 * Row view model whose tap raises the base TappedEvent and then runs its Command with a null
 * parameter.
 */
using Xamarin.Forms;

namespace _velreRia.ViewModels
{
    public class ActionEntryViewModel : BaseEntryViewModel
    {
        public Command Command { get; set; }

        public override void OnTapped()
        {
            base.OnTapped();
            Command?.Execute(null);
        }
    }
}
