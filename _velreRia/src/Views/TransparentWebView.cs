/*
 * WebView subclass that adds no members; its constructor only calls the base.
 */
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class TransparentWebView : WebView
    {
        public TransparentWebView() : base()
        {
        }
    }
}
