/*
 * Shows name/value pairs: SetProperties replaces the contents of the "properties" resource
 * collection with the given pairs sorted by key, and the filter lets every entry through.
 */
using System.Windows;
using System.Windows.Controls;

using WinFileSearch.ViewModels;

namespace WinFileSearch
{
    /// <summary>
    /// Interaction logic for PropertiesView.xaml
    /// </summary>
    public partial class PropertiesView : DockPanel
    {
        private PropertiesCollection PropertiesSource { get; set; }

        public PropertiesView()
        {
            this.InitializeComponent();

            this.PropertiesSource = (PropertiesCollection)this.Resources["properties"];
        }

        public void SetProperties(IReadOnlyDictionary<string, string> properties)
        {
            this.PropertiesSource.Clear();

            // Keys sort with the default string comparer, which follows the current culture; a
            // null dictionary throws here, after the list is already cleared.
            foreach (var property in properties.OrderBy(p => p.Key))
            {
                this.PropertiesSource.Add(property);
            }
        }

        private void PropertiesViewSource_Filter(object sender, System.Windows.Data.FilterEventArgs e)
        {
            e.Accepted = true;
        }
    }
}
