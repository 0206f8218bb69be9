namespace WinFileSearch.FAT;

/// <summary>
/// A parameter block of its own for a whole-disk scan, where the boot sector may come from a
/// damaged area.
/// </summary>
internal interface IBiosParameterBlockForDiskScan : IBiosParameterBlock
{
}
