using System.Windows;
using System.Windows.Controls;

namespace Docker.WPF
{
    /// <summary>
    /// Interaction logic for PowerShellBox.xaml
    /// </summary>
    public partial class PowerShellBox : UserControl
    {
        /// <summary>
        /// Only loads the XAML, which declares no content.
        /// </summary>
        public PowerShellBox()
        {
            InitializeComponent();
        }
    }
}
