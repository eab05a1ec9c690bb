// Stand-in for the Halide utility library: only the members the API calls.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Halide
{
    public static class Images
    {
        /// <summary>
        /// A new bitmap of the given size holding the image scaled; a height of 0 keeps the aspect ratio.
        /// The source image is left as it is.
        /// </summary>
        public static Image ResizeImage(Image image, int width, int height)
        {
            if (height <= 0)
            {
                height = Math.Max(1, (int)Math.Round((double)image.Height * width / image.Width));
            }
            Bitmap result = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(image, 0, 0, width, height);
            }
            return result;
        }
    }
}
