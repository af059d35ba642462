using _velreRia.ViewModels;
using _123Helpers;
using System.ComponentModel;
using System;
using Xamarin.Forms;

namespace _velreRia
{
    /// <summary>
    /// View counterpart of BaseContentPage with the same subscription and disposal rules, without
    /// the page styling.
    /// </summary>
    public class BaseContentView<T> : ContentView where T : BaseViewModel
    {
        private T _viewModel;

        public BaseContentView() : base()
        {
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            // Mirrors the detach below so a view removed and re-added keeps exactly one handler;
            // removing it first keeps one when the setter already added it.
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
                // Disposal happens on removal from the parent, so a view must not be re-added
                // after it has been detached.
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
                    BindingContext = null;
                }

            }
        }

        ~BaseContentView()
        {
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
                if (ViewModel != null)
                {
                    ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                }
                _viewModel = value;
                if (ViewModel != null)
                {
                    ViewModel.PropertyChanged += OnViewModelPropertyChanged;
                }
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
            // Marshals to the UI thread because view model properties may change on a background
            // thread.
            Device.BeginInvokeOnMainThread(() => OnViewModelPropertyChanged(propertyChangedEventArgs.PropertyName));
        }

        /// <summary>
        /// Called when a property has changed whilst on the main thread
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        protected virtual void OnViewModelPropertyChanged(string propertyName)
        {
        }
    }
}
