// Stand-in for Sharpnado.Tabs and Sharpnado.Shades: plain Forms layouts for the tab host and the
// view switcher; no custom rendering.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Sharpnado.Shades
{
	public static class Initializer
	{
		public static void Initialize()
		{
		}
	}
}

namespace Sharpnado.Tabs
{
	public static class Initializer
	{
		public static void Initialize()
		{
		}
	}

	/// <summary>
	/// Shows only the child at SelectedIndex.
	/// </summary>
	public class ViewSwitcher : Grid
	{
		public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(ViewSwitcher), -1,
			propertyChanged: (bindable, oldValue, newValue) => ((ViewSwitcher)bindable).ShowSelected());

		public bool Animate { get; set; }

		public int SelectedIndex
		{
			get => (int)GetValue(SelectedIndexProperty);
			set => SetValue(SelectedIndexProperty, value);
		}

		protected override void OnChildAdded(Element child)
		{
			base.OnChildAdded(child);
			ShowSelected();
		}

		void ShowSelected()
		{
			for (int i = 0; i < Children.Count; i++)
				Children[i].IsVisible = i == SelectedIndex;
		}
	}

	public class UnderlinedTabItem : ContentView
	{
		public string Label { get; set; }
		public Color UnselectedLabelColor { get; set; }
		public Color SelectedTabColor { get; set; }
	}

	/// <summary>
	/// A row of tabs; a change of SelectedIndex raises SelectedTabIndexChanged.
	/// </summary>
	public class TabHostView : StackLayout
	{
		public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(TabHostView), -1,
			propertyChanged: (bindable, oldValue, newValue) => ((TabHostView)bindable).SelectedTabIndexChanged?.Invoke(bindable, EventArgs.Empty));

		public TabHostView()
		{
			Orientation = StackOrientation.Horizontal;
		}

		public event EventHandler SelectedTabIndexChanged;

		public IList<View> Tabs => Children;

		public int SelectedIndex
		{
			get => (int)GetValue(SelectedIndexProperty);
			set => SetValue(SelectedIndexProperty, value);
		}
	}
}
