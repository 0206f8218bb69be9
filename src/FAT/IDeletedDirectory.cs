/*
 * A FAT deleted directory that fills itself through LoadContents, given a scanner, partition,
 * BackgroundWorker arguments, stream, boot sector and progress.
 */
using System.ComponentModel;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;

namespace WinFileSearch.FAT;

internal interface IDeletedDirectory : IDirectory, Interfaces.IDeletedDirectory
{
    public void LoadContents(DeviceScanner scanner, FatPartitionInfoBase partition, DoWorkEventArgs e, IPartitionStream partitionStream, BootSector bootSector, LoadingProgress loadingProgress);
}
