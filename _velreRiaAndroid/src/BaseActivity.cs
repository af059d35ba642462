using Xamarin.Forms.Platform.Android;

namespace _velreRiaAndroid
{
    /// <summary>
    /// The Forms activity the app's activities derive from.
    /// </summary>
    public class BaseActivity : FormsAppCompatActivity
    {
    }
}
