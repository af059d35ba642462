/*
 * Reports app version, build and emulator status, formats dates and times in device formats, and
 * compares the SDK major version.
 */
using System;

namespace _velreRia.Services
{
    public interface IVersionService
    {
        string Version { get; }

        string Build { get; }

        bool IsEmulator { get; }

        string ConvertToDeviceShortDateFormat(DateTime inputDateTime);

        string ConvertToDeviceTimeFormat(DateTime inputDateTime);

        bool IsSdkHigherThan(int majorVersion);
    }
}
