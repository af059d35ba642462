/*
 * Shows transient messages: toasts, snackbars with an action callback, busy or progress overlays
 * with an optional tap callback, and hides the overlay, animated by default.
 */
using System;
namespace _velreRia.Services
{
    public interface IInAppNotificationService
    {
        string OverlayMessage { get; set; }

        void ShowToast(string message);
        void ShowSnackbar(string message, string action, Action tapCallback);
        void ShowOverlay(string message, bool busy, Action tapCallback = null);
        void ShowProgress(string message, int percentage, Action tapCallback = null);
        void HideOverlay(bool animated = true);
    }
}
