using Android.App;
using Android.OS;
using AndroidHUD;

namespace _lorvaViaAndroid
{
    /// <summary>
    /// The launcher: shows the loading HUD while MainActivity starts; MainActivity dismisses it.
    /// </summary>
    [Activity(Label = "lorvaVia", MainLauncher = true, NoHistory = true, Theme = "@style/Theme.Smartbms")]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            AndHUD.Shared.Show(this, "Loading...");
            StartActivity(typeof(MainActivity));
        }
    }
}
