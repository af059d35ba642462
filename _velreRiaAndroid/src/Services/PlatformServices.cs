/*
 * Android implementations of the cross-platform service interfaces, each registered with
 * Xamarin.Forms' DependencyService by the assembly attributes. They read package info,
 * permissions, system settings and build facts through the application context, and start intents
 * on Xamarin.Essentials' current activity. Members not provided on this platform throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using _velreRia.Services;
using _velreRiaAndroid.Services;
using Android;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Locations;
using Android.OS;
using Xamarin.Android.Net;
using Xamarin.Essentials;
using Xamarin.Forms;
using Application = Android.App.Application;
using Uri = Android.Net.Uri;

[assembly: Dependency(typeof(VersionService))]
[assembly: Dependency(typeof(PermissionsService))]
[assembly: Dependency(typeof(LocationService))]
[assembly: Dependency(typeof(AccessibilityService))]
[assembly: Dependency(typeof(BluetoothService))]
[assembly: Dependency(typeof(StoreReviewService))]
[assembly: Dependency(typeof(EmailService))]
[assembly: Dependency(typeof(MeasureTextService))]
[assembly: Dependency(typeof(NativeHttpMessageHandlerProvider))]

namespace _velreRiaAndroid.Services
{
    public class VersionService : IVersionService
    {
        /// <summary>
        /// Queried anew from the package manager on every access, with no extra flags.
        /// </summary>
        static PackageInfo PackageInfo => Application.Context.PackageManager.GetPackageInfo(Application.Context.PackageName, 0);

        public string Version => PackageInfo.VersionName;

        public string Build => PackageInfo.LongVersionCode.ToString();

        /// <summary>
        /// An emulator shows in the phone's build facts.
        /// </summary>
        public bool IsEmulator => Android.OS.Build.Fingerprint.StartsWith("generic") || Android.OS.Build.Model.Contains("Emulator") || Android.OS.Build.Hardware == "goldfish";

        /// <summary>
        /// Date formatting and SDK version checks are not provided on this platform.
        /// </summary>
        public string ConvertToDeviceShortDateFormat(DateTime inputDateTime) => throw new NotSupportedException();

        public string ConvertToDeviceTimeFormat(DateTime inputDateTime) => throw new NotSupportedException();

        public bool IsSdkHigherThan(int majorVersion) => throw new NotSupportedException();
    }

    public class PermissionsService : IPermissionsService
    {
        /// <summary>
        /// Scan and connect are Android 12's Bluetooth permissions. Fine location covers scanning
        /// on earlier versions.
        /// </summary>
        static readonly string[] BlePermissions = { Manifest.Permission.BluetoothScan, Manifest.Permission.BluetoothConnect, Manifest.Permission.AccessFineLocation };

        /// <summary>
        /// Asks for the permissions not yet granted; true when all are granted already.
        /// </summary>
        public Task<bool> RequestBlePermissions(IAlertDialogService alertService)
        {
            var activity = Platform.CurrentActivity;
            // For example, if only location is granted, missing holds scan and connect, those two
            // are requested, and the result is false.
            var missing = BlePermissions.Where(p => activity.CheckSelfPermission(p) != Permission.Granted).ToArray();
            if (missing.Length > 0)
                activity.RequestPermissions(missing, 1);
            return Task.FromResult(missing.Length == 0);
        }

        public Task<bool> RequestLocationPermissions(IAlertDialogService alertService) => throw new NotSupportedException();
    }

    public class LocationService : ILocationService
    {
        /// <summary>
        /// Reports whether location is switched on in the system settings, not whether this app may
        /// use it.
        /// </summary>
        public bool IsEnabled() => ((LocationManager)Application.Context.GetSystemService(Context.LocationService)).IsLocationEnabled;

        public bool IsListening => throw new NotSupportedException();

        public bool GpsAvailable() => throw new NotSupportedException();

        public Task Start() => throw new NotSupportedException();

        public Task Stop() => throw new NotSupportedException();

        public event EventHandler<LocationChangeEventArgs> LocationChanged;
    }

    public class AccessibilityService : IAccessibilityService
    {
        /// <summary>
        /// Reads the secure setting high_text_contrast_enabled, which defaults to 0 when absent, so
        /// only a stored 1 counts as enabled.
        /// </summary>
        public bool IsHighContrastEnabled() => Android.Provider.Settings.Secure.GetInt(Application.Context.ContentResolver, "high_text_contrast_enabled", 0) == 1;
    }

    public class BluetoothService : IBluetoothService
    {
        /// <summary>
        /// Asks the phone to switch Bluetooth on; the activity's result (request code 2) does it.
        /// </summary>
        public Task<bool> RequestBluetooth()
        {
            // Request code 2. True is returned at once, before the user answers the prompt.
            Platform.CurrentActivity.StartActivityForResult(new Intent(BluetoothAdapter.ActionRequestEnable), 2);
            return Task.FromResult(true);
        }
    }

    public class StoreReviewService : IStoreReviewService
    {
        public void OpenStoreListing(string appId) => throw new NotSupportedException();

        public void OpenStoreReviewPage(string appId) => throw new NotSupportedException();

        /// <summary>
        /// Opens the app's page in the store, where the user can review it.
        /// </summary>
        public void RequestReview(bool testMode) =>
            Platform.CurrentActivity.StartActivity(new Intent(Intent.ActionView, Uri.Parse("market://details?id=" + Application.Context.PackageName)));
    }

    public class EmailService : IEmailService
    {
        public string FileProviderAndroid { get; set; }

        /// <summary>
        /// True when some installed app can handle a send-multiple intent.
        /// </summary>
        public bool CanSendEmail => new Intent(Intent.ActionSendMultiple).ResolveActivity(Application.Context.PackageManager) != null;

        /// <summary>
        /// Hands the mail to the phone's mail app; attachments go as content URIs of the app's
        /// file provider.
        /// </summary>
        public void OpenEmail(string to, string subject, string body, params string[] attachments)
        {
            var intent = new Intent(Intent.ActionSendMultiple)
                .PutExtra(Intent.ExtraEmail, new[] { to })
                .PutExtra(Intent.ExtraSubject, subject)
                .PutExtra(Intent.ExtraText, body)
                .PutParcelableArrayListExtra(Intent.ExtraStream, attachments
                    .Select(file => (IParcelable)Uri.Parse("content://" + FileProviderAndroid + "/" + System.IO.Path.GetFileName(file))).ToList());
            Platform.CurrentActivity.StartActivity(intent);
        }
    }

    public class MeasureTextService : IMeasureTextService
    {
        /// <summary>
        /// The width of the text in device-independent units.
        /// </summary>
        public double MeasureTextSize(string text, double fontSize, float maxWidth = float.MaxValue, string fontName = null) =>
            Math.Min(maxWidth, new Paint { TextSize = (float)fontSize }.MeasureText(text));
    }

    public class NativeHttpMessageHandlerProvider : INativeHttpMessageHandlerProvider
    {
        /// <summary>
        /// Returns a new Android native handler on each call, so requests made through it use the
        /// platform's own network stack.
        /// </summary>
        public HttpMessageHandler Get() => new AndroidMessageHandler();
    }
}
