/*
 * Extends IAlertDialogService with alerts that take an exception, text input, PIN entry,
 * two-number input and two list-choice dialogs, each returning a ModalDialogResult task.
 * NumericTypeEnum picks the kind of each number field.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using _velreRia.Views;
using _123Helpers;

namespace _velreRia.Services
{
    public interface IDialogService : IAlertDialogService
    {
        /// <summary>
        /// Through an IDialogService reference, a call with only a title and message binds to this
        /// overload, since C# prefers the applicable method of the most derived interface.
        /// </summary>
        Task<ModalDialogResult> AlertAsync(string title, string message, System.Exception exception = null);

        Task<ModalDialogResult> DisplayTextInputAsync(string title, string message, string hint, int maxLength, bool secure, string ok = "OK", string cancel = "Cancel");

        Task<ModalDialogResult> DisplaySetPINAsync(string title, string message, string ok = "OK", string cancel = "Cancel");

        Task<ModalDialogResult> DisplayGetTwoNumbersInputAsync(string title, string message, string hint1, string hint2, NumericTypeEnum numericType1, NumericTypeEnum numericType2, string ok = "OK", string cancel = "Cancel");

        Task<ModalDialogResult> DisplayOptionsAsync(string title, List<string> options, string selectedOption);

        Task<ModalDialogResult> DisplaySingleListOptions(string title, List<string> options, string selectedOption);

        void CancelModalAlert();
    }
}
