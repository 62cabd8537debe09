/*
 * Tests that a LabelTemplate survives a serialize and deserialize round trip, keeping its settings
 * and field layout, turning a readable image file into shrunk PNG data, and keeping stored image
 * data when the file is absent. Malformed JSON, or the JSON literal null, must come back as null.
 */
using System.Drawing;
using System.Drawing.Imaging;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;
using Xunit;

namespace SteelPipeWeighingSystem.Tests;

public class TemplateSerializerTests
{
    [Fact]
    public void RoundTrip_TurnsImageFileIntoImageData_AndKeepsSavedDataWhenTheFileIsMissing()
    {
        // A fresh temporary folder keeps the test files apart, and the finally block removes it
        // even when an assertion fails.
        string dir = Directory.CreateTempSubdirectory("spws-tpl-").FullName;
        try
        {
            string png = Path.Combine(dir, "logo.png");
            // A 1024 by 512 image has a 2:1 ratio, so scaling its longest side to 256 gives 256 by
            // 128.
            using (var bmp = new Bitmap(1024, 512))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Red);
                bmp.Save(png, ImageFormat.Png);
            }
            var t = LabelTemplate.CreateDefault();
            t.Fields.Single(f => f.Name == "CompanyLogo").ImagePath = png;
            // No file is ever written at this path, so the saved "old" data must survive the round
            // trip.
            t.Fields.Add(new LabelField { Name = "Missing", FieldType = LabelFieldType.Image, ImagePath = Path.Combine(dir, "none.png"), ImageData = "old" });

            var back = TemplateSerializer.Deserialize(TemplateSerializer.Serialize(t))!;
            Assert.Equal((t.Name, t.LabelWidth, t.BorderWidth, t.Fields.Count), (back.Name, back.LabelWidth, back.BorderWidth, back.Fields.Count));
            var qr = back.Fields.Single(f => f.Name == "QrCode");
            Assert.Equal((LabelFieldType.QrCode, "QrCode", 78f, 17f), (qr.FieldType, qr.DataBinding, qr.X, qr.Width));

            // 图片缩到最长边 256 像素，存为 PNG 的 Base64
            var logo = back.Fields.Single(f => f.Name == "CompanyLogo");
            using (var img = Image.FromStream(new MemoryStream(Convert.FromBase64String(logo.ImageData))))
            {
                Assert.Equal(new Size(256, 128), img.Size);
                Assert.Equal(ImageFormat.Png.Guid, img.RawFormat.Guid);
            }
            Assert.Equal("old", back.Fields.Single(f => f.Name == "Missing").ImageData); // 别的机器上带来的图片数据不丢
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Deserialize_BadJsonGivesNull()
    {
        Assert.Null(TemplateSerializer.Deserialize("{ not json"));
        // This is valid JSON but holds no object, so the result is still null.
        Assert.Null(TemplateSerializer.Deserialize("null"));
    }
}
