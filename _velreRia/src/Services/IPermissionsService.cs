/*
 * Requests Bluetooth LE or location permissions; each call takes an alert service and returns
 * whether the request succeeded.
 */
using System.Threading.Tasks;

namespace _velreRia.Services
{
    public interface IPermissionsService
    {
        Task<bool> RequestBlePermissions(IAlertDialogService alertService);

        Task<bool> RequestLocationPermissions(IAlertDialogService alertService);
    }
}
