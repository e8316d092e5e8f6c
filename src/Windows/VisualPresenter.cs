/*
 * A WPF element that displays whatever visuals are put into Children, reporting them to layout and
 * rendering through the VisualChildrenCount and GetVisualChild overrides.
 */
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace PdfSharp.Windows
{

    public class VisualPresenter : FrameworkElement
    {
        private readonly VisualCollection _children;

        public VisualPresenter()
        {
            // Passing this element as the parent makes visuals added to the collection become its
            // visual children.
            _children = new VisualCollection(this);
        }

        protected override int VisualChildrenCount
        {
            get
            {
                return _children.Count;
            }
        }

        protected override Visual GetVisualChild(int index)
        {
            // Indices outside zero to Count minus one throw rather than returning null.
            if (index < 0 || index >= _children.Count)
            {
                throw new System.ArgumentOutOfRangeException("index");
            }
            return _children[index];
        }

        //this defines the name of the VisualCollection in the XAML
        public VisualCollection Children
        {
            get
            {
                return _children;
            }
        }

    }
}
