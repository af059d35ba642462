/*
 * Tests of the shared Forms views and the app's own views. Each view is built through OnMain, and
 * every change and read of a view's state goes through MainLoop.Main.Invoke, so it runs on that
 * same loop. Plain view models such as IntegerEntryViewModel are used directly, off the loop.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using _velreRia;
using _velreRia.ViewModels;
using _velreRia.Views;
using Android.App;
using Xamarin.Forms;
using Xunit;
using Application = Xamarin.Forms.Application;

namespace lorvaVia.Tests
{
	/// <summary>
	/// Pages, views and entries of the shared Forms library and the app, on the host's main loop.
	/// </summary>
	public class ViewTests
	{
		/// <summary>
		/// Creates on the main loop, under the app's styles (an application of its own when no app
		/// has started yet).
		/// </summary>
		static T OnMain<T>(Func<T> create)
		{
			FormsHost.Start();
			return MainLoop.Main.Invoke(() =>
			{
				// A started app's Application is kept with its resources; otherwise a bare one
				// carries the app's styles, so styled views can resolve them.
				if (Application.Current == null)
					Application.Current = new Application { Resources = _lorvaVia.AppStyles.Init() };
				return create();
			});
		}

		class CountingPage : BaseContentPage<BaseViewModel>
		{
			/// <summary>
			/// Counts calls to OnViewModelPropertyChanged; the test expects exactly one call for
			/// one property change.
			/// </summary>
			public int Changes;

			protected override void OnViewModelPropertyChanged(string propertyName) => Changes++;
		}

		class CountingView : BaseContentView<BaseViewModel>
		{
			public int Changes;

			protected override void OnViewModelPropertyChanged(string propertyName) => Changes++;
		}

		[Fact]
		public void PagesAndViewsHandleEachViewModelChangeOnceOnceTheyHaveAParent()
		{
			var model = new BaseViewModel();
			var page = OnMain(() => new CountingPage { ViewModel = model, Parent = new ContentPage() });
			var view = OnMain(() => new CountingView { ViewModel = model, Parent = new ContentView() });

			model.IsStarted = true;

			Assert.True(Wait.Until(() => page.Changes > 0 && view.Changes > 0));
			// An empty Invoke lets handler calls already queued on the main loop run first, so a
			// second, duplicate call would show in the counts below.
			MainLoop.Main.Invoke(() => { });
			Assert.Equal(1, page.Changes);
			Assert.Equal(1, view.Changes);
		}

		[Fact]
		public void EntriesShowZeroAndShowAndDropTheirErrorColour()
		{
			var integer = new IntegerEntryViewModel { Minimum = 0, Maximum = 100 };
			// A value of 0 must still show as "0", and the placeholder is built from Minimum and
			// Maximum as "0..100".
			integer.UpdateValue(0);
			Assert.Equal("0", integer.Text);
			Assert.Equal("0..100", integer.PlaceHolder);

			var entry = OnMain(() => new ExtendedEntry { TextColor = Color.Default });
			// A non-empty Error turns the text red; the empty Error below must bring back the
			// colour set before, Color.Default.
			MainLoop.Main.Invoke(() => entry.Error = "'x' is not a valid number");
			Assert.Equal(Color.Red, entry.TextColor);
			MainLoop.Main.Invoke(() => entry.Error = "");
			Assert.Equal(Color.Default, entry.TextColor);

			// The EntryError style alone must make the text red.
			var styled = OnMain(() => new Entry { Style = SharedStyles.GetStyle(SharedStylesEnum.EntryError) });
			Assert.Equal(Color.Red, styled.TextColor);
		}

		[Fact]
		public void DigitLabelKeepsItsDigitSizeWhenItsValueChanges()
		{
			var label = OnMain(() => new DigitLabel());

			MainLoop.Main.Invoke(() => label.Value = 3.25);

			// Setting the value 3.25 must leave every Label in the grid at the size of 28.
			Assert.All(((Grid)label.Content).Children.OfType<Label>(), digits => Assert.Equal(28, digits.FontSize));
		}

		[Fact]
		public void ActivityDotLightsAtOnceAndGoesOutAfterItsFade()
		{
			var dot = OnMain(() => new _lorvaVia.Views.ActivityBullitView());
			// Children[1] is the layer whose opacity shows the dot lit.
			double LitOpacity() => MainLoop.Main.Invoke(() => ((AbsoluteLayout)dot.Content).Children[1].Opacity);

			MainLoop.Main.Invoke(() =>
			{
				dot.Off();
				dot.FadeOn();
			});
			// FadeOn without a duration lights the dot at once, to full opacity 1.
			Assert.Equal(1, LitOpacity());

			MainLoop.Main.Invoke(() =>
			{
				dot.Off();
				dot.FadeOn(200);
				dot.Off();
			});
			// A 200 ms fade cut short by Off must end at opacity 0, so the test polls instead of
			// reading once.
			Assert.True(Wait.Until(() => LitOpacity() == 0));
		}

		[Fact]
		public void FieldLayoutFollowsItsItemsAfterASelection()
		{
			var items = new ObservableCollection<string> { "a" };
			var layout = OnMain(() => new FieldLayout { CreateViewForItem = item => new Label(), ItemsSource = items });

			MainLoop.Main.Invoke(() =>
			{
				layout.SelectedItem = "a";
				items.Add("b");
			});

			// With two items after the selection, the layout is expected to hold three children.
			Assert.Equal(3, layout.Children.Count);
		}
	}
}
