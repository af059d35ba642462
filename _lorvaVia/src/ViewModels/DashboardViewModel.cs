/*
 * Dashboard view model that adds three always-enabled commands, each showing a fixed informational
 * alert through AppViewModel: one about an uncalibrated state of charge, and one each about the
 * charge and discharge relay state. Connection tracking and model access come from BmsViewModel.
 */
using System;
using Xamarin.Forms;

namespace _lorvaVia.ViewModels
{
	public class DashboardViewModel : BmsViewModel
	{
		public DashboardViewModel(AppViewModel appViewModel) : base(appViewModel)
		{
		}

        Command _showNotCalibratedCommand;
        public Command ShowNotCalibratedCommand
        {
            get
            {
                // CanShowNotCalibrated always returns true, so this command is always enabled.
                return _showNotCalibratedCommand ??= new Command(OnShowNotCalibratedCommand, CanShowNotCalibrated);
            } 
        }        

        bool CanShowNotCalibrated(object parameter = null)
        {
            return true;
        }

        async void OnShowNotCalibratedCommand(object parameter = null)
        {
            // An empty second button text is passed, and the alert result is awaited but not used.
            await AppViewModel.AlertAsync("State of Charge not calibrated", "State of Charge is not calibrated yet, please charge the pack completely until this warning disappears.", "OK, got it!", "");
        }

        Command _showChargeRelayInfoCommand;
        public Command ShowChargeRelayInfoCommand
        {
            get
            {
                // Both relay commands share CanShowRelayInfo, which always returns true, so both
                // stay enabled.
                return _showChargeRelayInfoCommand ??= new Command(OnShowChargeRelayInfoCommand, CanShowRelayInfo);
            }
        }        
        
        bool CanShowRelayInfo(object parameter = null)
        {
            return true;
        }

        async void OnShowChargeRelayInfoCommand(object parameter = null)
        {
            await AppViewModel.AlertAsync("Relay charge state", "Charge relay position can be forced in settings.", "OK, got it!", "");
        }
        
        Command _showDischargeRelayInfoCommand;
        public Command ShowDischargeRelayInfoCommand
        {
            get
            {
                // Created lazily on first access, like the other commands, and cached in its
                // field.
                return _showDischargeRelayInfoCommand ??= new Command(OnShowDischargeRelayInfoCommand, CanShowRelayInfo);
            }
        }        
        
        async void OnShowDischargeRelayInfoCommand(object parameter = null)
        {
            // Points the user to the settings screen, where the discharge relay position can be
            // forced.
            await AppViewModel.AlertAsync("Relay discharge state", "Discharge relay position can be forced in settings.", "OK, got it!", "");
        }
    }
}
