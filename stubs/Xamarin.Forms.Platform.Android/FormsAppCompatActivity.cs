// Stand-in for Xamarin.Forms' Android platform: the activity that hosts a Forms application and
// sends it start, sleep and resume with the activity's lifecycle.
using Android.App;

namespace Xamarin.Forms.Platform.Android
{
	public class FormsAppCompatActivity : Activity
	{
		Xamarin.Forms.Application _application;

		public static int ToolbarResource { get; set; }

		public static int TabLayoutResource { get; set; }

		protected void LoadApplication(Xamarin.Forms.Application application)
		{
			_application = application;
			Xamarin.Forms.Application.Current = application;
			application.SendStart();
		}

		protected override void OnPause()
		{
			base.OnPause();
			_application?.SendSleep();
		}

		protected override void OnResume()
		{
			base.OnResume();
			_application?.SendResume();
		}
	}
}
