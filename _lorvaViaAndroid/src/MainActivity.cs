/*
 * Hosts the Xamarin.Forms app on Android and acts as its platform handler. OnCreate sets the
 * toolbar and tab layouts, initialises Essentials and Forms, points the dialog services at this
 * activity, picks an emulator or Bluetooth LE connection, and builds App with Android settings. It
 * then applies the stored rotation preference before LoadApplication. Later configuration changes
 * pass orientation on to the App, and activity results can switch the Bluetooth adapter on. The
 * dialog methods post their work to the UI thread and return tasks that the dialog callbacks
 * complete.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using _123Connection;
using _lanbeTor;
using _123Helpers;
using _lorvaVia;
using _lorvaVia.Service;
using _velreRia;
using _velreRia.Services;
using _velreRia.Views;
using _velreRiaAndroid;
using _velreRiaAndroid.Services;
using AndroidHUD;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Device = Xamarin.Forms.Device;

namespace _lorvaViaAndroid
{
    [Activity(Label = "lorvaVia", MainLauncher = false, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, Icon = "@mipmap/ic_launcher", RoundIcon = "@mipmap/ic_round_launcher", Theme = "@style/Theme.Smartbms")]
    public class MainActivity : BaseActivity, IBaseAppHandler
    {
        private readonly _123Helpers.SystemLog _log = new _123Helpers.SystemLog(typeof(MainActivity));
        protected override void OnCreate(Bundle bundle)
        {
            // These static layout resources are set before base.OnCreate because
            // FormsAppCompatActivity reads them while it builds its layout.
            FormsAppCompatActivity.ToolbarResource = Resource.Layout.toolbar;
            FormsAppCompatActivity.TabLayoutResource = Resource.Layout.tabs;

            base.OnCreate(bundle);

            // Essentials must be initialised here so its APIs work and so
            // OnRequestPermissionsResult can forward permission results to it.
            global::Xamarin.Essentials.Platform.Init(this, bundle);
            
            _123Helpers.SystemLog.ClearLoggers();
            // Forms flags only take effect when they are set before Forms.Init.
            Xamarin.Forms.Forms.SetFlags("FastRenderers_Experimental");
            Xamarin.Forms.Forms.Init(this, bundle);

            // Both services get a delegate that returns this activity, so their dialogs and
            // notifications attach to it.
            DialogService.SetGetTopActivity(() => this);
            InAppNotificationService.SetGetTopActivity(() => this);

            IVersionService versionService = DependencyService.Get<IVersionService>();
            // When running on an emulator the BLE stack is skipped. Each read of
            // EmulatorConnection creates a new emulator connection.
            NativeConnection = versionService.IsEmulator ? EmulatorConnection : InitConnection();
            _app = new App(this, new SettingsAndroid(this));
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            
            // App.AppViewModel is read only after App has been constructed on the line above.
            _lorvaVia.Service.BMSSettings settings = App.AppViewModel.Settings;
            // The handler is appended to any already attached, so each OnCreate adds another
            // subscription to the same settings object.
            settings.RotationPreferenceChanged += RotationPreferenceChanged;
            // A direct call applies the stored preference once, before the first page loads.
            this.RotationPreferenceChanged();

            LoadApplication(_app);
            AndHUD.Shared.Dismiss();
        }

        /// <summary>
        /// Portrait and Landscape lock the orientation. Any other preference uses Unspecified,
        /// which leaves the choice to the system.
        /// </summary>
        private void RotationPreferenceChanged()
        {
            if (_lorvaVia.App.AppViewModel.Settings.Rotation == RotationPreferenceEnum.Portrait)
            {
                this.RequestedOrientation = ScreenOrientation.Portrait;
                return;
            }
            if (_lorvaVia.App.AppViewModel.Settings.Rotation == RotationPreferenceEnum.Landscape)
            {
                this.RequestedOrientation = ScreenOrientation.Landscape;
                return;
            }
            this.RequestedOrientation = ScreenOrientation.Unspecified;
        }

        /// <summary>
        /// The exception is only logged. Nothing here stops the process from ending.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _log.Error(e.ToString());
        }
        private DeviceConnection InitConnection()
        {
            BluetoothManager bluetoothManager = (BluetoothManager)this.Application.BaseContext.GetSystemService(Context.BluetoothService);
            DeviceConnectionBLEAndroid bleAndroid = new DeviceConnectionBLEAndroid(bluetoothManager);
            // A missing adapter and a switched-off adapter both start as PoweredOff; only an
            // enabled adapter starts as PoweredOn.
            bleAndroid.State = bluetoothManager.Adapter == null || !bluetoothManager.Adapter.IsEnabled ? ConnectionStateEnum.PoweredOff : ConnectionStateEnum.PoweredOn;
            return bleAndroid;
        }
        /// <summary>
        /// Forwarding to Essentials lets its pending permission requests complete before the base
        /// class sees the result.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            global::Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
        protected override void OnActivityResult(
            int requestCode,
            [GeneratedEnum] Result result,
            Intent intent)
        {
            base.OnActivityResult(requestCode, result, intent);

            // The Bluetooth enable request with an Ok result turns the adapter on; any other code or
            // result leaves it as it is.
            if ((requestCode == (int)BluetoothRequestEnum.Enable) && (result == Result.Ok))
            {
                BluetoothAdapter.DefaultAdapter.Enable();
            }
        }
        /// <summary>
        /// Because the activity declares Orientation in ConfigChanges, rotation arrives here
        /// instead of recreating the activity. The App is notified only when the new orientation
        /// differs from its current one. For example, with _app.Orientation at Portrait, turning to
        /// landscape calls OnOrientationChanging and then OnOrientationChanged(Landscape). A later
        /// Landscape change does nothing, and Square or Undefined orientations are ignored.
        /// </summary>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);

            _log.Trace("OnConfigurationChanged: " + newConfig.Orientation.ToString());

            if (newConfig.Orientation == Android.Content.Res.Orientation.Portrait)
            {
                if (_app.Orientation != OrientationEnum.Portrait)
                {
                    App.OnOrientationChanging();
                    _app.OnOrientationChanged(OrientationEnum.Portrait);
                }
                    
                return;
            }

            if (newConfig.Orientation == Android.Content.Res.Orientation.Landscape)
            {
                if (_app.Orientation != OrientationEnum.Landscape)
                {
                    App.OnOrientationChanging();
                    _app.OnOrientationChanged(OrientationEnum.Landscape);
                }
                    
                return;
            }
        }
        #region IBaseAppHandler

        private App _app;

        /// <summary>
        /// Always reports false, and assignments are ignored.
        /// </summary>
        public bool IsNetworkActivityIndicatorVisible { get => false; set { } }

        public DeviceConnection NativeConnection { get; private set; }

        public DeviceConnection EmulatorConnection => new DeviceConnectionEmulatorAndroid();

        /// <summary>
        /// Tablets get 16; phones and every other idiom get 28.
        /// </summary>
        public float GetStatusFontSize() => Device.Idiom == TargetIdiom.Tablet ? 16f : Device.Idiom switch 
        {
            TargetIdiom.Phone => 28f,
            _ => 28f,
        };

        /// <summary>
        /// A TaskCompletionSource turns the helper's callback into an awaitable result. Secure
        /// input picks the SecureTextInput style, and the dialog result is whatever the callback
        /// passes in.
        /// </summary>
        public async Task<ModalDialogResult> DisplayTextInputAsync(string title, string message, string hint, int maxLength, bool secure,
            string ok = "OK",
            string cancel = "Cancel")
        {
            AlertViewStyleEnum style = secure ? AlertViewStyleEnum.SecureTextInput : AlertViewStyleEnum.TextInput;
            TaskCompletionSource<ModalDialogResult> t = new System.Threading.Tasks.TaskCompletionSource<ModalDialogResult>();
            this.RunOnUiThread(() => AlertViewHelper.DisplayModalAlertAsync(this, title, message, hint,
                maxLength, r => t.SetResult(r), style, ok, cancel)); 
            return await t.Task;
        }
        /// <summary>
        /// Being neither async nor task-returning in its body, this throws NotSupportedException at
        /// the moment of the call rather than returning a faulted task.
        /// </summary>
        public Task<ModalDialogResult> DisplayGetTwoNumbersInputAsync(string title, string message, string hint1, string hint2,
            NumericTypeEnum numericType1,
            NumericTypeEnum numericType2,
            string ok = "OK",
            string cancel = "Cancel") => throw new NotSupportedException();

        /// <summary>
        /// Returns the awaited result of the PIN dialog task that AlertViewHelper creates on the UI
        /// thread.
        /// </summary>
        public async Task<ModalDialogResult> DisplaySetPINAsync(string title, string message,
            string ok = "OK",
            string cancel = "Cancel")
        {
            Task<ModalDialogResult> tsc = null;
            this.RunOnUiThread(() => tsc = AlertViewHelper.DisplaySetPINAsync(this, title, message, ok, cancel));
            return await tsc;
        }
        /// <summary>
        /// Uses the same helper as text input but with the Alert style, passing no hint or length
        /// limit.
        /// </summary>
        public async Task<ModalDialogResult> AlertAsync(
            string title,
            string message,
            string ok = "OK",
            string cancel = "Cancel")
        {

            TaskCompletionSource<ModalDialogResult> t = new TaskCompletionSource<ModalDialogResult>();
            this.RunOnUiThread(() => AlertViewHelper.DisplayModalAlertAsync(this, title, message, m => t.SetResult(m), AlertViewStyleEnum.Alert, ok, cancel));
            return await t.Task;
        }
        
        /// <summary>
        /// The dialog opens with the index of selectedOption checked. That index is -1, meaning
        /// nothing checked, when selectedOption is null or not in the list. For example, with
        /// options [A, B, C] and "B", index 1 starts checked, and tapping C completes the task with
        /// (true, "C", ""). TrySetResult is used because several paths can fire for one dialog and
        /// only the first may complete the task.
        /// </summary>
        public Task<ModalDialogResult> DisplaySingleListOptions(string title, List<string> options, string selectedOption)
        {
            var tsc = new TaskCompletionSource<ModalDialogResult>();
            this.RunOnUiThread(() =>
            {
                // The alert is declared before the builder so the item-click lambda can capture
                // it. It is still null until Create runs, hence the null-conditional Dismiss.
                AlertDialog alert = null;
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle(title);
                builder.SetCancelable(true);
                builder.SetSingleChoiceItems(options.ToArray(), selectedOption != null ? options.IndexOf(selectedOption) : -1, (o, eventArgs) =>
                {
                    string option = options[eventArgs.Which];
                    tsc.TrySetResult(new ModalDialogResult(true, option, ""));
                    alert?.Dismiss();
                });
                // The Cancel button completes the task with false and an empty option.
                builder.SetNegativeButton("Cancel",  (s, a) =>
                {
                    tsc.TrySetResult(new ModalDialogResult(false, string.Empty, ""));
                });
                alert = builder.Create();
                // The list is scrolled back to its first item before the dialog is shown.
                alert.ListView.ScrollTo(0, 0);

                // Back-press or an outside touch raises CancelEvent, which completes the task with
                // false and an empty option.
                alert.CancelEvent += (o, eventArgs) =>
                {
                    tsc.TrySetResult(new ModalDialogResult(false, string.Empty, ""));
                    alert.Dismiss();
                };
                alert.Show();
            });

            return tsc.Task;
        }
        public void CancelModalAlert()
        {
            // Nothing is posted once the activity is finishing. Otherwise the helper's cancel runs
            // on the UI thread.
            if (this.IsFinishing)
                return;
            base.RunOnUiThread(AlertViewHelper.CancelModalAlert);
        }
        #endregion

    }

}
