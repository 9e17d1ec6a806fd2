/*
 * A window whose content comes entirely from its XAML; the code-behind only runs
 * InitializeComponent and adds no behaviour of its own.
 */
using System.Data.SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Windows.Automation;

namespace LittleHelper.Prompts
{
    public partial class ProjectsPrompt : Window
    {
        public ProjectsPrompt()
        {
            InitializeComponent();
        }
    }
}
