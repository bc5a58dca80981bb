/*
 * Checks that AdWorker.FormatAndSizeImageForAd turns a large image into a JPEG below 100000 bytes,
 * and that it rejects bytes that are no image with AdException.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Prinetor.Windows.Shared.Workers.Audit;
using Xunit;

namespace Prinetor.Windows.Tests
{
    public class AdWorkerImageTests
    {
        [Fact]
        public void A_large_image_comes_back_as_a_JPEG_under_100000_bytes()
        {
            // The fixed seed makes the noise, and so the PNG size, the same on every run.
            var random = new Random(1);
            var photo = new Bitmap(1200, 900);
            for (var x = 0; x < photo.Width; x++)
            {
                for (var y = 0; y < photo.Height; y++)
                {
                    photo.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                }
            }
            var png = new MemoryStream();
            photo.Save(png, ImageFormat.Png);
            // Random noise barely compresses, so 1,080,000 pixels give a PNG over a million bytes;
            // the input starts well above the limit.
            Assert.True(png.Length > 1000000);

            var bytes = AdWorker.FormatAndSizeImageForAd(png.ToArray());

            Assert.True(bytes.Length < 100000);
            Assert.Equal(ImageFormat.Jpeg, Image.FromStream(new MemoryStream(bytes)).RawFormat);
        }

        [Fact]
        public void Bytes_that_are_no_image_give_AdException()
        {
            // Five bytes that no image decoder accepts.
            Assert.Throws<AdException>(() => AdWorker.FormatAndSizeImageForAd(new byte[] { 1, 2, 3, 4, 5 }));
        }
    }
}
