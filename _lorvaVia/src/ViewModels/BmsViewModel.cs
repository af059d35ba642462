/*
 * Serves as the base for view models bound to the app's BMS model. The constructor subscribes to
 * the model's PropertyChanged, and each change is replayed on the UI thread to the virtual string
 * handler, which subclasses override to react to other properties. The base handler mirrors
 * Connected into the bindable IsConnected, and Start resynchronises it from the model.
 */
using System.ComponentModel;
using _velreRia.ViewModels;
using _lorvaVia.Service;
using Xamarin.Forms;

namespace _lorvaVia.ViewModels
{
	public class BmsViewModel : BaseViewModel
	{
		#region constructor

		public AppViewModel AppViewModel
		{
			get;
			protected set;
		}

		public Model.BMS BMS
		{
			get;
			protected set;
		}

		public BmsViewModel(AppViewModel app) 
		{
			AppViewModel = app;

			// With a null app no model is taken and no subscription is made.
			if (app != null)
			{
				BMS = app.BMS;
				BMS.PropertyChanged += OnBMSPropertyChanged;
			}
		}

		void OnBMSPropertyChanged(object sender,PropertyChangedEventArgs e)
		{
			// Posting to the main thread lets overrides set bound properties no matter which
			// thread raised the change.
			Device.BeginInvokeOnMainThread(() => OnBMSPropertyChanged(e.PropertyName));
		}

		protected virtual void OnBMSPropertyChanged(string property)
		{
			// Any other property name leaves IsConnected at its current value.
			IsConnected = property == nameof(BMS.Connected) ? BMS.Connected : IsConnected;
		}
		#endregion

		#region public properties	

		bool _isConnected;
		public bool IsConnected
		{
			get
			{
				return _isConnected;
			}
			set
			{
				SetProperty(ref _isConnected, value);
			}
		}

		#endregion

		#region overrides

		public override void Start()
		{
			base.Start();

			// Takes the model's current value so the flag is correct right after Start, not only
			// after the next change.
			IsConnected = BMS.Connected;
		}

		public override void Stop()
		{
			base.Stop();
		}

		protected void StartData()
		{
			// Data streaming is delegated to the model's service; these helpers give subclasses
			// shorthand access.
			BMS.Service.StartData();
		}

		protected void StopData()
		{
			BMS.Service.StopData();
		}

		#endregion
	}
}
