/*
 * Underline is the first value and so the default for an unset field.
 */
namespace _velreRia.Views
{
    public enum ErrorDisplay
    {
        Underline,
        None
    }
}
