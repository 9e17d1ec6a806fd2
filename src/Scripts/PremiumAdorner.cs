/*
 * Draws a small circular badge with a five-pointed star at the top-right corner of another
 * element. The constructor builds the canvas of ellipse and star once and registers it as the only
 * visual child, and ArrangeOverride just positions that canvas on each layout pass.
 */
#nullable disable
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LittleHelper.Scripts
{
    public class PremiumAdorner : Adorner
    {
        private const double BadgeSize = 13.5;
        private const double StarSize  =  8.25;
        private const double Offset    =  0;

        private readonly UIElement _child;

        public PremiumAdorner(UIElement adornedElement) : base(adornedElement)
        {
            // Lets clicks and hover reach the adorned element beneath the badge.
            IsHitTestVisible = false;

            var circle = new Ellipse
            {
                Width           = BadgeSize,
                Height          = BadgeSize,
                Fill            = new SolidColorBrush(Color.FromRgb(0x1A, 0x1E, 0x27)),
                Stroke          = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07)),
                StrokeThickness = 1.5
            };

            var star = new Path
            {
                Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07)),
                Data = BuildStarGeometry(StarSize / 2)
            };

            var canvas = new Canvas
            {
                Width           = BadgeSize,
                Height          = BadgeSize,
                IsHitTestVisible = false
            };

            canvas.Children.Add(circle);
            canvas.Children.Add(star);
            // Centres the star: (13.5 - 8.25) / 2 = 2.625 on each axis, since the star geometry
            // spans 2r = StarSize.
            Canvas.SetLeft(star, (BadgeSize - StarSize) / 2);
            Canvas.SetTop(star,  (BadgeSize - StarSize) / 2);

            _child = canvas;
            // Without this the canvas never joins the visual tree and never renders.
            AddVisualChild(_child);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _child;

        protected override Size ArrangeOverride(Size finalSize)
        {
            // For a 100-wide element x = 100 - 13.5 + 0 = 86.5, so the badge sits flush in the
            // top-right corner; a positive Offset would push it outward to the right and up.
            double x = finalSize.Width  - BadgeSize + Offset;
            double y =                    0        - Offset;
            _child.Arrange(new Rect(x, y, BadgeSize, BadgeSize));
            return finalSize;
        }

        private static Geometry BuildStarGeometry(double r)
        {
            double inner = r * 0.4;
            int    pts   = 5;

            var sg = new StreamGeometry();
            using (var ctx = sg.Open())
            {
                bool first = true;
                for (int i = 0; i < pts * 2; i++)
                {
                    // Ten points 36 degrees apart, starting straight up; even points use radius r
                    // and odd ones 0.4r, all around centre (r, r).
                    double angle = i * Math.PI / pts - Math.PI / 2;
                    double rad   = (i % 2 == 0) ? r : inner;
                    double px    = r + rad * Math.Cos(angle);
                    double py    = r + rad * Math.Sin(angle);
                    if (first) { ctx.BeginFigure(new Point(px, py), true, true); first = false; }
                    else       { ctx.LineTo(new Point(px, py), true, false); }
                }
            }
            // Frozen so the geometry is read-only and cheap to share.
            sg.Freeze();
            return sg;
        }
    }
}
