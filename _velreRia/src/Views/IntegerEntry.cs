/*
 * Signed whole-number text entry: numeric keyboard, no prediction or spell check, right-aligned,
 * with the named disabled-colour effect, and focus reported to its ViewModel.
 */
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class IntegerEntry : ExtendedEntry
    {
        public IntegerEntry() : base()
        {

            this.Keyboard = Keyboard.Numeric;
            IsTextPredictionEnabled = false;
            IsSpellCheckEnabled = false;
            NumericType = NumericTypeEnum.NumberSigned;

            this.HorizontalTextAlignment = TextAlignment.End;
            this.Style = SharedStyles.GetStyle(SharedStylesEnum.Entry);
            this.Effects.Add(Effect.Resolve("torvolio.EntryDisabledColors"));
            this.Focused += (sender, e) =>
            {
                // No call is made while ViewModel is null.
                ViewModel?.Focussed();
            };
        }
    }
}
