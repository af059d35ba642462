/*
 * List of settings rows that recycles cells and forwards each tap to the row's view model.
 */
using _velreRia.ViewModels;
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class SettingListView : ListView
    {
        public SettingListView() : base(ListViewCachingStrategy.RecycleElement)
        {
            ItemTapped += OnItemTapped;
            Style = SharedStyles.GetStyle(SharedStylesEnum.SettingList);
            Effects.Add(Effect.Resolve("torvolio.ListDisableScrollEffect"));
        }


        private void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            var viewModel = e.Item as BaseEntryViewModel;
            if (viewModel == null)
                return;

			viewModel.OnTapped();
            // Clears the selection after each handled tap, so no row stays selected; other item
            // types return before this and stay selected.
            this.SelectedItem = null;
        }
    }
}
