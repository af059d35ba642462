/*
 * A Label whose only addition is applying the shared StepFrameTitle style at construction.
 */
using _velreRia;
using Xamarin.Forms;

namespace _lorvaVia.Views
{
    public class StatusLabel : Label
    {
        public StatusLabel()
        {
            Style = SharedStyles.GetStyle(SharedStylesEnum.StepFrameTitle);
        }
    }
}
