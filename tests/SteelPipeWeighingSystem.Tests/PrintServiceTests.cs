/*
 * Renders labels from a record and template through PrintService into bitmaps, checks them pixel
 * by pixel in millimetre boxes, reads the QR code and barcode back with ZXing, and prints real
 * jobs to the CUPS PDF printer. The render tests pass a scale in pixels per millimetre, so a field
 * at X mm starts at pixel X × scale, and Ink and Decode use the same conversion. The print tests
 * first take a snapshot of the PDF folder and then print. WaitForPages then picks up the new PDF
 * and rasterises it at 5 px/mm, so the same mm-based checks work on the printed page.
 */
using System.Diagnostics;
using System.Drawing;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;
using Xunit;
using ZXing;

namespace SteelPipeWeighingSystem.Tests;

// The printing tests need the CUPS PDF printer that tests/run.sh sets up (named PDF, the default).
public class PrintServiceTests
{
    /// <summary>
    /// Every field a default template can bind to is filled, so each text, the QR code and the
    /// barcode have content; QrCode and Barcode are the exact strings the decode asserts expect
    /// back.
    /// </summary>
    private static SteelPipeRecord Record() => new()
    {
        ProductName = "低压流体输送用焊接钢管", Specification = "DN150×4.25×6000mm", SteelGrade = "Q235B",
        BatchNo = "202401020001", SerialNo = "SN20240102", Quantity = 19, Weight = 1234.56m,
        ProductionDate = new DateTime(2024, 1, 2), Team = "3班", Inspector = "王某某", ExecStandard = "GB/T 3091-2015",
        QrCode = "http://127.0.0.1:8088/q?c=202401020001", Barcode = "202401020001"
    };

    /// <summary>
    /// Single throws unless exactly one field has that name, so a renamed or duplicated default
    /// field fails the test here.
    /// </summary>
    private static LabelField Field(LabelTemplate t, string name) => t.Fields.Single(f => f.Name == name);

    // Share of non-white pixels in a box given in mm.
    private static double Ink(Bitmap bmp, float scale, float x, float y, float w, float h)
    {
        // Box edges are cut down to whole pixels: at scale 8 the box (60, 45, 35, 2) mm becomes
        // columns 480..759 and rows 360..375, 4480 pixels. The box must lie inside the bitmap,
        // because GetPixel throws for coordinates outside it.
        int x0 = (int)(x * scale), y0 = (int)(y * scale), x1 = (int)((x + w) * scale), y1 = (int)((y + h) * scale);
        int ink = 0;
        // A pixel with brightness below 0.75 counts as ink, so white and very light pixels do not.
        for (int i = x0; i < x1; i++)
            for (int j = y0; j < y1; j++)
                if (bmp.GetPixel(i, j).GetBrightness() < 0.75f) ink++;
        // Math.Max stops a box thinner than one pixel from dividing by zero; such a box reports 0.
        return (double)ink / Math.Max(1, (x1 - x0) * (y1 - y0));
    }

    private static string? Decode(Bitmap bmp, float scale, LabelField f, BarcodeFormat format)
    {
        // The field box grows by 2 mm on the left and right and by 1 mm at the top and bottom, so
        // a little white surrounds the code. It is then clipped to the bitmap, so a field near the
        // edge cannot push GetPixel out of range.
        var box = Rectangle.Intersect(new Rectangle((int)((f.X - 2) * scale), (int)((f.Y - 1) * scale),
            (int)((f.Width + 4) * scale), (int)((f.Height + 2) * scale)), new Rectangle(0, 0, bmp.Width, bmp.Height));
        // Each pixel's brightness (0..1) is scaled to a byte, row by row, giving the 8-bit grey
        // buffer that RGBLuminanceSource reads as Gray8.
        var gray = new byte[box.Width * box.Height];
        for (int j = 0; j < box.Height; j++)
            for (int i = 0; i < box.Width; i++)
                gray[j * box.Width + i] = (byte)(bmp.GetPixel(box.X + i, box.Y + j).GetBrightness() * 255);
        // Only the expected format is tried, so a QR code cannot be taken for the barcode.
        // TryHarder makes the reader spend more effort on each image.
        var reader = new BarcodeReaderGeneric { Options = { PossibleFormats = new[] { format }, TryHarder = true } };
        // Returns null when nothing decodes, which then fails the Assert.Equal against the
        // record's value.
        return reader.Decode(new RGBLuminanceSource(gray, box.Width, box.Height, RGBLuminanceSource.BitmapFormat.Gray8))?.Text;
    }

