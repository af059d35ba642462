/*
 * Reads a named field of a bindable element by reflection on its runtime type, giving null when
 * the type has no such field.
 */
using System.Reflection;
using Xamarin.Forms;

namespace _velreRia.Extensions
{
    public static class XamarinFormsExtensions
    {
        public static T GetInternalField<T>(this BindableObject element, string propertyKeyName) where T : class
        {
            // Private fields declared only on a base class of the runtime type are not found, so
            // the result is null; a field holding a value that is not a T throws
            // InvalidCastException.
            return (T)element.GetType().GetField(propertyKeyName, BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)?.GetValue(element);
        }
    }
}
