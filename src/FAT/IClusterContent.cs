/*
 * Marks FAT cluster content that can report whether it is in use.
 */
namespace WinFileSearch.FAT;

internal interface IClusterContent
{
    public bool IsUsed { get; }
}
