/*
 * Attached property that toggles the star badge on any UIElement: each change is queued on the
 * element's dispatcher, which clears existing badges and adds one when the value is true.
 */
#nullable disable
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;

namespace LittleHelper.Scripts
{
    public static class PremiumBadge
    {
        public static readonly DependencyProperty ShowProperty =
            DependencyProperty.RegisterAttached(
                "Show", typeof(bool), typeof(PremiumBadge),
                new PropertyMetadata(false, OnShowChanged));

        public static bool GetShow(DependencyObject obj) => (bool)obj.GetValue(ShowProperty);
        public static void SetShow(DependencyObject obj, bool value) => obj.SetValue(ShowProperty, value);

        private static void OnShowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element) return;
            // Loaded priority gives the element time to join a tree with an adorner layer; if none
            // is found by then, nothing is shown.
            element.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                new System.Action(() => ApplyBadge(element, (bool)e.NewValue)));
        }

        private static void ApplyBadge(UIElement element, bool show)
        {
            var layer = AdornerLayer.GetAdornerLayer(element);
            if (layer == null) return;

            // Clearing first stops repeated true values from stacking badges; GetAdorners yields
            // null when there are none.
            foreach (var a in layer.GetAdorners(element) ?? System.Array.Empty<Adorner>())
                if (a is PremiumAdorner) layer.Remove(a);

            if (show)
                layer.Add(new PremiumAdorner(element));
        }
    }
}
