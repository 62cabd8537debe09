using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SteelPipeWeighingSystemWpf.Converters
{
    /// <summary>System.Drawing 位图转 WPF 图像源。</summary>
    public static class ImageConverters
    {
        /// <summary>
        /// 按像素复制成 96 DPI 的冻结 BitmapSource（一像素显示为一个单位），
        /// 复制后调用方可立即释放原位图。
        /// </summary>
        public static BitmapSource? ToBitmapSource(System.Drawing.Bitmap? bitmap)
        {
            if (bitmap == null) return null;
            var rect = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                var source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Bgra32, null,
                    data.Scan0, data.Stride * bitmap.Height, data.Stride);
                source.Freeze();
                return source;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}
