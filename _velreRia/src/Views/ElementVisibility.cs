/*
 * Default is the first value, so it is what an unset ElementVisibility field holds.
 */
namespace _velreRia.Views
{
    public enum ElementVisibility
    {
        Default,
        Visible,
        Hidden,
        None
    }
}
