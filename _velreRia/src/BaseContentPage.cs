using _velreRia.ViewModels;
using _123Helpers;
using System.ComponentModel;
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace _velreRia
{
    /// <summary>
    /// Base page that keeps a typed view model subscribed while the page has a parent and disposes
    /// the binding context once it is removed.
    /// </summary>
    public class BaseContentPage<T> : OrientationContentPage where T : BaseViewModel
    {
        private T _viewModel;

        public BaseContentPage() : base()
        {
            // Looks up the style in Application.Current.Resources, so styles must be registered
            // before any page is constructed.
            Style = SharedStyles.GetStyle(SharedStylesEnum.ContentPage);

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetLargeTitleDisplay(On<Xamarin.Forms.PlatformConfiguration.iOS>(), LargeTitleDisplayMode.Always);
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            // Subscribes again on re-parenting because the handler is removed when the parent is
            // cleared; removing it first keeps one handler when the setter already added it.
            if (Parent != null && ViewModel != null)
            {
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
            if (Parent == null)
            {
                if (ViewModel != null)
                {
                    ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                }
                // Disposes only the BindingContext, which may differ from ViewModel if a subclass
                // sets them separately.
                DisposeBindingContext();
            }
        }

        protected void DisposeBindingContext()
        {
            if (BindingContext != null)
            {
                if (BindingContext is IDisposable bc)
                {
                    bc.Dispose();
                    // Cleared only when it was disposable, so a non-disposable context stays
                    // attached.
                    BindingContext = null;
                }

            }
        }

        ~BaseContentPage()
        {
            // The finalizer runs off the UI thread, so Dispose on the view model may be called
            // from a background thread.
            DisposeBindingContext();
        }

        public T ViewModel
        {
            get
            {
                return _viewModel;
            }

            set
            {
                // Unhook the old view model before replacing it so it stops raising callbacks into
                // this page.
                if (ViewModel != null)
                {
                    ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                }
                _viewModel = value;
                if (ViewModel != null)
                {
                    ViewModel.PropertyChanged += OnViewModelPropertyChanged;
                }
                // Called even when the value is null or unchanged.
                OnViewModelChanged(value);
            }
        }

        /// <summary>
        /// Called when a new viewmodel has been set
        /// </summary>
        /// <param name="vm">Vm.</param>
        protected virtual void OnViewModelChanged(T vm)
        {
        }

        /// <summary>
        /// Called when a property has changed which off the main thread
        /// Schedule actions to be performed in OnViewModelPropertyChanged(string) as required
        /// </summary>
        protected virtual void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // View model events may arrive on any thread; marshalling keeps the string overload on
            // the UI thread, after the event has returned.
            Device.BeginInvokeOnMainThread(() => OnViewModelPropertyChanged(propertyChangedEventArgs.PropertyName));
        }

        /// <summary>
        /// Called when a property has changed whilst on the main thread
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        protected virtual void OnViewModelPropertyChanged(string propertyName)
        {
        }

        /// <summary>
        /// Returns a label with a defined style
        /// </summary>
        protected Label GetCardTitleLabel(string title)
        {
            Label label = new Label
            {
                Text = title,
                Style = SharedStyles.GetStyle(SharedStylesEnum.CardTitle)
            };
            return label;
        }

        /// <summary>
        /// Returns a grid with rows which are proportionally sized
        /// </summary>
        protected Grid GetFrameGrid(int noRows)
        {
            // Single star column; every row is auto-sized, so noRows of zero or less gives a grid
            // with no rows.
            Grid gridLayout = new Grid
            {
                ColumnDefinitions =
                    {
                         new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)}
                    },
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            for (int i = 0; i < noRows; i++)
            {
                gridLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            }

            return gridLayout;
        }

        /// <summary>
        /// Returns a frame with a defined style
        /// </summary>
        protected Frame GetFrame(Layout<View> view)
        {
            Frame frame = new Frame
            {
                Style = SharedStyles.GetStyle(SharedStylesEnum.Frame),
                Content = view
            };
            return frame;
        }
    }
}
