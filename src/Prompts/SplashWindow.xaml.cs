/*
 * Splash window the user can drag by holding the left mouse button anywhere over it; DragMove runs
 * after the base handler.
 */
using System.Windows;
using System.Windows.Input;

namespace LittleHelper.Prompts
{
    public partial class SplashWindow
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        public SplashWindow()
        {
            InitializeComponent();
        }
    }
}