    [Fact]
    public void RenderLabel_DefaultTemplate_DrawsBorderTextsCodesAndLinesInPlace()
    {
        var t = LabelTemplate.CreateDefault();
        var r = Record();
        const float s = 8f;
        // At 8 px/mm an 800 × 464 bitmap means the default label is 100 × 58 mm.
        using var bmp = new PrintService(t, r, new SystemSettings()).RenderLabel(s);

        Assert.Equal(new Size(800, 464), bmp.Size);
        // Pixel (2, 200) is 0.25 mm in from the left edge, on the border, which must be red.
        var border = bmp.GetPixel(2, 200);
        Assert.True(border.R > 200 && border.G < 80 && border.B < 80);

        // Texts sit in their boxes; the gaps between rows and columns stay white.
        foreach (var name in new[] { "CompanyTitle", "Manufacturer", "ProductName", "BatchNo", "SerialNo", "Weight", "Team" })
        {
            var f = Field(t, name);
            // Over 3% ink means text really landed inside the field's own box rather than
            // somewhere else.
            Assert.True(Ink(bmp, s, f.X, f.Y, f.Width, f.Height) > 0.03, name);
        }
        // Zero means no pixel in this gap is darker than 0.75, so any text overflowing from a
        // neighbouring field fails.
        Assert.Equal(0, Ink(bmp, s, 60, 45, 35, 2));
        // A 0.8 mm strip is rows 80..85 at scale 8; it must be completely blank.
        Assert.Equal(0, Ink(bmp, s, 5, 10, 70, 0.8f));
        // Divider lines at Y 23.5 and 48, 94 mm wide from X 3; white just above them.
        Assert.True(Ink(bmp, s, 4, 23.3f, 92, 0.4f) > 0.2);
        // Each 0.4 mm box straddles its line: at scale 8, 47.8..48.2 mm is rows 382..384 and
        // 23.3..23.7 mm is rows 186..188. Over 20% ink means the line crosses most of the 92 mm
        // span.
        Assert.True(Ink(bmp, s, 4, 47.8f, 92, 0.4f) > 0.2);
        // Rows 180..183 (22.5..23.0 mm) must be blank, so the upper line does not reach above 23
        // mm.
        Assert.Equal(0, Ink(bmp, s, 4, 22.5f, 92, 0.5f));
        // The codes carry the record's QR and barcode contents.
        Assert.Equal(r.QrCode, Decode(bmp, s, Field(t, "QrCode"), BarcodeFormat.QR_CODE));
        Assert.Equal(r.Barcode, Decode(bmp, s, Field(t, "Barcode"), BarcodeFormat.CODE_128));
    }

    [Fact]
    public void RenderLabel_LeavesOutHiddenFields_AndPreprintedOnesOnlyInOverlayMode()
    {
        var t = LabelTemplate.CreateDefault();
        // CompanyTitle is marked preprinted and QrCode is hidden. The asserts show that preprinted
        // text still prints unless OverlayMode is set, while a hidden field never prints.
        Field(t, "CompanyTitle").IsPreprinted = true;
        Field(t, "QrCode").Visible = false;
        var title = Field(t, "CompanyTitle");
        var qr = Field(t, "QrCode");
        var ps = new PrintService(t, Record(), new SystemSettings());

        using (var normal = ps.RenderLabel(4f))
        {
            Assert.True(Ink(normal, 4f, title.X, title.Y, title.Width, title.Height) > 0.03);
            Assert.Equal(0, Ink(normal, 4f, qr.X, qr.Y, qr.Width, qr.Height));
        }
        // ps was built before this change, so the test relies on RenderLabel reading OverlayMode
        // from the template at render time.
        t.OverlayMode = true;
        using var overlay = ps.RenderLabel(4f);
        Assert.Equal(0, Ink(overlay, 4f, title.X, title.Y, title.Width, title.Height));
        var batch = Field(t, "BatchNo");
        // BatchNo is neither hidden nor preprinted, so overlay mode must still print it.
        Assert.True(Ink(overlay, 4f, batch.X, batch.Y, batch.Width, batch.Height) > 0.03);
    }

