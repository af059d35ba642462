/*
 * Reports whether the platform has high contrast enabled.
 */
namespace _velreRia.Services
{
    public interface IAccessibilityService
    {
        bool IsHighContrastEnabled();
    }
}
