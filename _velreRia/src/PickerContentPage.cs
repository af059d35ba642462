/*
 * Shows one row per string in vm.Options and marks the row whose text equals vm.SelectedOption. A
 * tap removes this page from the main page's navigation stack and then passes the tapped title to
 * vm.InvokeSelectedEvent. The caller pushes this page and gets the choice back through that event,
 * not through a return value.
 */
using _velreRia.ViewModels;
using _123Helpers;
using System.Collections.Generic;
using System;
using _velreRia.Views.old;
using Xamarin.Forms;

namespace _velreRia
{
    public class PickerContentPage : BaseContentPage<SingleListOptionEntryViewModel>
    {
        public PickerContentPage(SingleListOptionEntryViewModel vm)
        {
            Title = vm.DialogTitle;

            NavigationPage.SetBackButtonTitle(this, "Cancel");

            ListView list = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                Style = SharedStyles.GetStyle(SharedStylesEnum.SettingList),
                ItemTemplate = new DataTemplate(typeof(SingleOptionViewCell))
            };

            List<SingleOptionViewModel> options = new List<SingleOptionViewModel>();
            // Duplicate strings each get their own row. Every row equal to SelectedOption is
            // marked, so duplicates can show more than one tick.
            foreach (string opt in vm.Options)
            {
                SingleOptionViewModel singleOptionViewModel = new SingleOptionViewModel
                {
                    Title = opt,
                    Selected = (vm.SelectedOption == opt)
                };
                options.Add(singleOptionViewModel);
            }

            list.ItemsSource = options;
            list.ItemSelected += async (sender, e) =>
            {
                string optionSelected = ((SingleOptionViewModel)e.SelectedItem).Title;
                // The pop is awaited before the event fires, so the selection handler runs only
                // after the picker has left the stack.
                await Application.Current.MainPage.Navigation.PopAsync();
                vm.InvokeSelectedEvent(optionSelected);
            };

            Content = list;
        }
    }
}