    [Fact]
    public void RenderLabel_AlignsText_FillsBackground_AndDrawsShapes()
    {
        // With PrintBorder off, only the four fields below put ink on this 60 × 40 mm label (240 ×
        // 160 px at scale 4).
        var t = new LabelTemplate { LabelWidth = 60, LabelHeight = 40, PrintBorder = false };
        // The asserts below expect this field's text at the right end of its 60 mm wide box.
        var right = new LabelField { FieldType = LabelFieldType.StaticText, Text = "ABC", X = 0, Y = 0, Width = 60, Height = 6, Alignment = 2, FontSize = 10 };
        // The text is empty and the background opaque blue, so only the fill can colour it, at
        // pixels 0..40 × 32..48.
        var back = new LabelField { FieldType = LabelFieldType.StaticText, Text = "", X = 0, Y = 8, Width = 10, Height = 4, BackTransparent = false, BackColor = Color.Blue.ToArgb() };
        var rect = new LabelField { FieldType = LabelFieldType.Rectangle, X = 2, Y = 15, Width = 20, Height = 20, Filled = true, FillColor = Color.Lime.ToArgb(), StrokeWidth = 0.5f };
        var ell = new LabelField { FieldType = LabelFieldType.Ellipse, X = 30, Y = 15, Width = 20, Height = 20, Filled = true, FillColor = Color.Lime.ToArgb() };
        t.Fields.AddRange(new[] { right, back, rect, ell });
        using var bmp = new PrintService(t, Record(), new SystemSettings()).RenderLabel(4f);

        // The left 40 mm of the right-aligned row stays blank; ink appears only in the last 10 mm.
        Assert.Equal(0, Ink(bmp, 4f, 0, 0, 40, 6));
        Assert.True(Ink(bmp, 4f, 50, 0, 10, 6) > 0.02);
        // (20, 40) px is (5, 10) mm, inside the blue field.
        Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(20, 40).ToArgb());
        // (48, 100) px is (12, 25) mm, inside the filled rectangle at 2..22 × 15..35 mm.
        Assert.Equal(Color.Lime.ToArgb(), bmp.GetPixel(48, 100).ToArgb());
        // (48, 60) px is (12, 15) mm, on the rectangle's top edge, where the 0.5 mm (2 px) stroke
        // must be black.
        Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(48, 60).ToArgb());
        // (160, 100) px is (40, 25) mm, the centre of the ellipse's 30..50 × 15..35 mm box.
        Assert.Equal(Color.Lime.ToArgb(), bmp.GetPixel(160, 100).ToArgb());
        // (122, 62) px is (30.5, 15.5) mm, the box's top-left corner outside the ellipse's curve,
        // so it stays white.
        Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(122, 62).ToArgb());
    }

    [Fact]
    public void RenderLabel_DrawsTheImageFileElseSavedImageData_OverItsBackground_AndNothingForAMissingImage()
    {
        // A fresh temp folder holds the PNGs; the finally block deletes it with everything in it.
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            // A 40 x 20 px picture: left half `left`, right half `right`.
            string Png(string name, Color left, Color right)
            {
                var path = Path.Combine(dir.FullName, name);
                using var img = new Bitmap(40, 20);
                // Clear paints the whole picture in right, then the left 20 px are painted over in
                // left. So half.png has lime on the left and transparent pixels on the right.
                using (var g = Graphics.FromImage(img)) { g.Clear(right); using var b = new SolidBrush(left); g.FillRectangle(b, 0, 0, 20, 20); }
                img.Save(path);
                return path;
            }
            var t = new LabelTemplate { LabelWidth = 50, LabelHeight = 20, PrintBorder = false };
            // Logo covers 2..22 × 2..12 mm. Gone points at a file that is never written, at 25..45
            // × 2..12 mm, with a 0.5 mm outline. Half covers 2..22 × 13..18 mm over a yellow
            // background.
            t.Fields.Add(new LabelField { Name = "Logo", FieldType = LabelFieldType.Image, ImagePath = Png("logo.png", Color.Red, Color.Red), X = 2, Y = 2, Width = 20, Height = 10 });
            t.Fields.Add(new LabelField { Name = "Gone", FieldType = LabelFieldType.Image, ImagePath = Path.Combine(dir.FullName, "none.png"), X = 25, Y = 2, Width = 20, Height = 10, StrokeWidth = 0.5f });
            t.Fields.Add(new LabelField { Name = "Half", FieldType = LabelFieldType.Image, ImagePath = Png("half.png", Color.Lime, Color.Transparent), X = 2, Y = 13, Width = 20, Height = 5, BackTransparent = false, BackColor = Color.Yellow.ToArgb() });
            // Saved the way the designer saves it (ImageData now holds the red picture); then another picture is picked.
            t = TemplateSerializer.Deserialize(TemplateSerializer.Serialize(t))!;
            // ImagePath now names a blue file while ImageData still holds red, so the first render
            // shows which source wins.
            t.Fields[0].ImagePath = Png("blue.png", Color.Blue, Color.Blue);
            var ps = new PrintService(t, Record(), new SystemSettings());
            using (var picked = ps.RenderLabel(4f))
            {
                // (48, 28) px is (12, 7) mm inside Logo. It must be blue, so an existing ImagePath
                // is drawn in preference to ImageData.
                Assert.Equal(Color.Blue.ToArgb(), picked.GetPixel(48, 28).ToArgb());
                // (20, 60) px is (5, 15) mm, in the lime left half of Half.
                Assert.Equal(Color.Lime.ToArgb(), picked.GetPixel(20, 60).ToArgb());
                // (80, 60) px is (20, 15) mm, in the transparent right half of Half, where the
                // yellow background must show through.
                Assert.Equal(Color.Yellow.ToArgb(), picked.GetPixel(80, 60).ToArgb());
            }
            // With the blue file gone, the next render must fall back to the saved red ImageData.
            File.Delete(t.Fields[0].ImagePath);
            using var bmp = ps.RenderLabel(4f);

            Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(48, 28).ToArgb());
            // (140, 28) px is (35, 7) mm, inside Gone, and stays white because no picture is drawn
            // for the missing file.
            Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(140, 28).ToArgb());
            // (100, 28) px is (25, 7) mm, Gone's left edge, which is dark from its 0.5 mm outline.
            Assert.True(bmp.GetPixel(100, 28).GetBrightness() < 0.5f);
            using var g2 = Graphics.FromImage(bmp);
            t.Fields[0].WidthAuto = t.Fields[0].HeightAuto = true;
            // With both sizes automatic, the red 40 × 20 px picture must measure 10 × 5 mm at 4
            // px/mm, which is 40 / 4 by 20 / 4.
            Assert.Equal((10f, 5f), ps.AutoMeasure(g2, t.Fields[0], 4f));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void AutoMeasure_GrowsWithText_CountsTheLabel_AndFormatsBoundValues()
    {
        var settings = new SystemSettings { WeightDecimals = 1 };
        var ps = new PrintService(new LabelTemplate(), Record(), settings);
        // The 1 × 1 bitmap only supplies a Graphics for measuring; nothing is drawn on it.
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        // ShowLabel is off, so only the text is measured. Width 7 and Height 3 are what a field
        // without auto sizing must return.
        LabelField Text(string s, bool auto = true) => new() { FieldType = LabelFieldType.StaticText, Text = s, ShowLabel = false, WidthAuto = auto, HeightAuto = auto, Width = 7, Height = 3 };

        var (w1, h1) = ps.AutoMeasure(g, Text("12345"), 4f);
        var (w2, h2) = ps.AutoMeasure(g, Text("1234512345"), 4f);
        // Doubling the digits must nearly double the width (more than 1.8×) while the height
        // changes by less than 0.1 mm.
        Assert.True(w2 > w1 * 1.8 && h1 > 1 && Math.Abs(h2 - h1) < 0.1);
        Assert.Equal((7f, 3f), ps.AutoMeasure(g, Text("1234512345", false), 4f));
        var labelled = Text("12345");
        labelled.ShowLabel = true; labelled.Label = "数量"; labelled.LabelSpacing = 2;
        // With the label shown, the width must exceed the bare text by more than the 2 mm spacing
        // plus 3 mm for the label's two characters.
        Assert.True(ps.AutoMeasure(g, labelled, 4f).Item1 > w1 + 2 + 3);

        // A bound value measures as its formatted text: weight with the set decimals, date as yyyy-MM-dd.
        LabelField Data(string binding) => new() { FieldType = LabelFieldType.DataField, DataBinding = binding, Label = "x", ShowLabel = false, WidthAuto = true };
        // WeightDecimals 1 turns the record's 1234.56 into 1234.6, so both must measure the same
        // width to three decimals.
        Assert.Equal(ps.AutoMeasure(g, Text("1234.6"), 4f).Item1, ps.AutoMeasure(g, Data("Weight"), 4f).Item1, 3);
        Assert.Equal(ps.AutoMeasure(g, Text("2024-01-02"), 4f).Item1, ps.AutoMeasure(g, Data("ProductionDate"), 4f).Item1, 3);

        // Codes grow with their content.
        var bc = new LabelField { FieldType = LabelFieldType.Barcode, Text = "A1", Height = 7, WidthAuto = true, HeightAuto = true };
        // HeightAuto is on, yet the assert below expects the set height of 7 to be kept while only
        // the width follows the content.
        var shortCode = ps.AutoMeasure(g, bc, 4f);
        bc.Text = "ABCDEFGHIJKLMNOP";
        // Sixteen characters against two must more than double the width.
        Assert.True(ps.AutoMeasure(g, bc, 4f).Item1 > shortCode.Item1 * 2);
        Assert.Equal(7f, shortCode.Item2);
    }

    // cups-pdf writes to the Out folder of its configuration (default ${HOME}/PDF).
    private static string PdfFolder()
    {
        // The last trimmed line starting with "Out " wins, so commented lines starting with #
        // never match; without one, the default folder is used. File.ReadLines throws if the
        // configuration file is missing.
        var line = File.ReadLines("/etc/cups/cups-pdf.conf").Select(l => l.Trim()).LastOrDefault(l => l.StartsWith("Out ")) ?? "Out ${HOME}/PDF";
        // line[4..] drops the "Out " prefix; ${HOME} and ${USER} are replaced by this user's
        // profile folder and user name.
        return line[4..].Trim().Replace("${HOME}", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
            .Replace("${USER}", Environment.UserName);
    }

    /// <summary>
    /// A missing folder counts as no PDFs, so a snapshot taken before cups-pdf has written anything
    /// is simply empty.
    /// </summary>
    private static string[] Pdfs() => Directory.Exists(PdfFolder()) ? Directory.GetFiles(PdfFolder(), "*.pdf") : Array.Empty<string>();

    // Waits for the job's PDF to be complete and renders its pages at 5 px/mm with Ghostscript.
    private static List<Bitmap> WaitForPages(string[] before)
    {
        var sw = Stopwatch.StartNew();
        string? pdf = null;
        while (pdf == null && sw.Elapsed < TimeSpan.FromSeconds(60))
        {
            // Only PDFs missing from the before snapshot count. A file is taken once its last 8
            // bytes contain %%EOF, because it may still be being written; an IOException while it
            // is busy means it is tried again after 200 ms.
            pdf = Pdfs().Except(before).FirstOrDefault(p =>
            {
                try { var b = File.ReadAllBytes(p); return b.Length > 8 && System.Text.Encoding.ASCII.GetString(b, b.Length - 8, 8).Contains("%%EOF"); }
                catch (IOException) { return false; }
            });
            if (pdf == null) Thread.Sleep(200);
        }
        // Fails here if no complete PDF appeared within 60 s.
        Assert.NotNull(pdf);
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            // At -r127 dpi one millimetre is 127 / 25.4 = 5 px, so mm boxes on these pages use
            // scale 5; p%d numbers the pages p1, p2, and so on.
            var gs = Process.Start(new ProcessStartInfo("gs", $"-q -dSAFER -sDEVICE=png16m -r127 -o \"{dir.FullName}/p%d.png\" \"{pdf}\"") { RedirectStandardOutput = true })!;
            gs.WaitForExit(60000);
            // Each page is copied into a new Bitmap and the one read from the file is disposed, so
            // the returned pages hold no handle on the files that the finally block deletes.
            return Directory.GetFiles(dir.FullName, "p*.png").OrderBy(p => p).Select(p => { using var b = new Bitmap(p); return new Bitmap(b); }).ToList();
        }
        finally { dir.Delete(true); File.Delete(pdf!); }
    }

    [Fact]
    public void Print_ToTheDefaultPdfPrinter_GivesPagesOfPaperSizeHoldingTheShiftedLabel()
    {
        // An empty PrinterName selects the default printer. PrintPaperType 1 is the case the
        // asserts treat as continuous paper, and the offsets move the label 4 mm right and 2 mm
        // down.
        var settings = new SystemSettings { PrinterName = "", PaperWidth = 100, PaperHeight = 80, PrintPaperType = 1, PrintOffsetX = 4, PrintOffsetY = 2 };
        var before = Pdfs();
        // Print(2) must produce two pages, one for each copy.
        Assert.True(new PrintService(LabelTemplate.CreateDefault(), Record(), settings).Print(2));
        var pages = WaitForPages(before);

        Assert.Equal(2, pages.Count);
        // A 100 mm paper width × 5 px/mm gives 500 px; the 58 mm label height gives 290 px; the
        // ranges allow ±2 px for rounding.
        var p = pages[0];
        // Continuous paper: the page is the label's height (100 x 58 mm at 5 px/mm).
        Assert.InRange(p.Width, 498, 502);
        Assert.InRange(p.Height, 288, 292);
        // The red border starts at the offset (4, 2) mm; the strip before it is blank.
        var edge = p.GetPixel(21, 150);
        Assert.True(edge.R > 200 && edge.G < 100, edge.ToString());
        Assert.True(p.GetPixel(10, 150).GetBrightness() > 0.95f);
        // The box at (78, 2) mm in label coordinates, moved by the offset, is 17 mm square and
        // must be more than 20% dark.
        Assert.True(Ink(p, 5f, 4 + 78, 2 + 2, 17, 17) > 0.2);

        // Fixed paper (type 0): the page is PaperHeight tall.
        settings.PrintPaperType = 0;
        before = Pdfs();
        Assert.True(new PrintService(LabelTemplate.CreateDefault(), Record(), settings).Print(1));
        pages = WaitForPages(before);
        Assert.Single(pages);
        // PaperHeight 80 mm × 5 px/mm gives 400 px.
        Assert.InRange(pages[0].Height, 398, 402);
    }

    [Fact]
    public void Print_ToAPrinterThatIsNotInstalled_PrintsToTheDefaultPdfPrinter()
    {
        var settings = new SystemSettings { PrinterName = "NoSuchLabelPrinter" };
        var before = Pdfs();
        Assert.True(new PrintService(LabelTemplate.CreateDefault(), Record(), settings).Print(1));
        Assert.Single(WaitForPages(before));
    }

    [Fact]
    public void PrintCalibrationPage_PrintsTheLabelSizeWithOutlineAndCentreCross()
    {
        var t = new LabelTemplate { LabelWidth = 60, LabelHeight = 40 };
        // PrinterName PDF names the CUPS PDF printer directly; the offsets (2, 1) mm move the
        // outline and the cross.
        var settings = new SystemSettings { PrinterName = "PDF", PaperWidth = 100, PaperHeight = 80, PrintOffsetX = 2, PrintOffsetY = 1 };
        var before = Pdfs();
        Assert.True(new PrintService(t, new SteelPipeRecord(), settings).PrintCalibrationPage(1));
        var p = Assert.Single(WaitForPages(before));

        // The page is the label's 60 × 40 mm (300 × 200 px), not the 100 × 80 mm paper.
        Assert.InRange(p.Width, 298, 302);
        Assert.InRange(p.Height, 198, 202);
        // Outline's left edge at X 2 mm, centre cross at (32, 21) mm, nothing in the quadrants.
        Assert.True(Ink(p, 5f, 1.8f, 5, 0.5f, 30) > 0.3);
        // The cross sits at 32 mm, which is offset 2 plus half of 60, and at 21 mm, which is
        // offset 1 plus half of 40; each 0.5 mm box straddles one stroke.
        Assert.True(Ink(p, 5f, 31.8f, 5, 0.5f, 30) > 0.3);
        Assert.True(Ink(p, 5f, 5, 20.8f, 50, 0.5f) > 0.3);
        // A box between the outline and the cross in the top-left quadrant must be blank.
        Assert.Equal(0, Ink(p, 5f, 10, 8, 15, 10));
    }

    [Fact]
    public void GetInstalledPrinters_ListsThePdfPrinter()
    {
        // The match is exact, so the CUPS queue must be named PDF.
        Assert.Contains("PDF", PrintService.GetInstalledPrinters());
    }
}
