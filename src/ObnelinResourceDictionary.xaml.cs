/*
 * Code-behind for a WPF resource dictionary defined in XAML; the constructor does nothing beyond
 * loading that markup through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;

namespace ScanfieldManager
{
    /// <summary>
    /// Interaction logic for ObnelinResourceDictionary.xaml
    /// </summary>
    public partial class ObnelinResourceDictionary : ResourceDictionary
    {
        public ObnelinResourceDictionary()
        {
            InitializeComponent();
        }
    }
}
