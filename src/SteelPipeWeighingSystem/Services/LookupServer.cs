/*
 * Runs a minimal HTTP server on a raw TcpListener that answers GET requests from devices on the
 * local network and returns HTML pages showing a weighing record, looked up by the `c` query
 * value. Start stores the database helper and port in static fields, binds the listener and starts
 * a background AcceptLoop thread. That loop hands each accepted connection to its own thread
 * running HandleClient, which reads the request headers, routes by path to BuildIndexPage or
 * BuildResultPage, and writes one response before closing. Start and Stop share one lock, and
 * Start calls Stop first so an earlier listener is released before the port is bound again.
 * GetLocalIp and BuildQrLookupUrl build the link placed in the QR code, which points either at
 * this server or at a configured external prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystem.Services
{
    /// <summary>
    /// 扫码查询服务：软件运行时，通过局域网把钢管上的二维码（含 http://IP:端口/q?c=批号 ）
    /// 指向一个简易的 HTTP 网页服务。手机/电脑扫描二维码，浏览器打开网页，
    /// 服务端从本地数据库按批号/序列号查询出称重记录，生成网页返回。
    /// </summary>
    public static class LookupServer
    {
        /// <summary>
        /// Shared by Start, Stop and AcceptLoop; Stop sets it to null, and so does a failed Start.
        /// </summary>
        private static TcpListener? _listener;
        /// <summary>
        /// Read by request threads without taking the lock; assigned only in Start.
        /// </summary>
        private static DatabaseHelper? _db;
        /// <summary>
        /// Volatile so the accept thread and request threads see Stop's false without taking the
        /// lock.
        /// </summary>
        private static volatile bool _running;
        /// <summary>
        /// Holds 8088 until Start records the port it was asked to bind.
        /// </summary>
        private static int _port = 8088;
        private static readonly object _lock = new();

        public static int Port => _port;
        public static bool IsRunning => _running;

        /// <summary>启动扫码查询服务</summary>
        public static bool Start(DatabaseHelper db, int port = 8088)
        {
            lock (_lock)
            {
                // Stop takes the same lock again, which is allowed because C# Monitor locks are
                // reentrant for the owning thread.
                Stop();
                try
                {
                    _db = db;
                    _port = port;
                    // Set before the accept thread starts, so its first while(_running) check
                    // passes.
                    _running = true;
                    // Binds every IPv4 interface so scanning devices on the LAN can reach it; if
                    // the port is already taken, Start throws, the catch below handles it and
                    // false is returned.
                    _listener = new TcpListener(IPAddress.Any, port);
                    _listener.Start();
                    // A background thread does not keep the process alive when the application
                    // exits.
                    new Thread(AcceptLoop) { IsBackground = true }.Start();
                    return true;
                }
                catch
                {
                    // Leaves the server in the stopped state so IsRunning reports false after a
                    // failed bind.
                    _running = false;
                    _listener = null;
                    return false;
                }
            }
        }

        /// <summary>停止扫码查询服务</summary>
        public static void Stop()
        {
            lock (_lock)
            {
                _running = false;
                // Stopping the listener makes the blocked AcceptTcpClient call in AcceptLoop
                // throw, which is how that loop wakes up and sees _running is false; errors from
                // stopping are ignored.
                try { _listener?.Stop(); } catch { }
                _listener = null;
            }
        }

        /// <summary>监听循环，每个连接交给独立线程处理</summary>
        private static void AcceptLoop()
        {
            while (_running)
            {
                try
                {
                    // Blocks until a client connects; because each client gets its own thread, a
                    // slow client does not delay accepting others.
                    var client = _listener!.AcceptTcpClient();
                    new Thread(() => HandleClient(client)) { IsBackground = true }.Start();
                }
                catch
                {
                    // A short pause after an accept error while still running prevents a tight
                    // spin on repeated failures; once stopped, the loop exits without waiting.
                    if (_running) Thread.Sleep(200);
                }
            }
        }

        /// <summary>处理单个 HTTP 请求，返回一个动态页面</summary>
        private static void HandleClient(TcpClient client)
        {
            try
            {
                // Disposing the client closes the connection after the single response, which
                // matches the Connection: close header.
                using (client)
                {
                    // With an 8-second read timeout, a client that never finishes its headers
                    // makes Read throw, and the outer catch ends that connection quietly.
                    client.ReceiveTimeout = 8000;
                    var stream = client.GetStream();

                    // 读取请求（直到 \r\n\r\n 或缓冲区满）
                    var buffer = new byte[16384];
                    int total = 0;
                    // Reading stops at the blank line that ends the headers, when the peer closes,
                    // or when 16384 bytes have arrived; any request body is ignored.
                    while (total < buffer.Length)
                    {
                        int n = stream.Read(buffer, total, buffer.Length - total);
                        if (n <= 0) break;
                        total += n;
                        // The whole received prefix is searched each time, so a terminator split
                        // across two reads is still found.
                        if (FindBytes(buffer, total, "\r\n\r\n") >= 0) break;
                    }

                    var request = Encoding.UTF8.GetString(buffer, 0, total);
                    // Only the request line is used; for example "GET /q?c=A123 HTTP/1.1" splits
                    // into method, target and version.
                    var firstLine = request.Split('\n').FirstOrDefault()?.TrimEnd('\r') ?? "";
                    var parts = firstLine.Split(' ');
                    // Any method other than GET, compared case-insensitively, or a request line
                    // without a target gets a 400 response.
                    if (parts.Length < 2 || !parts[0].Equals("GET", StringComparison.OrdinalIgnoreCase))
                    {
                        WriteResponse(stream, "400 Bad Request", "text/plain; charset=utf-8", "仅支持 GET 请求");
                        return;
                    }

                    var rawPath = parts[1];
                    int qIdx = rawPath.IndexOf('?');
                    // For example, the target "/q?c=A123" gives the path "/q" and the query
                    // "c=A123".
                    string path = qIdx >= 0 ? rawPath.Substring(0, qIdx) : rawPath;
                    var query = qIdx >= 0 ? rawPath.Substring(qIdx + 1) : "";
                    var qdict = ParseQuery(query);

                    if (path == "/" || path == "/index" || path == "")
                    {
                        WriteResponse(stream, "200 OK", "text/html; charset=utf-8", BuildIndexPage());
                    }
                    else if (path == "/q")
                    {
                        qdict.TryGetValue("c", out var code);
                        // A missing c parameter becomes an empty code, which BuildResultPage
                        // answers with a missing-parameter message.
                        WriteResponse(stream, "200 OK", "text/html; charset=utf-8", BuildResultPage(code ?? ""));
                    }
                    else
                    {
                        WriteResponse(stream, "404 Not Found", "text/plain; charset=utf-8", "404 Not Found");
                    }
                }
            }
            catch
            {
                // 单个连接出错不影响整体服务
            }
        }

        /// <summary>
        /// Splits on &amp; and =, and percent-decodes both key and value; a later duplicate key
        /// overwrites an earlier one, and a key without = maps to "". Only the text between the
        /// first and second = is kept, so "c=a=b" yields "a".
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string qs)
        {
            var dict = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(qs)) return dict;
            foreach (var pair in qs.Split('&'))
            {
                if (string.IsNullOrWhiteSpace(pair)) continue;
                var kv = pair.Split('=');
                var k = Uri.UnescapeDataString(kv[0]);
                var v = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
                dict[k] = v;
            }
            return dict;
        }

        /// <summary>
        /// Simple byte-by-byte search in the first length bytes; returns the start index of the
        /// first match, or -1.
        /// </summary>
        private static int FindBytes(byte[] haystack, int length, string needle)
        {
            var nb = Encoding.UTF8.GetBytes(needle);
            // A needle longer than the received data cannot match, so the search is skipped.
            if (nb.Length > length) return -1;
            for (int i = 0; i + nb.Length <= length; i++)
            {
                bool match = true;
                for (int j = 0; j < nb.Length; j++)
                {
                    if (haystack[i + j] != nb[j]) { match = false; break; }
                }
                if (match) return i;
            }
            return -1;
        }

        private static void WriteResponse(NetworkStream stream, string status, string contentType, string body)
        {
            // Content-Length must count UTF-8 bytes rather than characters, because each Chinese
            // character in the pages encodes to three bytes.
            var bodyBytes = Encoding.UTF8.GetBytes(body);
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append("\r\n");
            sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            sb.Append("Content-Length: ").Append(bodyBytes.Length).Append("\r\n");
            sb.Append("Connection: close\r\n");
            // no-store makes the browser query again after a rescan instead of showing a cached
            // page.
            sb.Append("Cache-Control: no-store\r\n");
            sb.Append("\r\n");
            var header = Encoding.UTF8.GetBytes(sb.ToString());
            stream.Write(header, 0, header.Length);
            stream.Write(bodyBytes, 0, bodyBytes.Length);
            stream.Flush();
        }

        /// <summary>构建首页（占位页）</summary>
        private static string BuildIndexPage()
        {
            // Static page confirming the service is up and showing the query URL form.
            return Wrap("钢衡称重系统 · 扫码查询服务",
                "<h2 style=\"text-align:center;\">✅ 扫码查询服务运行中</h2>" +
                "<p style=\"text-align:center;\">访问 <code>/q?c=批号或序列号</code> 查询称重记录。</p>");
        }

        /// <summary>从最新标签模板中取出公司名称 / 标题与公司 Logo（Base64）</summary>
        private static (string title, string logoBase64) GetBranding()
        {
            // Scans the fields of the latest stored label template for CompanyTitle and
            // CompanyLogo; if several fields qualify, the last non-blank one wins. A missing
            // database, unreadable JSON, or no branding fields all yield two empty strings.
            try
            {
                string? json = _db?.GetLatestTemplate();
                if (!string.IsNullOrEmpty(json))
                {
                    // Case-insensitive matching lets the stored JSON use any casing for property
                    // names.
                    var tpl = JsonSerializer.Deserialize<LabelTemplate>(json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (tpl?.Fields != null)
                    {
                        string title = "";
                        string logo = "";
                        foreach (var fld in tpl.Fields)
                        {
                            if (fld.Name == "CompanyTitle" && !string.IsNullOrWhiteSpace(fld.Text))
                                title = fld.Text.Trim();
                            else if (fld.Name == "CompanyLogo" && !string.IsNullOrWhiteSpace(fld.ImageData))
                                logo = fld.ImageData.Trim();
                        }
                        if (!string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(logo))
                            return (title, logo);
                    }
                }
            }
            catch { }
            return ("", "");
        }

        /// <summary>构建查询结果页（展示某条记录的关键信息）</summary>
        private static string BuildResultPage(string code)
        {
            // The code is trimmed so that stray spaces from a scanner still match the stored batch
            // or serial number.
            code = (code ?? "").Trim();
            var (title, logo) = GetBranding();
            // 底部统一的水印区
            string footer = "<div style=\"text-align:center;margin:20px 0 0;\">" +
                            "<span style=\"color:#94A3B8;font-size:12px;\">钢衡称重系统 · SteelScale</span></div>";

            // 顶部品牌区：模板中配置的公司名称 + 公司 Logo
            var branding = new StringBuilder();
            if (!string.IsNullOrEmpty(logo) || !string.IsNullOrEmpty(title))
            {
                branding.Append("<div style=\"text-align:center;margin:0 0 16px;\">");
                if (!string.IsNullOrEmpty(logo))
                {
                    // The stored image text is placed directly after a PNG data-URI prefix, so it
                    // is expected to be bare Base64.
                    branding.Append($"<img src=\"data:image/png;base64,{logo}\" alt=\"logo\" " +
                                    "style=\"max-height:56px;max-width:160px;object-fit:contain;\"/>");
                }
                if (!string.IsNullOrEmpty(title))
                    branding.Append($"<div style=\"color:#0F2547;font-size:19px;font-weight:700;margin-top:6px;\">{H(title)}</div>");
                branding.Append("</div>");
            }

            // An empty code returns before any database call.
            if (code.Length == 0)
            {
                branding.Append("<p style=\"text-align:center;color:#64748B;\">缺少查询参数，请扫描合格证上的二维码。</p>");
                branding.Append(footer);
                return Wrap("查询结果", branding.ToString());
            }

            // The query passes only the code, with the other filters null and a row limit of
            // 200000, and uses the first row returned. A null _db also leads to the not-found
            // page.
            var rec = _db?.QueryRecords(code, null, null, null, 200000).FirstOrDefault();
            if (rec == null)
            {
                branding.Append("<h2 style=\"text-align:center;\">未找到记录</h2>");
                branding.Append($"<p style=\"text-align:center;color:#64748B;\">未查询到与 <code>{H(code)}</code> 匹配的称重记录。</p>");
                branding.Append(footer);
                return Wrap("查询结果", branding.ToString());
            }

            // Rows appear in this fixed order; weight is shown with two decimals, so 1234.5
            // becomes "1234.50 kg".
            var rows = new (string label, string value)[]
            {
                ("产品名称", rec.ProductName),
                ("规格", rec.Specification),
                ("批号", rec.BatchNo),
                ("序列号", rec.SerialNo),
                ("重量", rec.Weight.ToString("0.00") + " kg"),
                ("钢号", rec.SteelGrade),
                ("执行标准", rec.ExecStandard),
                ("班组", rec.Team),
                ("检验员", rec.Inspector),
                ("备注", rec.Remark),
                ("称重时间", rec.CreateTime.ToString("yyyy-MM-dd HH:mm:ss")),
            };

            branding.Append($"<p style=\"text-align:center;color:#64748B;margin:0 0 14px;\">查询编号：{H(code)}</p>");
            branding.Append("<table>");
            foreach (var (label, value) in rows)
                branding.Append($"<tr><td>{H(label)}</td><td>{H(value ?? "-")}</td></tr>");
            branding.Append("</table>");
            branding.Append(footer);

            return Wrap("称重记录", branding.ToString());
        }

        private static string Wrap(string title, string body)
        {
            // The title is encoded here but the body is inserted as given, so callers must encode
            // any user or database text they put in it.
            return "<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\">" +
                   "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
                   "<title>" + H(title) + "</title>" +
                   "<style>body{font-family:'Microsoft YaHei',Arial,sans-serif;background:#F1F5F9;margin:0;padding:28px 16px;}" +
                   "h2{color:#0F2547;margin-top:0;}p{color:#475569;line-height:1.7;}" +
                   "table{width:100%;max-width:560px;margin:0 auto;border-collapse:collapse;background:#fff;border-radius:12px;overflow:hidden;box-shadow:0 2px 12px rgba(15,37,71,.08);}" +
                   "td{padding:12px 14px;border-bottom:1px solid #EEF2F7;font-size:15px;}" +
                   "td:first-child{color:#64748B;width:34%;white-space:nowrap;}" +
                   "td:last-child{color:#1E293B;font-weight:600;}" +
                   "tr:last-child td{border-bottom:none;}" +
                   "code{background:#E2E8F0;padding:2px 6px;border-radius:4px;font-size:13px;}</style></head><body>" +
                   body + "</body></html>";
        }

        /// <summary>
        /// Null-safe HTML encoding, used for all dynamic text in the pages.
        /// </summary>
        private static string H(string s) => WebUtility.HtmlEncode(s ?? "");

        /// <summary>
        /// 获取本机在局域网中的 IP 地址（用于生成手机可访问的二维码链接）。
        /// 优先选择【已连接、有默认网关】的真实网卡（如 Wi-Fi / 以太网）；
        /// 虚拟网卡（VMware / Hyper-V 等）与回环地址会被排除，无法被扫码设备连接，
        /// 因为它们只存在于本机内部。
        /// </summary>
        public static string GetLocalIp()
        {
            try
            {
                // Addresses from interfaces that have a default gateway are preferred, other
                // usable addresses are a fallback, and within each list the first one found wins.
                var withGateway = new List<string>();
                var fallback = new List<string>();

                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    var type = nic.NetworkInterfaceType;
                    if (type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel) continue;

                    // Virtual adapters are identified by a case-insensitive substring match on the
                    // combined description and name.
                    string desc = nic.Description + "|" + nic.Name;
                    // 排除已知虚拟网卡
                    if (desc.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        desc.IndexOf("Hyper-V", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        desc.IndexOf("VMware", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        desc.IndexOf("VirtualBox", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        desc.IndexOf("TAP-Windows", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        desc.IndexOf("WinTun", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        desc.IndexOf("vEthernet", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    var ipProps = nic.GetIPProperties();
                    bool hasGateway = ipProps.GatewayAddresses.Count > 0;

                    foreach (var uni in ipProps.UnicastAddresses)
                    {
                        // Only IPv4 addresses are collected, because the URL is built without the
                        // brackets an IPv6 address would need.
                        if (uni.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string candidate = uni.Address.ToString();
                        // Link-local 169.254.x.x addresses come from failed DHCP and cannot be
                        // reached by other devices.
                        if (candidate.StartsWith("169.254.")) continue; // 自动私有地址
                        if (hasGateway) withGateway.Add(candidate);
                        else fallback.Add(candidate);
                    }
                }

                if (withGateway.Count > 0) return withGateway[0];
                if (fallback.Count > 0) return fallback[0];
            }
            catch { }
            // Loopback is returned when no address qualifies or the enumeration throws; a QR link
            // built from it only works on this machine.
            return "127.0.0.1";
        }

        /// <summary>
        /// 根据查询参数生成二维码链接，支持两种模式：
        /// - exe 直连模式：http://本机IP:端口/q?c=批号（需扫描设备与运行软件的电脑在同一局域网）
        /// - URL 前缀模式（QrLookupMode=1）：前缀 + 批号/序列号，例如 https://host:442/web/query.aspx?code=
        /// langCode 为空时原样使用查询前缀；否则将 query.aspx 替换为 query_{langCode}.aspx。
        /// </summary>
        public static string BuildQrLookupUrl(string code, SystemSettings settings, string langCode = "")
        {
            if (settings.QrLookupMode == 1)
            {
                var prefix = (settings.QrCodeUrlPrefix ?? "").Trim();
                // 多语言：query.aspx → query_{语言代码}.aspx
                if (langCode.Length > 0 && prefix.IndexOf("query.aspx", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The replacement ignores case; for example, langCode "en" turns query.aspx
                    // into query_en.aspx.
                    prefix = prefix.Replace("query.aspx", "query_" + langCode + ".aspx", StringComparison.OrdinalIgnoreCase);
                }
                // 只有在确实填写了 URL 前缀时才使用（排除示例地址 example.com）
                if (prefix.Length > 0 && prefix.IndexOf("example.com", StringComparison.OrdinalIgnoreCase) < 0)
                    return prefix + Uri.EscapeDataString(code);
            }
            // Direct mode is used when the mode is not 1, or when the prefix is empty or still the
            // example.com placeholder; the code is percent-escaped so ParseQuery recovers it
            // exactly, for example "A 1" becomes "c=A%201".
            return "http://" + GetLocalIp() + ":" + settings.LookupPort + "/q?c=" + Uri.EscapeDataString(code);
        }
    }
}
