/*
 * A network location path with free-form notes, both settable for binding.
 */
namespace WinFileSearch.ViewModels;

internal class NetLocationSetting
{
    public string Path { get; set; }
    public string Notes { get; set; }
}
