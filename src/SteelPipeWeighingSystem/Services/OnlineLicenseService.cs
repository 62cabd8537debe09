/*
 * Checks whether this machine code is licensed by asking a remote HTTP endpoint, and accepts the
 * answer only if the returned code matches and an RSA signature over "normalized code|expiry"
 * verifies. CheckAsync builds the verify URL, fetches the JSON and runs ParseAndVerify; on success
 * it writes the code, expiry and signature to a cache file. If anything in that path throws, it
 * falls back to LoadValidCache, which repeats the code match, signature check and expiry test
 * before reporting success as an offline result. JSON fields are read with a small string scanner
 * rather than a deserializer.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SteelPipeWeighingSystem.Services;

/// <summary>
/// 联网验证服务：通过 PHP 授权接口核对本机机器码的授权状态，
/// 并对结果做 RSA 签名校验 + 本地缓存（防伪造、离线时在到期前可用）。
/// </summary>
public static class OnlineLicenseService
{
    public sealed class OnlineLicenseResult
    {
        public bool Success { get; init; }     // 授权有效（已联网校验或：有有效的本地缓存）
        public bool Reachable { get; init; }    // 是否成功连通授权服务器
        public string Expires { get; init; } = ""; // 9999-12-31 = 永久
        public string Issued { get; init; } = "";
        /// <summary>
        /// 9999-12-31 is the sentinel that marks a permanent license, both here and in the cache
        /// expiry check.
        /// </summary>
        public bool IsPermanent => Expires == "9999-12-31";
        public string Message { get; init; } = "";
    }

    public const string DefaultServerUrl = "http://203.0.113.10:8081/license.php";

    // 缓存文件优先放在程序运行目录（可移植 / 桌面版随手拷贝即可独立授权）。
    // 若运行目录不可用，回退到用户配置目录
    private const string CacheFile = "online_lic.dat";

    /// <summary>
    /// Evaluated on every access: the application base directory is used if it exists, otherwise an
    /// AppData subfolder is created on demand.
    /// </summary>
    private static string CacheFilePath
    {
        get
        {
            try
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                if (System.IO.Directory.Exists(dir))
                    return System.IO.Path.Combine(dir, CacheFile);
            }
            catch { }
            string fallback = System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "SteelPipeWeighingSystem");
            System.IO.Directory.CreateDirectory(fallback);
            return System.IO.Path.Combine(fallback, CacheFile);
        }
    }

    /// <summary>启动/运行时检查在线授权（带缓存回退）</summary>
    public static async Task<OnlineLicenseResult> CheckAsync(string serverUrl, string machineCode)
    {
        try
        {
            string url = BuildVerifyUrl(serverUrl, machineCode);
            // The 8-second timeout turns an unreachable server into an exception, which leads to
            // the cache fallback below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var json = await http.GetStringAsync(url).ConfigureAwait(false);
            var r = ParseAndVerify(json, machineCode);
            // A reply that parses but fails verification is returned as reachable and
            // unsuccessful; it does not fall back to the cache.
            if (r.Success)
            {
                // The signature is read from the raw JSON again because the result type does not
                // carry it.
                string lic = ExtractString(json, "lic");
                SaveCache(machineCode, r.Expires, lic);
            }
            return new OnlineLicenseResult
            {
                Success = r.Success,
                Reachable = true,
                Expires = r.Expires,
                Issued = r.Issued,
                Message = r.Message
            };
        }
        catch
        {
            // 网络不可达 → 使用本地缓存（有签名 + 未过期才认为有效）
            var cached = LoadValidCache(machineCode);
            if (cached != null)
                return cached;
            return new OnlineLicenseResult
            {
                Success = false,
                Reachable = false,
                Message = "offline-no-cache"
            };
        }
    }

    private static OnlineLicenseResult? LoadValidCache(string machineCode)
    {
        try
        {
            if (!System.IO.File.Exists(CacheFilePath)) return null;
            // The cache format is code|expires|lic; Base64 never contains '|', so the signature
            // splits cleanly.
            var parts = System.IO.File.ReadAllText(CacheFilePath, Encoding.UTF8).Split('|');
            if (parts.Length < 3) return null;
            string code = parts[0], expires = parts[1], lic = parts[2];
            if (LicenseService.NormalizeMachineCode(code)
                != LicenseService.NormalizeMachineCode(machineCode)) return null;
            // 缓存也要通过签名校验
            if (!VerifySignature(code, expires, lic)) return null;
            // 过期检查
            if (expires != "9999-12-31" && string.Compare(expires,
                    DateTime.Now.ToString("yyyy-MM-dd"), StringComparison.Ordinal) < 0)
                return null;
            // Reached only when the expiry is permanent or not before today; zero-padded
            // year-month-day strings sort like dates, so an ordinal comparison works and an expiry
            // equal to today still passes. Issued is not cached, so it stays empty.
            return new OnlineLicenseResult
            {
                Success = true,
                Reachable = false,
                Expires = expires,
                Message = "cache"
            };
        }
        catch { return null; }
    }

    private static void SaveCache(string machineCode, string expires, string lic)
    {
        try
        {
            // The normalized code is stored so that the later comparison and the signature message
            // use the same form; write failures are ignored.
            System.IO.File.WriteAllText(CacheFilePath,
                string.Join("|", LicenseService.NormalizeMachineCode(machineCode), expires, lic),
                Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>解析 + 校验服务器返回的 JSON</summary>
    public static OnlineLicenseResult ParseAndVerify(string json, string machineCode)
    {
        // "none" is passed through as the message; any other non-ok status, including a missing
        // one, becomes "error".
        string status = ExtractString(json, "status");
        if (status != "ok")
            return new OnlineLicenseResult { Success = false, Message = status == "none" ? "none" : "error" };

        string code = ExtractString(json, "code");
        string expires = ExtractString(json, "expires");
        string issued = ExtractString(json, "issued");
        string lic = ExtractString(json, "lic");

        // 机器码安全核对（归一化后比较）
        if (LicenseService.NormalizeMachineCode(code)
            != LicenseService.NormalizeMachineCode(machineCode))
            return new OnlineLicenseResult { Success = false, Message = "code-mismatch" };

        if (!VerifySignature(code, expires, lic))
            return new OnlineLicenseResult { Success = false, Message = "sig-fail" };

        return new OnlineLicenseResult
        {
            Success = true,
            Expires = expires,
            Issued = issued,
            Message = "ok"
        };
    }

    /// <summary>RSA 签名校验（内置均为公开验证公钥）</summary>
    public static bool VerifySignature(string code, string expires, string lic)
    {
        // Any blank input fails immediately, before key loading or Base64 decoding.
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(expires)
            || string.IsNullOrWhiteSpace(lic)) return false;
        try
        {
            const string pubKeyXml =
                "<RSAKeyValue><Modulus>3Ogf7lH7Woo8Un7V5VFmyOQc7cMSdz58Wcddby8lna0hmZzVzxQkaklTzDOZBFigdIMHINQkAjfRSzHTjP5IG/9cOPv+LjX0rfcfBW+86EYRphr69E6t8tOrVQPdO2VCSh1ruRSGuZQC6kJM7JJBs23lTbhhV0XvGZnsQBV35lzFI18WWaz/qAYNwdUha8LiE/WvUYC1n1JpEnF+UUYXFG1/n9vW1Jtoi2sc3sRRdy2sxFxQCZGMwD3KnXHyF3i01s3GCKAFTABYL7mCLW8qojOytlk0Pw6qCkqDKuj5nlRYKQIzRJ3J2Hu2NC1oOfNcK9dtPdKzzJYZdIo3RIZToQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            using var rsa = RSA.Create();
            rsa.FromXmlString(pubKeyXml);
            // 签名原文：归一化机器码|到期日
            string normCode = LicenseService.NormalizeMachineCode(code);
            // The signed message is the SHA-256 hash of the UTF-8 text "normalizedCode|expires",
            // checked with PKCS#1 v1.5 padding; invalid Base64 throws and gives false.
            byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normCode + "|" + expires));
            byte[] sig = Convert.FromBase64String(lic.Trim());
            return rsa.VerifyHash(bytes, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    private static string BuildVerifyUrl(string serverUrl, string machineCode)
    {
        string baseUrl = string.IsNullOrWhiteSpace(serverUrl) ? DefaultServerUrl : serverUrl.Trim();
        // The verify parameters are appended with & when the URL already has a query string,
        // otherwise with ?.
        char sep = baseUrl.IndexOf('?') >= 0 ? '&' : '?';
        return baseUrl + sep + "op=verify&code=" + Uri.EscapeDataString(machineCode);
    }

    // 极简 JSON 字符串提取（避免依赖反序列化，字段均为简单字符串）
    private static string ExtractString(string json, string key)
    {
        try
        {
            // Matches only "key": with no space before the colon, uses the first occurrence, and
            // accepts only string values; {"status": "ok"} gives "ok". A backslash keeps the
            // following character as is, so \n becomes 'n', and an unterminated string returns
            // what was read.
            string token = "\"" + key + "\":";
            int pos = json.IndexOf(token, StringComparison.Ordinal);
            if (pos < 0) return "";
            pos += token.Length;
            while (pos < json.Length && (json[pos] == ' ' || json[pos] == '\t')) pos++;
            if (pos >= json.Length || json[pos] != '"') return "";
            var sb = new StringBuilder();
            pos++;
            for (; pos < json.Length && json[pos] != '"'; pos++)
            {
                // 转义字符：取反斜杠后面的字符本身
                if (json[pos] == '\\' && pos + 1 < json.Length) pos++;
                sb.Append(json[pos]);
            }
            return sb.ToString();
        }
        catch { return ""; }
    }
}
