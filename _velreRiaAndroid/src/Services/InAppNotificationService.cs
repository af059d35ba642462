/*
 * Shows toasts and a HUD overlay or progress display on whichever activity SetGetTopActivity's
 * function returns at the time of the call. Each action is run on that activity's UI thread, so
 * callers may use any thread. OverlayMessage keeps the text of the overlay last shown and is null
 * after HideOverlay.
 */
using System;
using _velreRia.Services;
using _velreRiaAndroid.Services;
using Android.App;
using Android.Widget;
using AndroidHUD;
using Xamarin.Forms;

[assembly: Dependency(typeof(InAppNotificationService))]

namespace _velreRiaAndroid.Services
{
    /// <summary>
    /// Toasts, and the HUD overlay with its progress, on the top activity's UI thread.
    /// </summary>
    public class InAppNotificationService : IInAppNotificationService
    {
        static Func<Activity> _getTopActivity;

        public static void SetGetTopActivity(Func<Activity> getTopActivity) => _getTopActivity = getTopActivity;

        public string OverlayMessage { get; set; }

        static void OnUiThread(Action<Activity> action)
        {
            // The activity is fetched on the calling thread and captured. The action therefore
            // runs on that same activity even if another activity comes to the top meanwhile.
            var activity = _getTopActivity();
            activity.RunOnUiThread(() => action(activity));
        }

        public void ShowToast(string message) => OnUiThread(activity => Toast.MakeText(activity, message, ToastLength.Short).Show());

        public void ShowSnackbar(string message, string action, Action tapCallback) => throw new NotSupportedException();

        public void ShowOverlay(string message, bool busy, Action tapCallback = null)
        {
            OverlayMessage = message;
            OnUiThread(activity => AndHUD.Shared.Show(activity, message, clickCallback: tapCallback));
        }

        /// <summary>
        /// Progress does not change OverlayMessage, which still holds the last ShowOverlay text.
        /// </summary>
        public void ShowProgress(string message, int percentage, Action tapCallback = null) =>
            OnUiThread(activity => AndHUD.Shared.Show(activity, message, percentage, clickCallback: tapCallback));

        public void HideOverlay(bool animated = true)
        {
            OverlayMessage = null;
            OnUiThread(activity => AndHUD.Shared.Dismiss(activity));
        }
    }
}
