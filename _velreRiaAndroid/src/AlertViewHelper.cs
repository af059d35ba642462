/*
 * Shows Android alert dialogs, with an optional text field or two PIN fields, and delivers the
 * outcome as a ModalDialogResult through a callback or a task. One static dialog and one static
 * callback are shared. Show first cancels any open dialog, which reports not-OK to its own caller,
 * and then stores the new callback. Report hands over the result once and clears both, so a later
 * button press or cancel finds nothing to call.
 */
using System;
using System.Threading.Tasks;
using _123Helpers;
using Android.App;
using Android.Text;
using Android.Text.Method;
using Android.Widget;

namespace _velreRiaAndroid
{
    public enum AlertViewStyleEnum
    {
        Alert,
        TextInput,
        SecureTextInput
    }

    /// <summary>
    /// Modal alerts on AlertDialog; one at a time. Each reports once: the button pressed with the
    /// text typed, or not OK when it is cancelled.
    /// </summary>
    public static class AlertViewHelper
    {
        static AlertDialog _dialog;
        static Action<ModalDialogResult> _callback;

        /// <summary>
        /// This overload sets no hint and a maxLength of 0, which means no length limit.
        /// </summary>
        public static void DisplayModalAlertAsync(Activity activity, string title, string message, Action<ModalDialogResult> callback,
            AlertViewStyleEnum style, string ok, string cancel) =>
            DisplayModalAlertAsync(activity, title, message, null, 0, callback, style, ok, cancel);

        public static void DisplayModalAlertAsync(Activity activity, string title, string message, string hint, int maxLength,
            Action<ModalDialogResult> callback, AlertViewStyleEnum style, string ok, string cancel)
        {
            EditText input = null;
            LinearLayout view = null;
            if (style != AlertViewStyleEnum.Alert)
            {
                input = CreateInput(activity, hint, maxLength, style == AlertViewStyleEnum.SecureTextInput);
                view = new LinearLayout(activity);
                view.AddView(input);
            }
            // For a plain alert input stays null, so Input1 comes back empty. Input2 is always
            // empty for these dialogs.
            Show(activity, title, message, view, ok, cancel, callback, () => input?.Text ?? string.Empty, () => string.Empty);
        }

        /// <summary>
        /// Asks for a new four-digit PIN twice; Input1 and Input2 hold the two entries.
        /// </summary>
        public static Task<ModalDialogResult> DisplaySetPINAsync(Activity activity, string title, string message, string ok, string cancel)
        {
            var result = new TaskCompletionSource<ModalDialogResult>();
            var pin = CreateInput(activity, "PIN", 4, true);
            var repeat = CreateInput(activity, "Repeat PIN", 4, true);
            // Replaces the text input types that CreateInput set with a numeric password keyboard.
            // The four-character length filter stays in place.
            pin.InputType = repeat.InputType = InputTypes.ClassNumber | InputTypes.NumberVariationPassword;
            var view = new LinearLayout(activity) { Orientation = Orientation.Vertical };
            view.AddView(pin);
            view.AddView(repeat);
            // The task completes with the first report. Report clears the callback, so no second
            // result arrives.
            Show(activity, title, message, view, ok, cancel, r => result.TrySetResult(r), () => pin.Text, () => repeat.Text);
            return result.Task;
        }

        /// <summary>
        /// Dismisses the current dialog and reports not-OK with empty inputs to the stored
        /// callback. With no callback stored, it only clears the dialog.
        /// </summary>
        public static void CancelModalAlert()
        {
            _dialog?.Dismiss();
            _dialog = null;
            Report(new ModalDialogResult(false, string.Empty, string.Empty));
        }

        static EditText CreateInput(Activity activity, string hint, int maxLength, bool secure)
        {
            var input = new EditText(activity) { Hint = hint, InputType = InputTypes.ClassText };
            if (secure)
            {
                input.InputType |= InputTypes.TextVariationPassword;
                input.TransformationMethod = PasswordTransformationMethod.Instance;
            }
            // A maxLength of 0 or less adds no filter, so the length is unlimited.
            if (maxLength > 0)
                input.SetFilters(new IInputFilter[] { new InputFilterLengthFilter(maxLength) });
            return input;
        }

        static void Show(Activity activity, string title, string message, LinearLayout view, string ok, string cancel,
            Action<ModalDialogResult> callback, Func<string> input1, Func<string> input2)
        {
            // Cancelling first means a dialog replaced by a new one still reports to its own
            // caller before the new callback is stored.
            CancelModalAlert();
            _callback = callback;
            // The dialog is not cancelable, so back presses and outside taps do not close it. Only
            // its buttons or CancelModalAlert end it with a report.
            var builder = new AlertDialog.Builder(activity)
                .SetTitle(title)
                .SetMessage(message)
                .SetCancelable(false)
                .SetPositiveButton(ok, (sender, e) => Report(new ModalDialogResult(true, input1(), input2())));
            if (view != null)
                builder.SetView(view);
            // With empty cancel text there is no negative button, and only OK or CancelModalAlert
            // can end the dialog.
            if (!string.IsNullOrEmpty(cancel))
                builder.SetNegativeButton(cancel, (sender, e) => Report(new ModalDialogResult(false, input1(), input2())));
            _dialog = builder.Show();
        }

        static void Report(ModalDialogResult result)
        {
            // The callback and the dialog are cleared before the invoke. A callback that opens a
            // new dialog therefore keeps that dialog's state, and a second report for the same
            // dialog finds no callback.
            var callback = _callback;
            _callback = null;
            _dialog = null;
            callback?.Invoke(result);
        }
    }
}
