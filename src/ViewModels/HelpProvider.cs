using System.Windows;
using System.Windows.Input;

namespace WinFileSearch.ViewModels;

/// <summary>
/// A simple class that gets attached to the CommandBindings collection
/// of different controls.  When help is requested, the HelpProvider
/// shows the help dialog with a key combining
/// the type and name of the control.
/// </summary>
internal static class HelpProvider
{
    // We only react if the class of the control starts with this string
    private const string NamespacePrefix = "WinFileSearch.";

    #region Public methods...

    public static void Init()
    {
        // Registered at class level, so every FrameworkElement gets F1 handling without its own
        // binding; call this once.
        CommandManager.RegisterClassCommandBinding(typeof(FrameworkElement), new CommandBinding(ApplicationCommands.Help, Executed, CanExecute));
    }

    #endregion Public methods...

    #region Private methods...

    /// <summary>
    /// Determines whether the current element has help.  We do this by seeing
    /// whether the class of the element belongs to this application.
    /// </summary>
    private static void CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // If another binding has already enabled help, it is left as it is.
        if (e.CanExecute)
        {
            return;
        }
        if ((sender is not FrameworkElement element)
         || !(element.GetType().FullName?.StartsWith(NamespacePrefix) ?? false))
        {
            return;
        }
        e.CanExecute = true;
    }

    /// <summary>
    /// Invokes the help for the control.
    /// </summary>
    private static void Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Elements from other namespaces, framework controls included, fall through so the command
        // can keep routing.
        if ((sender is not FrameworkElement element)
         || !(element.GetType().FullName?.StartsWith(NamespacePrefix) ?? false))
        {
            return;
        }

        // The focused inner control's name is preferred; it falls back to the routed source, then
        // to null.
        var resourceName = e.OriginalSource is FrameworkElement originalSourceElement
                         ? originalSourceElement.Name
                         : e.Source is FrameworkElement sourceElement
                         ? sourceElement.Name
                         : null;
        App.Current.ShowHelpDlg(element.GetType().FullName + ": " + element.Name, resourceName, e.Parameter);
        // Marked handled so ancestors of the same kind do not open a second dialog.
        e.Handled = true;
    }

    #endregion Private methods...
}
