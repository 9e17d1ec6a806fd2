/*
 * WPF window whose constructor only loads the layout declared in its XAML.
 */
using System.Windows;

namespace LittleHelper
{
    public partial class FeeProposalWindow : Window, System.Windows.Markup.IComponentConnector
    {
        public FeeProposalWindow()
        {
            InitializeComponent();
        }
    }
}
