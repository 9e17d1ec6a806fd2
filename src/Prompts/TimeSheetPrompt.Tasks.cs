/*
 * Draws the task board from the loaded user entries. Every change rebuilds the whole canvas
 * through DrawTasks. Lines, rectangles, ellipses and connectors are added first and task boxes
 * last, so tasks sit above them. Adding or editing a task changes only the in-memory lists;
 * nothing is written until the save button stores all user entries.
 */
using LittleHelper.Scripts;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// The Tasks tab: the tasks of the user entries with the lines, rectangles, ellipses and connectors
    /// saved beside them, drawn on Task_Canvas; tasks are added or their text edited with TaskPrompt.
    /// </summary>
    public partial class TimeSheetPrompt
    {
        private void TasksTab_Loaded(object sender, RoutedEventArgs e)
        {
            // The tab works on the lists of the loaded entries, so saving the entries saves the tasks.
            taskInfoEntries = App._UserEntries.taskInfoEntries;
            lineInfoEntries = App._UserEntries.lineInfoEntries;
            DrawTasks();
        }

        /// <summary>
        /// A blank colour gives a transparent brush. Any other text is converted through
        /// ColorHex.FromHex.
        /// </summary>
        private static Brush ToBrush(string hex) =>
            string.IsNullOrWhiteSpace(hex) ? Brushes.Transparent : new SolidColorBrush(ColorHex.FromHex(hex));

        private void DrawTasks()
        {
            UserEntries entries = App._UserEntries;
            Task_Canvas.Children.Clear();
            foreach (LineInfo l in lineInfoEntries)
                Task_Canvas.Children.Add(new Line { X1 = l.StartX, Y1 = l.StartY, X2 = l.EndX, Y2 = l.EndY, Stroke = ToBrush(l.StrokeColor), StrokeThickness = l.StrokeThickness });
            // A null rectangle list is treated as empty.
            foreach (RectangleInfo r in entries.rectangleInfoEntries ?? new List<RectangleInfo>())
                Task_Canvas.Children.Add(new Rectangle { Width = r.Width, Height = r.Height, Stroke = ToBrush(r.StrokeColor), Fill = ToBrush(r.FillColor), StrokeThickness = r.StrokeThickness }.PlaceAt(Task_Canvas, r.X, r.Y));
            foreach (EllipseInfo o in entries.ellipseInfoEntries)
                Task_Canvas.Children.Add(new Ellipse { Width = o.Width, Height = o.Height, Stroke = ToBrush(o.StrokeColor), Fill = ToBrush(o.FillColor), StrokeThickness = o.StrokeThickness }.PlaceAt(Task_Canvas, o.X, o.Y));
            foreach (ConnectorInfo c in entries.connectorInfoEntries)
            {
                // Connectors are looked up by task id and join the two tasks' centres, so they
                // follow a moved task. A connector missing either end is not drawn. Example: a
                // task at (100, 40) of 160 by 80 gives the end point (180, 80).
                TaskInfo from = taskInfoEntries.Find(t => t.Id == c.SourceId), to = taskInfoEntries.Find(t => t.Id == c.TargetId);
                if (from != null && to != null)
                    Task_Canvas.Children.Add(new Line { X1 = from.X + from.Width / 2, Y1 = from.Y + from.Height / 2, X2 = to.X + to.Width / 2, Y2 = to.Y + to.Height / 2, Stroke = ToBrush(c.StrokeColor), StrokeThickness = c.StrokeThickness });
            }
            foreach (TaskInfo t in taskInfoEntries)
            {
                // The task is kept in Tag so the click handler can find the entry it edits.
                var border = new Border
                {
                    Width = t.Width, Height = t.Height, Tag = t, Background = ToBrush(t.BackgroundColor),
                    BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                    Child = new TextBlock { Text = t.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4), FontWeight = t.IsTitle ? FontWeights.Bold : FontWeights.Normal }
                };
                border.MouseLeftButtonDown += TaskBorder_MouseLeftButtonDown;
                Task_Canvas.Children.Add(border.PlaceAt(Task_Canvas, t.X, t.Y));
            }
        }

        /// <summary>
        /// A double-click on the canvas adds a task there; one on a task edits its text.
        /// </summary>
        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click acts, and the prompt opens with empty text for a new task.
            if (e.ClickCount != 2) return;
            var prompt = new TaskPrompt("") { Owner = this };
            if (prompt.ShowDialog() != true) return;
            Point at = e.GetPosition(Task_Canvas);
            // The clicked point becomes the task's top-left corner, with a default box of 160 by
            // 80.
            taskInfoEntries.Add(new TaskInfo { Text = prompt.Text, BackgroundColor = "#FFFFFFE0", Width = 160, Height = 80, X = at.X, Y = at.Y });
            DrawTasks();
        }

        private void TaskBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2) return;
            // Marked handled so the double-click doesn't bubble to the canvas handler and add a
            // new task under this one.
            e.Handled = true;
            var task = (TaskInfo)((Border)sender).Tag;
            var prompt = new TaskPrompt(task.Text) { Owner = this };
            if (prompt.ShowDialog() != true) return;
            // Only the text changes. Position, size and colour are kept.
            task.Text = prompt.Text;
            DrawTasks();
        }

        /// <summary>
        /// Saves all user entries. The task lists are the same objects the tab loaded, so task
        /// changes are saved with them.
        /// </summary>
        private void SaveTask_BTN_Click(object sender, RoutedEventArgs e) => App._SaveAndLoadHandler.SaveUserEntries(App.entriesSaveLocation);
    }
}
