using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace AppInfoRelay
{
    public static class BitmapHelper
    {
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        // Takes over the HBITMAP from Bitmap.GetHbitmap and frees it once the BitmapSource is made.
        public static BitmapSource ToBitmapSource(IntPtr hBitmap)
        {
            try
            {
                return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                // The BitmapSource keeps its own pixel copy, so the handle is deleted here, and
                // even when creation throws.
                DeleteObject(hBitmap);
            }
        }
    }
}
