/*
 * Shows the connection state as two 30x30 images stacked in the same area. The disconnected image
 * is always underneath, and the connected image sits on top with its opacity animated. A change to
 * IsConnected, made in code or by a binding, reaches Update. Update fades the top image in over
 * 400 ms for true or out over 800 ms for false.
 */
using _123Helpers;
using Xamarin.Forms;

namespace _velreRia.Views
{
	public class ConnectionStatusView: ContentView
	{
		Image _dot;
		readonly string _connected = "connected.png";
		readonly string _disconnected = "disconnected.png";

		public ConnectionStatusView()
		{
			var halo = new Image
			{
				Aspect = Aspect.AspectFit,
				WidthRequest = 30,
				HeightRequest = 30,
				Source = _disconnected
			};

			_dot = new Image
				{
					Aspect = Aspect.AspectFit,
					WidthRequest = 30,
					HeightRequest = 30,
					Source = _connected
				};

			var layout = new AbsoluteLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			// The proportional rectangle (0,0,1,1) with AbsoluteLayoutFlags.All makes each image
			// fill the whole layout. The image added later draws on top.
			layout.Children.Add(halo,
								new Rectangle(0, 0, 1, 1),
								AbsoluteLayoutFlags.All);

			layout.Children.Add(_dot,
								new Rectangle(0, 0, 1, 1),
								AbsoluteLayoutFlags.All);


			Content = layout;

			if (BaseApp.ShowLayout)
				BackgroundColor = Color.FromRgba(0, 200, 0, 0.4);

			// Starts hidden to match the property's default of false. Setting false later is not a
			// change, so it would not fire the property-changed callback.
			_dot.Opacity = 0;
		}

		public void FadeOn()
		{
			_dot.FadeTo(1, 400, Easing.CubicInOut);
		}

		public void FadeOff()
		{
			_dot.FadeTo(0, 800, Easing.CubicInOut);
		}

		static void OnConnectedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			if (!(bindable is ConnectionStatusView view))
				return;

			view.Update((bool)newValue);
		}

		/// <summary>
		/// The propertyChanged callback runs only when the value actually changes, so bound updates
		/// reach Update through OnConnectedPropertyChanged.
		/// </summary>
		public static readonly BindableProperty IsConnectedProperty =
			BindableProperty.Create("IsConnected",
									typeof(bool),
									typeof(ConnectionStatusView),
									default(bool),
									BindingMode.OneWay,
									propertyChanged: OnConnectedPropertyChanged);

		public bool IsConnected
		{
			get => (bool)GetValue(IsConnectedProperty);
			set
			{
				SetValue(IsConnectedProperty, value);
				Update(value);
			}
		}

		/// <summary>
		/// FadeTo animates from the current opacity, so a fade called mid-animation continues from
		/// wherever it is.
		/// </summary>
		public void Update(bool newValue)
		{
			if (newValue)
				FadeOn();

			if (!newValue)
				FadeOff();
		}
	}
}
