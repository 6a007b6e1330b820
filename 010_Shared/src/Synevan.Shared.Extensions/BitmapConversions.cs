/*
 * Converts a WPF BitmapSource into a GDI+ Bitmap by copying its pixels straight into a locked
 * 32-bit premultiplied ARGB buffer.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;

namespace Synevan.Shared.Extensions
{
    public static class BitmapConversions
    {
        public static Bitmap GetBitmap(this BitmapSource source)
        {
            Bitmap bmp = new Bitmap(
              source.PixelWidth,
              source.PixelHeight,
              PixelFormat.Format32bppPArgb);
            BitmapData data = bmp.LockBits(
              new Rectangle(System.Drawing.Point.Empty, bmp.Size),
              ImageLockMode.WriteOnly,
              PixelFormat.Format32bppPArgb);
            // Int32Rect.Empty copies the whole source. The buffer size is rows times stride, for
            // example 10 rows × 400 bytes = 4000.
            source.CopyPixels(
              System.Windows.Int32Rect.Empty,
              data.Scan0,
              data.Height * data.Stride,
              data.Stride);
            // The bits must be unlocked before the bitmap can be used or returned.
            bmp.UnlockBits(data);
            return bmp;
        }
    }
}
