/*
 * Entry row type that adds nothing to BaseEntryViewModel.
 */
using _velreRia.ViewModels;

namespace _velreRia.ViewModels
{
    public class SingleOptionViewModel : BaseEntryViewModel
    {
    }
}
