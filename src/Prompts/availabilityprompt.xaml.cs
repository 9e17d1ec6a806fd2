/*
 * A WPF window with a colour-cycling click handler for buttons and a Copy action that puts an
 * image of SnapshotPanel on the clipboard. Copy drops keyboard focus, then queues the capture on
 * the dispatcher at Render priority. The capture draws the panel through a VisualBrush into a 96
 * DPI bitmap and leaves out its top 50 units. Cancel closes the window.
 */
using System;
using System.Windows.Controls;

namespace LittleHelper.Prompts
{
    public partial class availabilityPrompt : System.Windows.Window
    {
        public availabilityPrompt()
        {
            InitializeComponent();
        }
        public void Change_Colour_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var btn = sender as Button;
            // Brushes are compared by reference against the shared Brushes objects, so clicks
            // cycle White, BlueViolet, Yellow, Orange and back to White; a background set to any
            // other brush matches no branch and stays unchanged.
            if (btn.Background == System.Windows.Media.Brushes.White)
            {
                btn.Background = System.Windows.Media.Brushes.BlueViolet;
                btn.Foreground = System.Windows.Media.Brushes.White;
            }
            else if (btn.Background == System.Windows.Media.Brushes.BlueViolet)
            {
                btn.Background = System.Windows.Media.Brushes.Yellow;
                btn.Foreground = System.Windows.Media.Brushes.Black;
            }
            else if (btn.Background == System.Windows.Media.Brushes.Yellow)
            {
                btn.Background = System.Windows.Media.Brushes.Orange;
                btn.Foreground = System.Windows.Media.Brushes.Black;
            }
            else if (btn.Background == System.Windows.Media.Brushes.Orange)
            {
                btn.Background = System.Windows.Media.Brushes.White;
                btn.Foreground = System.Windows.Media.Brushes.Black;
            }
           
        }
        private void Copy_BTN_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Input.Keyboard.ClearFocus();

            // The capture is queued at Render priority, so it runs after pending layout and render
            // work rather than inside the click.
            Dispatcher.InvokeAsync(() =>
            {
                SnapshotPanel.UpdateLayout();

                double offsetX = 0;
                // The top 50 units are cut off: for a panel 400 high, the height becomes 350 and
                // the image starts at y = 50.
                double offsetY = 50;
                double width = SnapshotPanel.RenderSize.Width - offsetX;
                double height = SnapshotPanel.RenderSize.Height - offsetY;

                CaptureWithOffset(SnapshotPanel, offsetX, offsetY, width, height);

                System.Windows.MessageBox.Show("Image captured and copied to clipboard.");
            }, System.Windows.Threading.DispatcherPriority.Render);

        }
        private void CaptureWithOffset(System.Windows.FrameworkElement element, double offsetX, double offsetY, double width, double height)
        {
            if (element == null) return;
            // RenderTargetBitmap needs positive pixel sizes, so zero or negative sizes become 1.
            if (width <= 0) width = 1;
            if (height <= 0) height = 1;

            // Rounds up so a fractional size is not clipped; a width of 349.5 gives 350 pixels.
            int pixelWidth = (int)Math.Ceiling(width);

            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(pixelWidth, (int)Math.Ceiling(height), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

            var dv = new System.Windows.Media.DrawingVisual();
            using (var ctx = dv.RenderOpen())
            {
                var vb = new System.Windows.Media.VisualBrush(element)
                {
                    Stretch = System.Windows.Media.Stretch.None,
                    AlignmentX = System.Windows.Media.AlignmentX.Left,
                    AlignmentY = System.Windows.Media.AlignmentY.Top
                };

                // This translation shifts the brush content by the offset, so the region at the
                // offset starts at the bitmap origin.
                ctx.PushTransform(new System.Windows.Media.TranslateTransform(-offsetX, -offsetY));

                // The rectangle covers the whole element, and after the shift the bitmap's bounds
                // clip whatever lies outside the requested width and height.
                ctx.DrawRectangle(vb, null, new System.Windows.Rect(0, 0, element.RenderSize.Width, element.RenderSize.Height));
                ctx.Pop();
            }

            rtb.Render(dv);
            System.Windows.Clipboard.SetImage(rtb);
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
