/*
 * Preview window for a rendered label bitmap. It converts the bitmap to a WPF image source and
 * sizes the window to fit the image plus fixed chrome. When that would exceed 92% of the work
 * area, it shrinks the window proportionally and switches the image to uniform stretch.
 */
namespace SteelPipeWeighingSystemWpf.Windows
{
    using System;
    using System.Linq;
    using System.Drawing;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using SteelPipeWeighingSystemWpf.Converters;

    public partial class LabelPreviewWindow : Window
    {
        public LabelPreviewWindow(Bitmap? bmp)
        {
            InitializeComponent();
            // With no bitmap the window keeps its XAML size and shows an empty image.
            if (bmp == null) return;

            PreviewImage.Source = ImageConverters.ToBitmapSource(bmp);

            // 图片内容 = 标签本体 + 外留白 + 标题区 + 状态栏
            double contentW  = bmp.Width  + 84;
            // Example: an 800×600 bitmap gives a content size of 884×786.
            double contentH  = bmp.Height + 44 + 84 + 58;

            // 可用工作区
            var workArea = SystemParameters.WorkArea;
            double maxW = workArea.Width  * 0.92;
            double maxH = workArea.Height * 0.92;

            if (contentW > maxW || contentH > maxH)
            {
                // 按比例缩放窗口，图片同比缩小以保持完整性
                double scale = Math.Min(maxW / contentW, maxH / contentH);
                // Only the width is floored at 420 here; the height keeps the scaled value so it
                // stays within the work-area limit.
                Width  = Math.Max(420, contentW * scale);
                Height = contentH * scale;
                PreviewImage.Stretch = Stretch.Uniform;
            }
            else
            {
                // Small labels still get at least a 420×320 window, and Stretch.None shows the
                // image at its pixel size.
                Width  = Math.Max(420, contentW);
                Height = Math.Max(320, contentH);
                PreviewImage.Stretch = Stretch.None;
            }

            var owner = this.Owner;
            if (owner != null)
            {
                // Centres the window over the owner using the owner's current position and
                // rendered size.
                this.Left = owner.Left + (owner.ActualWidth  - this.Width)  / 2.0;
                this.Top  = owner.Top  + (owner.ActualHeight - this.Height) / 2.0;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
