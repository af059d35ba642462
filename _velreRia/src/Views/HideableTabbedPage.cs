/*
 * TabbedPage with a bindable TabBarHidden flag, false by default and two-way; nothing in this
 * class reads it, so it has no effect here on its own.
 */
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class HideableTabbedPage : TabbedPage
    {

        public bool TabBarHidden
        {
            get { return (bool)GetValue(TabBarHiddenProperty); }
            set { SetValue(TabBarHiddenProperty, value); }
        }

        public static readonly BindableProperty TabBarHiddenProperty =
            BindableProperty.Create("TabBarHidden",
                typeof(bool),
                typeof(HideableTabbedPage),
                false,
                BindingMode.TwoWay);


    }
}
