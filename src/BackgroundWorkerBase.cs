/*
 * Adds a parameterless start for workers that store their own argument.
 */
using System.ComponentModel;

namespace WinFileSearch;

internal abstract class BackgroundWorkerBase : BackgroundWorker
{
    public abstract void RunWorkerAsync();
}
