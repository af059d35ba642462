/*
 * Shows an alert asynchronously and returns its ModalDialogResult, with default button labels.
 */
using System.Threading.Tasks;
using _123Helpers;

namespace _velreRia.Services
{
    public interface IAlertDialogService
    {
        Task<ModalDialogResult> AlertAsync(string title, string message, string ok = "OK", string cancel = "Cancel");
    }
}
