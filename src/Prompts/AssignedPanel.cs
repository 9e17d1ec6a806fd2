using System.Windows.Controls;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// The team assignments panel of the timesheet hub: inbox, outbox, returned items and withdrawn notices.
    /// </summary>
    public class AssignedPanel : UserControl
    {
    }
}
