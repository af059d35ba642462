/*
 * Hides the on-screen keyboard.
 */
namespace _velreRia.Services
{
    public interface IKeyboardService
    {
        void HideKeyboard();
    }
}
