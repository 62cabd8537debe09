/*
 * Renders text as 1D barcode bitmaps with ZXing's Windows-compatible writer, either with a
 * human-readable caption or as bare bars, and can write the captioned Code 128 form straight to a
 * PNG file. Both generators substitute "0" for null or empty content before encoding. A separate
 * helper appends an EAN-13 check digit to twelve-digit strings.
 */
using System.Drawing;
using System.Drawing.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.Windows.Compatibility;

namespace SteelPipeWeighingSystem.Services
{
    /// <summary>
    /// 本地条码生成服务
    /// 使用 ZXing.Net 在本地生成条码，
    /// 无需任何外部API，不依赖网络或在线服务。
    /// </summary>
    public class BarcodeService
    {
        /// <summary>
        /// 生成条码图像（默认 Code128，兼容性最好）
        /// </summary>
        /// <param name="content">条码内容（任意字符串）</param>
        /// <param name="width">图像宽度（像素）</param>
        /// <param name="height">图像高度（像素）</param>
        /// <param name="format">条码格式</param>
        /// <returns>Bitmap 图像</returns>
        public static Bitmap GenerateBarcode(
            string content,
            int width = 300,
            int height = 80,
            BarcodeFormat format = BarcodeFormat.CODE_128)
        {
            // Null or empty content becomes "0", so the writer always has something to encode.
            if (string.IsNullOrEmpty(content))
                content = "0";

            // Width and height are passed through to ZXing as requested sizes, and the format is
            // chosen by the caller; content is not checked against that format here.
            var writer = new BarcodeWriter
            {
                Format = format,
                Options = new EncodingOptions
                {
                    Width = width,
                    Height = height,
                    Margin = 0,         // 零边距（使图片紧凑）
                    PureBarcode = false // 含文字标注
                }
            };

            return writer.Write(content);
        }

        /// <summary>
        /// 生成纯条码（无文字）
        /// </summary>
        public static Bitmap GenerateBarcodePure(
            string content,
            int width = 300,
            int height = 80)
        {
            if (string.IsNullOrEmpty(content))
                content = "0";

            // Code128：紧凑，1D条码
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions
                {
                    Width = width,
                    Height = height,
                    Margin = 0,
                    PureBarcode = true  // 无文字标注
                }
            };

            return writer.Write(content);
        }

        /// <summary>
        /// 生成条码并保存为 PNG 图片
        /// </summary>
        public static void SaveBarcodeToFile(string content, string filePath, int width = 400, int height = 100)
        {
            // The bitmap is disposed by the using declaration once it is saved, and the captioned
            // Code 128 format is always used whatever the content.
            using var bmp = GenerateBarcode(content, width, height, BarcodeFormat.CODE_128);
            bmp.Save(filePath, ImageFormat.Png);
        }

        /// <summary>
        /// 计算 EAN-13 校验位（仅当输入为12位数字时按标准算法补全校验位，否则原样返回）
        /// </summary>
        public static string CalculateEan13CheckDigit(string code12)
        {
            // Any input that is not exactly twelve characters or does not parse as a long comes
            // back unchanged, with no check digit.
            if (code12.Length != 12 || !long.TryParse(code12, out _))
                return code12;

            int sum = 0;
            for (int i = 0; i < 12; i++)
            {
                int digit = code12[i] - '0';
                // Even indexes (the 1st, 3rd, … digits) have weight 1 and odd indexes have weight
                // 3.
                sum += (i % 2 == 0) ? digit : digit * 3;
            }
            // Example: for 400638133393 the weighted sum is 89, so the check is (10 − 9) % 10 = 1
            // and the result is 4006381333931; the outer % 10 turns a remainder of 0 into check 0
            // rather than 10.
            int check = (10 - (sum % 10)) % 10;
            return code12 + check;
        }
    }
}
