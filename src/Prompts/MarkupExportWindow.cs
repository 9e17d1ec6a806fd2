using System;
using System.Collections.Generic;

namespace LittleHelper.Prompts
{
    /// <summary>One vertex of a markup polygon or polyline.</summary>
    public class MarkupPoint
    {
        public double X { get; set; }
        public double Y { get; set; }

        public MarkupPoint(double x, double y) { X = x; Y = y; }
        /// <summary>
        /// Four decimal places keep summaries short. For example, 1.23456 prints as 1.2346.
        /// </summary>
        public override string ToString() => $"({X:F4}, {Y:F4})";
    }

    /// <summary>
    /// A single markup annotation and its metadata fields.
    /// </summary>
    public class MarkupRow
    {
        /// <summary>Shape / annotation type.</summary>
        public string Type { get; set; }
        /// <summary>Annotation subject line.</summary>
        public string Subject { get; set; }
        /// <summary>Free-text comment or body of the annotation.</summary>
        public string Comment { get; set; }
        /// <summary>Layer the annotation belongs to.</summary>
        public string Layer { get; set; }
        public string Page { get; set; }
        public string Colour { get; set; }
        public string AreaLen { get; set; }
        /// <summary>Author / annotation creator.</summary>
        public string Author { get; set; }
        public string Date { get; set; }
        public double TextRotation { get; set; }

        /// <summary>List of vertices for polygon and polyline markups.</summary>
        public List<MarkupPoint> Vertices { get; set; } = new List<MarkupPoint>();

        /// <summary>Number of vertices in <see cref="Vertices"/>.</summary>
        public int PointCount => Vertices?.Count ?? 0;

        /// <summary>Human-readable one-liner: point count and first/last co-ordinate.</summary>
        public string VertexSummary => PointCount == 0 ? "—"
            : $"{PointCount} pts  {Vertices[0]}…{Vertices[PointCount - 1]}";

        /// <summary>
        /// The Area/Length column: a polygon's area or a polyline's length, from its vertices in
        /// the scaled units; blank for other types.
        /// </summary>
        public static string MeasureAreaLen(string type, List<MarkupPoint> vertices)
        {
            double sum = 0;
            if (type == "Polygon")
            {
                // Shoelace formula over the closed outline.
                for (int i = 0; i < vertices.Count; i++)
                {
                    MarkupPoint a = vertices[i];
                    MarkupPoint b = vertices[(i + 1) % vertices.Count];
                    sum += a.X * b.Y - b.X * a.Y;
                }
                return (Math.Abs(sum) / 2.0).ToString("F4");
            }
            if (type == "PolyLine")
            {
                for (int i = 1; i < vertices.Count; i++)
                {
                    double dx = vertices[i].X - vertices[i - 1].X;
                    double dy = vertices[i].Y - vertices[i - 1].Y;
                    sum += Math.Sqrt(dx * dx + dy * dy);
                }
                return sum.ToString("F4");
            }
            return "";
        }
    }

    /// <summary>Simple wrapper for a selectable subject entry.</summary>
    public class SubjectItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>Display text shown next to the checkbox.</summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// New items start selected until the user unticks them.
        /// </summary>
        private bool _isSelected = true;
        /// <summary>Whether this subject is selected (checkbox state).</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The change is raised on every set, even when the value is the same.
                _isSelected = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>Raised when <see cref="IsSelected"/> changes so WPF data-binding can refresh.</summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>Item bound to a markup preview list.</summary>
    public class MarkupPreviewItem
    {
        /// <summary>
        /// Icon and the other preview fields are plain strings; no format is enforced here.
        /// </summary>
        public string Icon { get; set; }
        /// <summary>Primary label.</summary>
        public string Label { get; set; }
        /// <summary>Secondary label.</summary>
        public string SubLabel { get; set; }
        /// <summary>Badge text showing the annotation type.</summary>
        public string TypeTag { get; set; }
        /// <summary>Background colour for the <see cref="TypeTag"/> badge.</summary>
        public string TagBg { get; set; }
    }
}
