/*
 * A BackgroundWorker that holds one request of any reference type and passes it to DoWork when
 * started without arguments.
 */
using WinFileSearch.Requests;

namespace WinFileSearch;

internal class BackgroundRequestProcessor<TRequest> : BackgroundWorkerBase where TRequest : class
{
    private TRequest Request
    {
        get; init;
    }

    public BackgroundRequestProcessor(TRequest request) : base()
    {
        this.WorkerSupportsCancellation = true;
        this.WorkerReportsProgress = true;

        this.Request = request;
    }

    public override void RunWorkerAsync()
    {
        // Arrives as DoWorkEventArgs.Argument.
        base.RunWorkerAsync(this.Request);
    }
}
