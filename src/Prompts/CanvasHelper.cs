/*
 * Sets an element's Canvas.Left and Canvas.Top attached properties and returns the same element,
 * so placement can be chained onto construction.
 */
using System.Windows.Controls;

namespace LittleHelper.Prompts
{
    internal static class CanvasHelper
    {
        public static T PlaceAt<T>(this T element, Canvas canvas, double left, double top) where T : System.Windows.UIElement
        {
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            return element;
        }
    }
}
