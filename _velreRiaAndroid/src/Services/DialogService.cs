/*
 * Implements IDialogService for Xamarin.Forms' DependencyService. Each call goes to the activity
 * returned by the function set through SetGetTopActivity, cast to IBaseAppHandler. That function
 * must be set before any dialog is requested. It is asked again on every call, so whichever
 * activity is on top at that moment hosts the dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using _123Helpers;
using _velreRia;
using _velreRia.Services;
using _velreRia.Views;
using _velreRiaAndroid.Services;
using Android.App;
using Xamarin.Forms;

[assembly: Dependency(typeof(DialogService))]

namespace _velreRiaAndroid.Services
{
    /// <summary>
    /// The app's dialogs, shown by the top activity, which hosts them as the app handler.
    /// </summary>
    public class DialogService : IDialogService
    {
        static Func<Activity> _getTopActivity;

        public static void SetGetTopActivity(Func<Activity> getTopActivity) => _getTopActivity = getTopActivity;

        /// <summary>
        /// The cast throws InvalidCastException when the top activity does not implement
        /// IBaseAppHandler.
        /// </summary>
        static IBaseAppHandler Handler => (IBaseAppHandler)_getTopActivity();

        public Task<ModalDialogResult> AlertAsync(string title, string message, string ok = "OK", string cancel = "Cancel") =>
            Handler.AlertAsync(title, message, ok, cancel);

        /// <summary>
        /// The overload that takes an exception is not provided on this platform and throws.
        /// </summary>
        public Task<ModalDialogResult> AlertAsync(string title, string message, Exception exception = null) => throw new NotSupportedException();

        public Task<ModalDialogResult> DisplayTextInputAsync(string title, string message, string hint, int maxLength, bool secure, string ok = "OK", string cancel = "Cancel") =>
            Handler.DisplayTextInputAsync(title, message, hint, maxLength, secure, ok, cancel);

        /// <summary>
        /// The activity shows the PIN dialog only when asked on the main thread.
        /// </summary>
        public Task<ModalDialogResult> DisplaySetPINAsync(string title, string message, string ok = "OK", string cancel = "Cancel") =>
            Device.InvokeOnMainThreadAsync(() => Handler.DisplaySetPINAsync(title, message, ok, cancel));

        public Task<ModalDialogResult> DisplayGetTwoNumbersInputAsync(string title, string message, string hint1, string hint2, NumericTypeEnum numericType1, NumericTypeEnum numericType2, string ok = "OK", string cancel = "Cancel") =>
            Handler.DisplayGetTwoNumbersInputAsync(title, message, hint1, hint2, numericType1, numericType2, ok, cancel);

        /// <summary>
        /// Option lists with a preselected entry are not provided here; DisplaySingleListOptions is
        /// the supported list dialog.
        /// </summary>
        public Task<ModalDialogResult> DisplayOptionsAsync(string title, List<string> options, string selectedOption) => throw new NotSupportedException();

        public Task<ModalDialogResult> DisplaySingleListOptions(string title, List<string> options, string selectedOption) =>
            Handler.DisplaySingleListOptions(title, options, selectedOption);

        /// <summary>
        /// The handler asked is the current top activity's, which may not be the activity that
        /// showed the dialog.
        /// </summary>
        public void CancelModalAlert() => Handler.CancelModalAlert();
    }
}
