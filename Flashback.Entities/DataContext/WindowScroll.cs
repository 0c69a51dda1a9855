namespace Flashback.Entities.DataContext
{
    using System.Globalization;

    /// <summary>
    /// Scroll position of a document window when it was captured, in pixels from the top-left
    /// corner of the document. Immutable.
    /// </summary>
    public class WindowScroll
    {
        public WindowScroll(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public double X { get; }

        public double Y { get; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}, {1}", this.X, this.Y);
        }
    }
}
