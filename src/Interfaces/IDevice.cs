/*
 * Storage device contract: a path, an optional sector size and total size, and a contents check.
 */
namespace WinFileSearch.Interfaces;

internal interface IDevice
{
    internal string Path { get; }
    internal uint? BytesPerSector { get; }
    internal ulong? Size { get; }

    internal bool HasContents();
}
