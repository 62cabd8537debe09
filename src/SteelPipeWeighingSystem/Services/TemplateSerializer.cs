/*
 * Converts label templates to indented JSON and back, keeping C# property names. Before saving,
 * each image field whose file can be read is embedded as a Base64 PNG scaled to at most 256 pixels
 * on its longest side, so the JSON holds the picture itself. Loading returns null instead of
 * throwing when the JSON cannot be read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystem.Services
{
    /// <summary>
    /// 标签模板序列化服务
    /// </summary>
    public class TemplateSerializer
    {
        /// <summary>
        /// The same options serve both directions, so names written by Serialize match what
        /// Deserialize expects.
        /// </summary>
        private static readonly JsonSerializerOptions _options = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = null // 保持PascalCase
        };

        /// <summary>
        /// 模板保存为JSON（将图片文件转为Base64存储，确保跨机器兼容）
        /// </summary>
        public static string Serialize(LabelTemplate template)
        {
            // This modifies the passed template: ImageData on every image field with a readable
            // file at its path is overwritten. A missing or unreadable file keeps the saved data.
            foreach (var field in template.Fields)
            {
                // 图片字段：读取文件转为Base64存入ImageData
                if (field.FieldType == LabelFieldType.Image && !string.IsNullOrEmpty(field.ImagePath))
                {
                    string data = LoadImageAsBase64(field.ImagePath);
                    // An empty result means the file was missing or could not be decoded, and the
                    // embedded data is left as it was.
                    if (data.Length > 0) field.ImageData = data;
                }
            }
            return JsonSerializer.Serialize(template, _options);
        }

        /// <summary>
        /// 从文件加载图片并转为Base64（缩放后至最长边256像素）
        /// </summary>
        private static string LoadImageAsBase64(string path)
        {
            try
            {
                if (!File.Exists(path)) return "";
                using var img = System.Drawing.Image.FromFile(path);
                // 缩放到最大256像素
                const int maxDim = 256;
                // Example: 1024x512 gives scale 0.25 and a 256x128 thumbnail; 100x50 keeps its
                // size because the scale is capped at 1.
                double scale = Math.Min(1.0, (double)maxDim / Math.Max(img.Width, img.Height));
                int w = Math.Max(1, (int)(img.Width * scale));
                int h = Math.Max(1, (int)(img.Height * scale));
                using var thumb = new System.Drawing.Bitmap(img, w, h);
                using var ms = new System.IO.MemoryStream();
                // Every source format is re-encoded as PNG.
                thumb.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
            catch { return ""; }
        }

        /// <summary>
        /// 从JSON反序列化为模板
        /// </summary>
        public static LabelTemplate? Deserialize(string json)
        {
            try
            {
                // Malformed JSON or mismatched types end in null; the JSON literal null also gives
                // null.
                return JsonSerializer.Deserialize<LabelTemplate>(json, _options);
            }
            catch
            {
                return null;
            }
        }
    }
}
