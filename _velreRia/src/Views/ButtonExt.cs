using Xamarin.Forms;
namespace _velreRia.Views
{
	/// <summary>
	/// My own version of Button that will support visibility and rendering effects
	/// </summary>
	public class ButtonExt : Button
	{
		/// <summary>
		/// Gets or sets the visibility of the button
		/// </summary>
		public ElementVisibility Visibility { get; set; } = ElementVisibility.Visible;

		/// <summary>
		/// Constructor
		/// </summary>
		public ButtonExt()
		{
			// Always turn off allcaps

			Effects.Add(Effect.Resolve("torvolio.ButtonNotAllCapsEffect"));
			// Both effects are resolved by name at runtime; the name must match the platform
			// registration.
			Effects.Add(Effect.Resolve("torvolio.ButtonPaddingEffect"));

		}
	}
}
