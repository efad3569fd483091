using System.Windows;
using System.Windows.Controls;

namespace VirtualPanel_II
{
    /// <summary>
    /// Interaction logic for wndTemp.xaml
    /// </summary>
    public partial class wndTemp : Window
    {
        public wndTemp()
        {
            // Loads the XAML layout; named controls stay null until this runs.
            InitializeComponent();
        }
    }
}
