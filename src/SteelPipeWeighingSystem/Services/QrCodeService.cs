/*
 * Turns text into QR code bitmaps using QRCoder at error-correction level M, with black on white
 * unless other colours are given. GenerateQrCode sizes the image by pixels per module.
 * GenerateQrCodeFixedSize works out the module size from a target edge length and rescales the
 * result when integer division misses that length. SaveQrCodeToFile writes the fixed-size image as
 * PNG. Null or empty content is encoded as a single space, and callers own and must dispose any
 * bitmap returned.
 */
using System;
using QRCoder;
using System.Drawing;
using System.Drawing.Imaging;

namespace SteelPipeWeighingSystem.Services;

/// <summary>
/// 二维码生成辅助类：调用第三方 QRCoder 库
/// </summary>
public class QrCodeService
{
    /// <summary>
    /// 生成二维码图片
    /// </summary>
    /// <param name="content">二维码内容</param>
    /// <param name="pixelsPerModule">每个模块像素数</param>
    /// <param name="darkColor">深色模块颜色</param>
    /// <param name="lightColor">浅色模块颜色</param>
    /// <returns>生成的 Bitmap 图片对象</returns>
    public static Bitmap GenerateQrCode(string content, int pixelsPerModule = 10, Color? darkColor = null, Color? lightColor = null)
    {
        if (string.IsNullOrEmpty(content))
        {
            content = " "; // 防止空Content导致空码
        }

        using var qrGenerator = new QRCodeGenerator();
        var qrCodeData = qrGenerator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        var qrCode = new QRCode(qrCodeData);
        // The final true asks QRCoder to draw the quiet zone, so the bitmap is larger than the
        // data modules alone.
        return qrCode.GetGraphic(pixelsPerModule, darkColor ?? Color.Black, lightColor ?? Color.White, true);
    }

    /// <summary>
    /// 生成二维码并按目标像素缩放
    /// </summary>
    public static Bitmap GenerateQrCodeFixedSize(string content, int sizePx, Color? darkColor = null, Color? lightColor = null)
    {
        if (string.IsNullOrEmpty(content))
        {
            content = " ";
        }

        using var qrGenerator = new QRCodeGenerator();
        var qrCodeData = qrGenerator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        int modules = qrCodeData.ModuleMatrix.Count;
        // Integer division rounds down, so the image is usually short of the target. For example,
        // 300 / 33 modules = 9 px. When sizePx is smaller than the module count, this is clamped
        // to 1 px and the image comes out larger than requested, to be scaled down below.
        int pxPer = Math.Max(1, sizePx / modules);
        var qrCode = new QRCode(qrCodeData);
        var bmp = qrCode.GetGraphic(pxPer, darkColor ?? Color.Black, lightColor ?? Color.White, true);
        // Only a bitmap whose size differs from sizePx is redrawn, and bicubic interpolation
        // softens module edges.
        if (bmp.Width != sizePx || bmp.Height != sizePx)
        {
            // 二次缩放到指定像素，保持边缘平滑
            var result = new Bitmap(sizePx, sizePx);
            using var g = Graphics.FromImage(result);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(bmp, 0, 0, sizePx, sizePx);
            // The intermediate bitmap is disposed here because only the rescaled copy is returned.
            bmp.Dispose();
            return result;
        }
        return bmp;
    }

    /// <summary>
    /// 生成二维码并保存到文件
    /// </summary>
    /// <param name="content">二维码内容</param>
    /// <param name="filePath">保存路径</param>
    /// <param name="sizePx">二维码尺寸像素</param>
    public static void SaveQrCodeToFile(string content, string filePath, int sizePx = 300)
    {
        // The using statement disposes the bitmap once it has been written.
        using var bmp = GenerateQrCodeFixedSize(content, sizePx);
        bmp.Save(filePath, ImageFormat.Png);
    }
}
