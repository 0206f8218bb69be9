/*
 * A BackgroundWorker that holds a LoadDriveRequest and passes it to DoWork when started without
 * arguments.
 */
using WinFileSearch.Requests;

namespace WinFileSearch;

internal class BackgroundLoadDriveWorker : BackgroundWorkerBase
{
    private LoadDriveRequest Request
    {
        get; init;
    }

    public BackgroundLoadDriveWorker(LoadDriveRequest request) : base()
    {
        this.WorkerSupportsCancellation = true;
        this.WorkerReportsProgress = true;

        this.Request = request;
    }

    public override void RunWorkerAsync()
    {
        // The stored request becomes DoWorkEventArgs.Argument.
        base.RunWorkerAsync(this.Request);
    }
}
