/*
 * Kinds of numeric input used by the two-number dialogs; Unknown is the default.
 */
namespace _velreRia.Views
{
    public enum NumericTypeEnum
    {
        Unknown,
        Number,
        NumberSigned,
        NumberSignedDecimal
    }
}
