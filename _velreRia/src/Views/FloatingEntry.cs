using Xamarin.Forms;

namespace _velreRia.Views
{
	/// <summary>
	/// An entry with the placeholder colour the platform shows while it has focus.
	/// </summary>
	public class FloatingEntry : Entry
	{
		public Color ActivePlaceholderColor { get; set; }
	}
}
