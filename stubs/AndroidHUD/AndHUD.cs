// Stand-in for AndroidHUD: the progress overlay is printed and its status kept for a caller to
// read and tap; nothing is drawn.
using System;
using Android.Content;

namespace AndroidHUD
{
	public class AndHUD
	{
		Action _clickCallback;

		public static AndHUD Shared { get; } = new AndHUD();

		/// <summary>
		/// The status text on screen; null while the HUD is hidden.
		/// </summary>
		public string Status { get; private set; }

		public void Show(Context context, string status = null, int progress = -1, TimeSpan? timeout = null, Action clickCallback = null)
		{
			Status = status ?? string.Empty;
			_clickCallback = clickCallback;
			Console.WriteLine("[HUD] " + Status + (progress >= 0 ? " " + progress + "%" : string.Empty));
		}

		public void Dismiss(Context context = null)
		{
			Status = null;
			_clickCallback = null;
		}

		/// <summary>
		/// The user taps the HUD.
		/// </summary>
		public void Tap() => _clickCallback?.Invoke();
	}
}
