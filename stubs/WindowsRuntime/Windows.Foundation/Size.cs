// Stand-in of Windows.Foundation.Size.
namespace Windows.Foundation
{
    public struct Size
    {
        /// <summary>
        /// Negative sizes are kept here, whereas Windows' Size throws.
        /// </summary>
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }

        public double Height { get; set; }

        public override string ToString() => $"{Width},{Height}";
    }
}
