/*
 * Measures text for a font size, with optional maximum width and font name.
 */
namespace _velreRia.Services
{
    public interface IMeasureTextService
    {
        double MeasureTextSize(string text, double fontSize, float maxWidth = float.MaxValue, string fontName = null);
    }
}
