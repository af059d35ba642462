/*
 * Numeric entry for signed decimals that turns off prediction and spell check, right-aligns its
 * text, applies the shared entry style and effect, and tells any set view model when it gains
 * focus.
 */
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class DoubleEntry : ExtendedEntry
    {
        public DoubleEntry()
        {
            NumericType = NumericTypeEnum.NumberSignedDecimal;

            IsTextPredictionEnabled = false;
            IsSpellCheckEnabled = false;
            HorizontalTextAlignment = TextAlignment.End;

            // Styling
            Style = SharedStyles.GetStyle(SharedStylesEnum.Entry);
            Effects.Add(Effect.Resolve("torvolio.EntryDisabledColors"));

            Focused += (sender, e) =>
            {
                ViewModel?.Focussed();
            };
        }
    }
}
