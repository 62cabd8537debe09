using System.Drawing;
using System.Text.RegularExpressions;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;
using Xunit;

namespace SteelPipeWeighingSystem.Tests;

public class CodeGeneratorServiceTests
{
    private static SteelPipeRecord Rec() => new()
    {
        ProductId = 7, ProductName = "焊接钢管", Specification = "DN100", BatchNo = "202503010012", SerialNo = "202503010830150034"
    };

    [Fact]
    public void BatchAndSerialNumbers_FromFormatsAndDatabaseSequence()
    {
        using var t = new TempDb();
        string today = DateTime.Now.ToString("yyyyMMdd");
        Assert.Equal($"B{today}-001", CodeGeneratorService.GenerateBatchNo(t.Db, "B{yyyyMMdd}-{seq:3}"));
        Assert.Equal($"B{today}-002", CodeGeneratorService.GenerateBatchNo(t.Db, "B{yyyyMMdd}-{seq:3}"));
        Assert.Equal($"{today}0003", CodeGeneratorService.GenerateBatchNo(t.Db));

        var s1 = CodeGeneratorService.GenerateSerialNo(t.Db, "{yyyy}-{MM}-{dd}/{seq:5}");
        var s2 = CodeGeneratorService.GenerateSerialNo(t.Db, "{yyyy}-{MM}-{dd}/{seq:5}");
        Assert.Matches($@"^{DateTime.Now:yyyy-MM-dd}/\d{{5}}$", s1);
        Assert.True(int.Parse(s2[^5..]) == int.Parse(s1[^5..]) + 1, $"{s1} then {s2}");
        Assert.Matches(@"^\d{14}\d{4}$", CodeGeneratorService.GenerateSerialNo(t.Db));
    }

    [Fact]
    public void Barcode_Rules0To2_AsciiOnly_AndRandomEan13()
    {
        var s = new SystemSettings();
        var r = Rec();
        s.BarcodeRule = 0; Assert.Equal(r.SerialNo, CodeGeneratorService.GenerateBarcode(s, r));
        s.BarcodeRule = 1; Assert.Equal(r.BatchNo + r.SerialNo, CodeGeneratorService.GenerateBarcode(s, r));
        s.BarcodeRule = 2; Assert.Equal("P7-202503010012", CodeGeneratorService.GenerateBarcode(s, r));

        s.BarcodeRule = 0;
        r.SerialNo = "编号A12"; Assert.Equal("A12", CodeGeneratorService.GenerateBarcode(s, r));
        r.SerialNo = "编号"; Assert.Equal(r.BatchNo, CodeGeneratorService.GenerateBarcode(s, r));

        string ean = CodeGeneratorService.GenerateBarcode();
        Assert.Matches(@"^\d{13}$", ean);
        Assert.Equal(ean, BarcodeService.CalculateEan13CheckDigit(ean[..12]));
    }

    [Fact]
    public void QrCode_Rules0To4_WithPrefixAndLookupModes()
    {
        var s = new SystemSettings { QrCodeUrlPrefix = "http://127.0.0.1:1/web/query.aspx?code=", QrLookupMode = 0, LookupPort = 8099 };
        var r = Rec();
        string Qr(int rule, string lang = "") { s.QrCodeRule = rule; return CodeGeneratorService.GenerateQrCode(s, r, lang); }

        Assert.Equal(r.SerialNo, Qr(0));
        Assert.Equal(r.BatchNo + r.SerialNo, Qr(1));
        Assert.Matches("^[0-9a-f]{32}$", Qr(2));
        Assert.NotEqual(Qr(2), Qr(2));
        Assert.Equal("焊接钢管|DN100|202503010012", Qr(3));
        // 规则 4，本机直连：http://本机IP:查询端口/q?c=批号
        Assert.Matches(@"^http://\d+\.\d+\.\d+\.\d+:8099/q\?c=202503010012$", Qr(4));

        s.QrLookupMode = 1; // URL 前缀模式，按语言改写 query.aspx
        Assert.Equal("http://127.0.0.1:1/web/query.aspx?code=" + r.SerialNo, Qr(0));
        Assert.Equal("http://127.0.0.1:1/web/query_en.aspx?code=" + r.SerialNo, Qr(0, "en"));
        Assert.Equal("http://127.0.0.1:1/web/query_en.aspx?code=202503010012", Qr(4, "en"));
        s.QrCodeUrlPrefix = "http://example.com/q?c=";
        Assert.Equal(r.SerialNo, Qr(0));
        Assert.StartsWith("http://", Qr(4));
        Assert.EndsWith(":8099/q?c=202503010012", Qr(4));
    }

    [Fact]
    public void QrAndBarcodeImages_HaveTheAskedSize()
    {
        using (var qr = QrCodeService.GenerateQrCodeFixedSize("http://127.0.0.1:8088/q?c=202503010012", 300))
            Assert.Equal(new Size(300, 300), qr.Size);
        using (var qr = QrCodeService.GenerateQrCode("", 4))
            Assert.True(qr.Width == qr.Height && qr.Width % 4 == 0 && qr.Width >= 21 * 4);
        using (var bc = BarcodeService.GenerateBarcode("202503010012", 300, 80))
            Assert.Equal(new Size(300, 80), bc.Size);
        using (var bc = BarcodeService.GenerateBarcodePure("P7-202503010012", 320, 60))
        {
            Assert.Equal(new Size(320, 60), bc.Size);
            Assert.Contains(Enumerable.Range(0, 320), x => bc.GetPixel(x, 30).ToArgb() == Color.Black.ToArgb());
        }
    }

    [Fact]
    public void Ean13CheckDigit()
    {
        Assert.Equal("4006381333931", BarcodeService.CalculateEan13CheckDigit("400638133393"));
        Assert.Equal("6901234567892", BarcodeService.CalculateEan13CheckDigit("690123456789"));
        Assert.Equal("0000000000000", BarcodeService.CalculateEan13CheckDigit("000000000000"));
        Assert.Equal("12345", BarcodeService.CalculateEan13CheckDigit("12345"));
        Assert.Equal("40063813339X", BarcodeService.CalculateEan13CheckDigit("40063813339X"));
    }
}
