/*
 * Pairs a device-contents load request with the exception it raised, so the failure can be
 * reported against that request.
 */
using System;
using WinFileSearch.Requests;

namespace WinFileSearch.Errors;

internal class AddDeviceContentsError
{
    public LoadDeviceContentsRequest Request { get; init; }
    public Exception Error { get; init; }

    public AddDeviceContentsError(LoadDeviceContentsRequest request, Exception error)
    {
        Request = request;
        Error = error;
    }
}
