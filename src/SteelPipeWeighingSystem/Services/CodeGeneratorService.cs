/*
 * Builds batch numbers, pipe serial numbers, barcode text and QR code content from templates,
 * settings and weighing records. Both number generators hold one shared lock; with a database
 * helper they take the day's sequence from it, otherwise batch numbers use an in-memory daily
 * counter and serial numbers use a random value. ApplyFormat turns a template plus a sequence
 * number into text by filling in the sequence and current-time placeholders. The barcode and QR
 * methods choose their source text by a numeric rule in SystemSettings, and fall back to generated
 * values when the record gives nothing usable.
 */
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystem.Services
{
    /// <summary>
    /// 编码生成服务 - 生成钢管编码、条码、二维码
    /// </summary>
    public class CodeGeneratorService
    {
        // 无数据库时使用的本地计数器（按日重置）
        private static readonly object _seqLock = new();
        /// <summary>
        /// Counts batch numbers issued today when no database is given; _seqDate records which day
        /// the count belongs to.
        /// </summary>
        private static int _seqCounter = 0;
        private static string _seqDate = "";

        /// <summary>
        /// 根据格式生成批次号，支持序列号按日重置（需传入 DatabaseHelper 实例）
        /// </summary>
        public static string GenerateBatchNo(SteelPipeWeighingSystem.Data.DatabaseHelper? db = null, string? format = null)
        {
            // With no format given, the template is the date plus a 4-digit sequence, so the third
            // batch of the day ends in 0003.
            string tpl = format ?? "{yyyyMMdd}{seq:4}";
            lock (_seqLock)
            {
                string today = DateTime.Now.ToString("yyyyMMdd");
                int seq;
                if (db != null)
                {
                    // Item1 of the returned pair is the batch sequence; GenerateSerialNo uses
                    // Item2 of the same call.
                    seq = db.GetNextNumbering(today).Item1;
                }
                else
                {
                    // On the first call of a new day the counter starts again from zero, so the
                    // first batch each day gets sequence 1.
                    if (today != _seqDate) { _seqDate = today; _seqCounter = 0; }
                    _seqCounter++;
                    seq = _seqCounter;
                }
                return ApplyFormat(tpl, seq);
            }
        }

        /// <summary>
        /// 根据格式生成钢管编号，支持序列号按日重置（需传入 DatabaseHelper 实例）
        /// </summary>
        public static string GenerateSerialNo(SteelPipeWeighingSystem.Data.DatabaseHelper? db = null, string? format = null)
        {
            lock (_seqLock)
            {
                if (db == null)
                {
                    // Without a database the sequence is a random number from 100 to 998, so
                    // {seq:4} yields values such as 0457 and two calls can repeat a value.
                    var r = new Random();
                    return ApplyFormat(format ?? "{yyyyMMddHHmmss}{seq:4}", r.Next(100, 999));
                }
                string today = DateTime.Now.ToString("yyyyMMdd");
                int serialSeq = db.GetNextNumbering(today).Item2;
                return ApplyFormat(format ?? "{yyyyMMddHHmmss}{seq:4}", serialSeq);
            }
        }

        /// <summary>
        /// 应用格式模板
        /// 自定义格式：{yyyyMMdd}=20260409 {yyyy}=2026 {MM}=04 {dd}=09 {HH}=时 {mm}=分 {ss}=秒 {seq:4}=4位序列号
        /// </summary>
        private static string ApplyFormat(string tpl, int seq)
        {
            var now = DateTime.Now;
            string result = tpl;

            // 序列号 {seq:N}
            var seqMatch = System.Text.RegularExpressions.Regex.Match(result, @"\{seq:(\d+)\}");
            if (seqMatch.Success)
            {
                // The digit group sets the zero-padded width: "{seq:4}" with seq 7 gives "0007",
                // and a sequence longer than the width keeps all its digits.
                int width = int.Parse(seqMatch.Groups[1].Value);
                // Every copy of the matched placeholder is replaced, but a second {seq:N} with a
                // different width stays as literal text.
                result = result.Replace(seqMatch.Value, seq.ToString("D" + width));
            }

            // 日期替换（顺序很重要：长模式优先）
            result = result.Replace("{yyyyMMddHHmmss}", now.ToString("yyyyMMddHHmmss"));
            result = result.Replace("{yyyyMMdd}", now.ToString("yyyyMMdd"));
            result = result.Replace("{yyyy}", now.Year.ToString());
            result = result.Replace("{MM}", now.Month.ToString("00"));
            result = result.Replace("{dd}", now.Day.ToString("00"));
            result = result.Replace("{HH}", now.Hour.ToString("00"));
            result = result.Replace("{mm}", now.Minute.ToString("00"));
            result = result.Replace("{ss}", now.Second.ToString("00"));

            return result;
        }

        /// <summary>
        /// 生成条码数据
        /// 当记录信息存在时，按条码规则取记录数据（仅保留 ASCII 字符）；
        /// 无记录时生成随机 13 位 EAN-13 编码。
        /// </summary>
        public static string GenerateBarcode(SystemSettings? settings = null, SteelPipeRecord? record = null)
        {
            string? source = null;
            if (settings != null && record != null)
            {
                source = settings.BarcodeRule switch
                {
                    1 => record.BatchNo + record.SerialNo,
                    2 => $"P{record.ProductId}-{record.BatchNo}",
                    _ => record.SerialNo
                };
            }

            if (source == null)
            {
                // 无记录信息时生成随机 13 位 EAN-13
                var rnd = new Random();
                // Twelve time digits plus one random digit from 0 to 8 make 13 characters; keeping
                // the last 12 drops the first year digit.
                string body = DateTime.Now.ToString("yyMMddHHmmss") + rnd.Next(0, 9);
                if (body.Length > 12) body = body[^12..];
                // The 12-digit body is passed to BarcodeService, which produces the returned
                // EAN-13 text.
                return BarcodeService.CalculateEan13CheckDigit(body);
            }

            // 只保留 ASCII 字符
            string asciiText = new(source.Where(char.IsAscii).ToArray());
            // If stripping non-ASCII characters leaves nothing, the batch number is returned as
            // is, or "0" when there is no record.
            if (string.IsNullOrWhiteSpace(asciiText))
                asciiText = record?.BatchNo ?? "0";

            return asciiText;
        }

        /// <summary>根据设置生成二维码内容</summary>
        public static string GenerateQrCode(SystemSettings settings, SteelPipeRecord record, string langCode = "")
        {
            string content = settings.QrCodeRule switch
            {
                0 => record.SerialNo,
                1 => record.BatchNo + record.SerialNo,
                2 => Guid.NewGuid().ToString("N"),
                3 => $"{record.ProductName}|{record.Specification}|{record.BatchNo}",
                4 => LookupServer.BuildQrLookupUrl(record.BatchNo, settings, langCode),
                _ => record.SerialNo
            };
            if (string.IsNullOrEmpty(content))
                content = GenerateSerialNo();

            string prefix = (settings.QrCodeUrlPrefix ?? "").Trim();
            // The language code is inserted only when one is given, for example "query.aspx" with
            // "en" becomes "query_en.aspx".
            if (langCode.Length > 0 && prefix.IndexOf("query.aspx", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // 当 URL 前缀包含 query.aspx 时，按语言动态拼接 URL
                prefix = prefix.Replace("query.aspx", $"query_{langCode}.aspx", StringComparison.OrdinalIgnoreCase);
            }
            // A prefix is used only in lookup mode 1, when it is non-empty and does not contain
            // "example.com".
            bool addPrefix = settings.QrLookupMode == 1
                && prefix.Length > 0
                && prefix.IndexOf("example.com", StringComparison.OrdinalIgnoreCase) < 0;
            if (settings.QrCodeRule == 4)
            {
                return content; // BuildQrLookupUrl 已经是完整 URL
            }
            // The content is URL-escaped so that characters such as "|" from rule 3 are safe to
            // append after the prefix.
            return addPrefix ? (prefix + Uri.EscapeDataString(content)) : content;
        }
    }
}
