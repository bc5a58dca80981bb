/*
 * Re-encodes an image as JPEG at one quality, shrinking both sides by 0.8 per try until the
 * encoded bytes fit maxBytes, and returns the first stream that fits; the caller owns and disposes
 * it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Prinetor.Windows.Shared.Helpers
{
    public static class ImageHelper
    {
        /// <summary>
        /// Re-encodes an image as JPEG at the given quality, scaling it down until it fits in
        /// maxBytes.
        /// </summary>
        public static MemoryStream ResizeImage(Stream imageStream, int maxBytes, int quality)
        {
            using (var original = Image.FromStream(imageStream))
            {
                var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);

                double scale = 1.0;
                while (true)
                {
                    // Max keeps each side at least one pixel; a 1000-pixel width at scale 0.8³ =
                    // 0.512 gives 512.
                    int width = Math.Max(1, (int)(original.Width * scale));
                    int height = Math.Max(1, (int)(original.Height * scale));
                    using (var resized = new Bitmap(original, width, height))
                    {
                        var output = new MemoryStream();
                        resized.Save(output, encoder, parameters);
                        // Stopping at 1×1 ends the loop even when nothing fits, so the returned
                        // stream can then exceed maxBytes.
                        if (output.Length <= maxBytes || (width == 1 && height == 1))
                        {
                            // Rewound so the caller reads from the first byte.
                            output.Position = 0;
                            return output;
                        }
                        output.Dispose();
                    }
                    // Area, and so roughly size, falls with the square of the scale.
                    scale *= 0.8;
                }
            }
        }
    }
}
