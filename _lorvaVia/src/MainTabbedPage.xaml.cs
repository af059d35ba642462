/*
 * Builds the app's tab bar from five view models: dashboard, details, cell log, an optional
 * terminal and settings. The terminal tab exists only in developer mode, and tapping the logo in
 * the title bar toggles that mode, adding or removing the tab. On every tab switch, each page
 * whose binding context is a BmsViewModel is stopped and then only the current one is started.
 * Orientation events and requests to show settings come in from outside and are passed to the
 * affected pages.
 */
using _123Connection;
using _lorvaVia.Service;
using _lorvaVia.ViewModels;
using _velreRia.ViewModels;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Views;

namespace _lorvaVia
{
    public class MainTabbedPage : Xamarin.Forms.TabbedPage
    {
        readonly DashboardPage _dashboardPage;
        readonly CellLogPage _cellLogPage;
        readonly SettingsPage _settingsPage;

        public MainTabbedPage(DashboardViewModel dashboardVm,
                              DetailsViewModel detailsVm,
                              CellLogViewModel cellLogVm,
                              TerminalViewModel terminalVm,
                              SettingsViewModel settingsVm)
        {
            var settings = dashboardVm.AppViewModel.Settings;
            BarTextColor = _velreRia.SharedStyles.UnselectedTabColor;
            BarBackgroundColor = _velreRia.SharedStyles.ToolbarColor;
            UnselectedTabColor = _velreRia.SharedStyles.UnselectedTabColor;
            SelectedTabColor = _velreRia.SharedStyles.SelectedTabColor;

            _dashboardPage = new DashboardPage
            {
                BindingContext = dashboardVm
            };

            DetailsPage detailsPage = new DetailsPage
            {
                BindingContext = detailsVm
            };

            _cellLogPage = new CellLogPage
            {
                BindingContext = cellLogVm,
            };

            var terminalPage = new _velreRia.TerminalPage(terminalVm)
            {
                Title = "Terminal",
                IconImageSource = "tab_log.png",
            };

            _settingsPage = new SettingsPage
            {
                BindingContext = settingsVm,
            };

            var logo = new LogoTitleView();
            logo.ToggleDeveloperModeEvent += (() =>
            {
                // Flips the stored setting first, then makes the tab list match it; the Contains
                // checks keep the terminal tab from being added twice or removed when absent.
                settings.DeveloperMode = !settings.DeveloperMode;
                if (!settings.DeveloperMode)
                {
                    if (Children.Contains(terminalPage))
                    {
                        Children.Remove(terminalPage);
                    }
                }
                else
                {
                    if (!Children.Contains(terminalPage))
                    {
                        // Index 3 follows dashboard, details and cell log and puts the terminal
                        // just before settings.
                        Children.Insert(3, terminalPage);
                    }
                }
            });
            NavigationPage.SetTitleView(this, logo);

            Children.Add(_dashboardPage);
            Children.Add(detailsPage);
            Children.Add(_cellLogPage);
            if (settings.DeveloperMode)
            {
                Children.Add(terminalPage);
            }
            Children.Add(_settingsPage);

            // Assigned before CurrentPageChanged is subscribed, so this first selection starts no
            // view model here.
            CurrentPage = _dashboardPage;

            On<Android>().SetToolbarPlacement(ToolbarPlacement.Bottom);
            Effects.Add(Effect.Resolve("123.NoShiftEffect"));

            CurrentPageChanged += OnCurrentPageChanged;
        }

        void OnCurrentPageChanged(object sender, System.EventArgs e)
        {
            // Stopping all of them before starting the current one matters: if the order were
            // reversed, the loop would stop the page just started.
            foreach (var page in Children)
            {
                if (page.BindingContext is BmsViewModel vm)
                {
                    vm.Stop();
                }
            }
            if (CurrentPage.BindingContext is BmsViewModel vm2)
            {
                vm2.Start();
            }
        }

        public void OnOrientationChanging()
        {
            _dashboardPage.OnOrientationChanging();
            // Only the dashboard and cell log pages receive orientation events.
            _cellLogPage.OnOrientationChanging();
        }

        public void OnOrientationChanged(_123Helpers.OrientationEnum orientation)
        {
            _dashboardPage.OnOrientationChanged(orientation);
            _cellLogPage.OnOrientationChanged(orientation);
        }

        public void ShowSettings()
        {
            // Queued onto the main thread so callers on other threads can switch tabs without
            // touching the UI off that thread.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                CurrentPage = _settingsPage;
            });
        }
    }
}
