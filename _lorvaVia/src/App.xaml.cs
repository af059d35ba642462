/*
 * Boots the Xamarin.Forms app: starts App Center analytics and crash reporting, initializes the
 * Sharpnado tab and shadow libraries, sets the shared BaseApp icon settings and styles, then
 * builds the AppViewModel and the main page. The lifecycle overrides and a one-second timer share
 * a static stopwatch. When the DisconnectInBackground setting is on, sleeping starts the
 * stopwatch, resuming stops it, and the timer stops the view model after 60 idle seconds. Main,
 * Navigation and AppViewModel are static but set only by the constructor, so the static helpers
 * need an App to exist first.
 */
using System;
using System.Diagnostics;
using _123Connection;
using _velreRia;
using _123Helpers;
using _lorvaVia.ViewModels;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Sharpnado.Shades;
using Sharpnado.Tabs;
using Xamarin.Essentials;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace _lorvaVia {
    public class App : Application {

        private static readonly SystemLog _log = new SystemLog(typeof(App));
        public static readonly string Name = _123Connection.Device.GetDeviceName(_123Connection.DeviceType._lorvaVia);

        public static MainTabbedPage Main { get; private set; }

        public static bool DevForNextRelease { get; } = false;

        public static bool ShowLayout => BaseApp.ShowLayout;

        public App(IBaseAppHandler handler, ISettingsHandler settingsHandler) {
            AppCenter.Start(
                "android={Your Android App secret here};" +
                "ios={Your iOS App secret here};" +
                "uwp={Your UWP App secret here};", typeof(Analytics), typeof(Crashes));

            Sharpnado.Tabs.Initializer.Initialize();
            Sharpnado.Shades.Initializer.Initialize();

            BaseApp.IconFont = Device.RuntimePlatform == Device.Android ? "smartBMS.ttf" : "lorvaVia";
            // Icons are 20% larger than the platform status font, e.g. a status size of 15 gives
            // an icon size of 18.
            BaseApp.IconSize = handler.GetStatusFontSize() * 1.2;
            BaseApp.CheckmarkGlyph = AppIcons.Checkmark;
            BaseApp.SearchGlyph = AppIcons.Search;
            BaseApp.DeviceGlyph = AppIcons.CarBattery;

            Resources = AppStyles.Init();

            // The view model must exist before GetMainPage runs, because that method reads its
            // child view models and title.
            AppViewModel = new AppViewModel(handler, settingsHandler);

            MainPage = GetMainPage();
            // Static copy of the root NavigationPage's navigation, for code that holds no page
            // reference.
            Navigation = MainPage.Navigation;

        }

        public static INavigation Navigation { get; set; }

        public static AppViewModel AppViewModel { get; private set; }

        protected override void OnStart() {

            // Handle when your app starts
            base.OnStart();
            _log.Trace("OnStart");
            if (!AppViewModel.IsStarted)
                AppViewModel.Start();
            // Clears any idle countdown left running, then the timer checks once a second;
            // returning true keeps it repeating.
            _stopWatch.Stop();
            Device.StartTimer(TimeSpan.FromSeconds(1), () => {
                if (_stopWatch.IsRunning) {
                    // Example: sleeping at 0 s restarts the stopwatch, and the tick near 60 s
                    // finds 60 or more seconds elapsed and queues Stop on the main thread.
                    if (_stopWatch.Elapsed.TotalSeconds >= DisconnectAfterIdleSeconds) {
                        MainThread.BeginInvokeOnMainThread(() => { 
                            AppViewModel.Stop();
                            return;
                        });
                        // Stopping here means the disconnect is requested once per sleep rather
                        // than on every later tick.
                        _stopWatch.Stop();
                    }
                }

                return true;
            });
        }

        protected override void OnSleep() {
            // Handle when your app sleeps
            base.OnSleep();
            _log.Trace("OnSleep");
            // Restart zeroes any earlier elapsed time so each sleep gets a full 60 seconds; the
            // setting "disconnect in background" switches the idle disconnect on or off.
            if (AppViewModel.Settings.DisconnectInBackground)
                _stopWatch.Restart();
        }

        protected override void OnResume() {
            // Handle when your app resumes
            _log.Trace("OnResume");
            // Cancels a pending idle disconnect; if it already ran, IsStarted is false and the
            // view model is started again.
            _stopWatch.Stop();
            if (!AppViewModel.IsStarted)
                AppViewModel.Start();
        }

        /// <summary>
        /// Sets Main as a side effect, and NavigateToSettings and the orientation methods depend on
        /// it.
        /// </summary>
        private static Page GetMainPage() {
            Main = new MainTabbedPage(AppViewModel.DashboardViewModel, AppViewModel.DetailsViewModel, AppViewModel.CellLogViewModel, AppViewModel.TerminalViewModel, AppViewModel.SettingsViewModel) {
                Title = AppViewModel.Title
            };

            var page = new NavigationPage(Main) {
                Title = AppViewModel.Title
            };

            page.SetValue(NavigationPage.BarTextColorProperty, Color.White);
            return page;
        }

        public static void NavigateToSettings() {
            _log.Trace("Settings pressed");
            Main.ShowSettings();
        }

        const int DisconnectAfterIdleSeconds = 60;
        static readonly Stopwatch _stopWatch = new Stopwatch();

        public OrientationEnum Orientation { get; private set; }


        public static void OnOrientationChanging() {
            Main.OnOrientationChanging();
        }
        /// <summary>
        /// Repeated reports of the same orientation are dropped, so Main sees only real changes.
        /// </summary>
        public void OnOrientationChanged(OrientationEnum orientation) {
            if (Orientation == orientation)
                return;
            Orientation = orientation;
            Main.OnOrientationChanged(orientation);
            _log.Trace("OnOrientationChanged: " + orientation.ToString());
        }

        public static int ValuesSpacing => Device.Idiom == TargetIdiom.Phone ? 2 : 5;

        private static Font _statusFont;


        public static Font StatusFont {
            get {
                // Built once, on first read, from the view model's status size; later reads return
                // the cached font. iOS uses a named bold italic font, other platforms the default
                // family.
                if (_statusFont == default(Font))
                    _statusFont = Font.OfSize(Device.RuntimePlatform == Device.iOS ? "Arial-BoldItalicMT" : "", AppViewModel.GetStatusFontSize());
                return _statusFont;
            }
        }
        private static Font _iconFont;

        public static Font IconFont {
            get {
                if (_iconFont == default(Font))
                    _iconFont = Font.OfSize(Device.RuntimePlatform == Device.Android ? "smartBMS.ttf" : "smartBMS", 24);
                return _iconFont;
            }
        }
    }
}
