/*
 * Declares what shared app code needs from each platform: a network activity flag, two
 * DeviceConnection instances, a status font size and modal dialogs. Each dialog returns a Task of
 * ModalDialogResult; ok and cancel labels have defaults.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using _123Connection;
using _velreRia.Views;
using _123Helpers;

namespace _velreRia
{
    public interface IBaseAppHandler
    {
        bool IsNetworkActivityIndicatorVisible { get; set; }
        DeviceConnection NativeConnection { get; }
        DeviceConnection EmulatorConnection { get; }

        float GetStatusFontSize();

        Task<ModalDialogResult> DisplayTextInputAsync(string title, string message, string hint, int maxLength, bool secure, string ok = "OK", string cancel = "Cancel");

        /// <summary>
        /// Here cancel defaults to an empty string, whereas IAlertDialogService defaults it to
        /// Cancel.
        /// </summary>
        Task<ModalDialogResult> AlertAsync(string title, string message, string ok = "OK", string cancel = "");

        Task<ModalDialogResult> DisplayGetTwoNumbersInputAsync(string title, string message, string hint1, string hint2, NumericTypeEnum pNumericType1, NumericTypeEnum pNumericType2, string ok = "OK", string cancel = "Cancel");

        Task<ModalDialogResult> DisplaySetPINAsync(string title, string message, string ok = "OK", string cancel = "Cancel");

        Task<ModalDialogResult> DisplaySingleListOptions(string title, List<string> options, string selectedOption);

        void CancelModalAlert();
    }
}
