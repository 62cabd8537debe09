/*
 * Decides at startup whether this machine is registered, in trial or expired. A machine code is
 * hashed from registry identifiers, the machine name and the core count. A registration code is a
 * Base64 RSA signature over that code, checked against the embedded public key. The trial start
 * and any registration code are stored in a license file that is XOR-masked, Base64-encoded and
 * carries a short SHA-256 tag over its first three fields. CheckLicense reads that file, starts or
 * resets the trial when needed and counts days, while TryActivate verifies a code and rewrites the
 * file, keeping the recorded trial start.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SteelPipeWeighingSystem.Services
{
    /// <summary>授权状态</summary>
    public enum LicenseType
    {
        /// <summary>试用中（受最大试用天数限制）</summary>
        Trial,
        /// <summary>已注册（机器授权码验证通过）</summary>
        Registered,
        /// <summary>试用期已过且未注册</summary>
        Expired
    }

    /// <summary>授权检查结果</summary>
    public sealed class LicenseInfo
    {
        /// <summary>
        /// Type decides which other fields matter: TrialDaysLeft is 0 for Registered and Expired
        /// results.
        /// </summary>
        public LicenseType Type { get; init; }
        /// <summary>仅 Trial 有效：剩余试用天数（含今天，最少 1）</summary>
        public int TrialDaysLeft { get; init; }
        /// <summary>总试用天数上限</summary>
        public int TotalTrialDays { get; init; }
        /// <summary>本机机器码（受 RSA 签名绑定）</summary>
        public string MachineCode { get; init; } = "";
        /// <summary>是否已注册（无时间限制）</summary>
        public bool IsRegistered => Type == LicenseType.Registered;
        /// <summary>是否已过期不可用</summary>
        public bool IsExpired => Type == LicenseType.Expired;
    }

    /// <summary>
    /// 授权服务：机器码绑定 + 离线RSA验签 + 试用期计费
    /// - 机器码：基于机器固定标识的SHA256，16位十六进制（Group=XXXX-XXXX-XXXX-XXXX）
    /// - 授权码：用私钥对该机器码做 RSA-2048 签名后交付，本程序用内置公钥离线验签
    /// - 试用计费：首次启动写入 license.dat（XOR+Base64 混淆 + SHA256 防篡改校验）
    /// </summary>
    public static class LicenseService
    {
        /// <summary>最大试用天数（首启当天计为第 1 天）</summary>
        public const int TrialDays = 30;

        /// <summary>内置 RSA 公钥（XML 格式，2048 位）。</summary>
        public const string PublicKeyXml = "<RSAKeyValue><Modulus>3Ogf7lH7Woo8Un7V5VFmyOQc7cMSdz58Wcddby8lna0hmZzVzxQkaklTzDOZBFigdIMHINQkAjfRSzHTjP5IG/9cOPv+LjX0rfcfBW+86EYRphr69E6t8tOrVQPdO2VCSh1ruRSGuZQC6kJM7JJBs23lTbhhV0XvGZnsQBV35lzFI18WWaz/qAYNwdUha8LiE/WvUYC1n1JpEnF+UUYXFG1/n9vW1Jtoi2sc3sRRdy2sxFxQCZGMwD3KnXHyF3i01s3GCKAFTABYL7mCLW8qojOytlk0Pw6qCkqDKuj5nlRYKQIzRJ3J2Hu2NC1oOfNcK9dtPdKzzJYZdIo3RIZToQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Repeating key for ObfEncode and ObfDecode; changing it makes existing license files
        /// undecodable, which ReadFileData reports as no file, so the trial restarts.
        /// </summary>
        private static readonly byte[] _obfKey = Encoding.UTF8.GetBytes("SteelPipeWeighing@2026");
        private const string LicenseFileName = "license.dat";
        /// <summary>
        /// First field of the decoded file; ReadFileData rejects a file whose first field differs.
        /// </summary>
        private const string LicenseMagic = "SPWS-LIC";

        // ---------- 机器码 ----------

        /// <summary>
        /// 获取本机机器码（16位十六进制，Group=XXXX-XXXX-XXXX-XXXX）
        /// 依赖：注册表 MachineGuid + CPU 型号 + 机器名 + 核心数，SHA256后取前16位十六进制
        /// </summary>
        public static string GetMachineCode()
        {
            // The parts are concatenated with no separator, and a failed registry read adds
            // nothing, so the code can still be derived from the machine name and processor count
            // alone.
            var sb = new StringBuilder();
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                sb.Append(key?.GetValue("MachineGuid") ?? "");
            }
            catch { /* 无权限/无注册表读取能力时忽略 */ }

            try
            {
                using var key2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                sb.Append(key2?.GetValue("ProcessorName") ?? "");
            }
            catch { /* 忽略 */ }

            sb.Append(Environment.MachineName);
            sb.Append(Environment.ProcessorCount);

            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
            // Keeps only the first 16 hex characters (8 bytes) of the 64-character digest.
            var hex = Convert.ToHexString(hash)[..16].ToUpperInvariant();
            // Splits the result into four groups of four, e.g. 1A2B3C4D5E6F7A8B becomes
            // 1A2B-3C4D-5E6F-7A8B.
            return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
        }

        /// <summary>
        /// 归一化机器码用于比对：仅保留字母数字并转大写，忽略分隔符与大小写差异
        /// </summary>
        public static string NormalizeMachineCode(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "";
            // Example: "1a2b 3c4d-5e6f 7a8b" reduces to 1A2B3C4D5E6F7A8B and is regrouped as
            // 1A2B-3C4D-5E6F-7A8B.
            var raw = new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            // Input that does not reduce to exactly 16 letters or digits is returned trimmed and
            // uppercased but not regrouped.
            if (raw.Length != 16) return code.Trim().ToUpperInvariant();
            return string.Join("-", Enumerable.Range(0, 4).Select(i => raw.Substring(i * 4, 4)));
        }

        // ---------- 授权码（RSA 离线验签） ----------

        /// <summary>
        /// 用内置公钥验证授权码是否对应当前机器码（RSA-2048-SHA256 + PKCS#1 v1.5）
        /// 授权码为 Base64(signature)，签名原文 = UTF8(归一化后的机器码)
        /// </summary>
        public static bool VerifyLicenseCode(string? machineCode, string? licenseCode)
        {
            if (string.IsNullOrWhiteSpace(machineCode) || string.IsNullOrWhiteSpace(licenseCode))
                return false;
            try
            {
                var normalized = NormalizeMachineCode(machineCode);
                // Normalized strings shorter than 16 characters are refused before any RSA work.
                if (normalized.Length < 16) return false;

                using var rsa = RSA.Create();
                rsa.FromXmlString(PublicKeyXml);
                // The signed message is the grouped, hyphenated form, so the issuing side must
                // sign the SHA-256 of exactly that string's UTF-8 bytes.
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
                var sig = Convert.FromBase64String(licenseCode.Trim());
                // Any exception, such as malformed Base64 in the license code, reaches the catch
                // and counts as invalid.
                return rsa.VerifyHash(hash, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch { return false; }
        }

        // ---------- 许可文件（试用计费） ----------

        /// <summary>授权文件路径：优先软件同目录，否则回退到 %APPDATA%</summary>
        public static string LicenseFilePath
        {
            get
            {
                try
                {
                    // The executable's directory is used whenever it exists; the per-user
                    // application-data folder is only a fallback, created on demand, and the path
                    // is recomputed on every access.
                    var dir = AppDomain.CurrentDomain.BaseDirectory;
                    if (Directory.Exists(dir)) return Path.Combine(dir, LicenseFileName);
                }
                catch { }
                var alt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SteelPipeWeighingSystem");
                Directory.CreateDirectory(alt);
                return Path.Combine(alt, LicenseFileName);
            }
        }

        /// <summary>读取许可文件并做 SHA256 完整性校验（MAGIC|machineCode|trialStartTicks|signature|registrationCode）</summary>
        private static (string? machineCode, long trialStartTicks, string regLicense) ReadFileData()
        {
            try
            {
                // A missing, undecodable, malformed or wrongly tagged file yields (null, 0, ""),
                // which CheckLicense treats as a first run.
                if (!File.Exists(LicenseFilePath)) return (null, 0L, "");
                var raw = ObfDecode(File.ReadAllText(LicenseFilePath, Encoding.UTF8));
                var parts = raw.Split('|');
                if (parts.Length < 4 || parts[0] != LicenseMagic) return (null, 0L, "");
                var sig = parts[3];
                var expected = ComputeSig(parts[0], parts[1], parts[2]);
                // The tag covers only the magic, the machine code and the ticks; the fifth field,
                // the registration code, is instead checked by RSA in CheckLicense.
                if (sig != expected) return (null, 0L, "");
                var trialStr = parts[2];
                // An unparsable tick count becomes 0, which CheckLicense also treats as no trial
                // started; the stored machine code is returned, but CheckLicense only tests it for
                // null.
                var trialVal = long.TryParse(trialStr, out var tt) ? tt : 0L;
                var reg = parts.Length > 4 ? parts[4] : "";
                return (parts[1], trialVal, reg);
            }
            catch { return (null, 0L, ""); }
        }

        private static void WriteFileData(string machineCode, long trialStartTicks, string registrationCode)
        {
            try
            {
                // Field order must match ReadFileData: magic|machine|ticks|tag|registration, and
                // an empty registration code still leaves a trailing fifth field.
                var body = string.Join("|", LicenseMagic, machineCode, trialStartTicks.ToString());
                var sig = ComputeSig(LicenseMagic, machineCode, trialStartTicks.ToString());
                var data = string.Join("|", body, sig, registrationCode);
                // Replaces the whole file; write failures are swallowed, so the trial state just
                // isn't saved.
                File.WriteAllText(LicenseFilePath, ObfEncode(data), Encoding.UTF8);
            }
            catch { /* 没有写权限时静默失败 */ }
        }

        private static string ComputeSig(string magic, string machineCode, string trialTicks)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(magic + "|" + machineCode + "|" + trialTicks)))[..8];

        private static string ObfEncode(string plainText)
        {
            var bytes = Encoding.UTF8.GetBytes(plainText);
            // XOR with the key repeated cyclically; running the same loop again restores the
            // original bytes, which is how ObfDecode reverses it.
            for (var i = 0; i < bytes.Length; i++) bytes[i] ^= _obfKey[i % _obfKey.Length];
            return Convert.ToBase64String(bytes);
        }

        private static string ObfDecode(string base64Text)
        {
            var bytes = Convert.FromBase64String(base64Text);
            for (var i = 0; i < bytes.Length; i++) bytes[i] ^= _obfKey[i % _obfKey.Length];
            return Encoding.UTF8.GetString(bytes);
        }

        // ---------- 公共方法 ----------

        /// <summary>启动时调用：返回授权状态（已注册/试用/已过期），已注册时忽略日期</summary>
        public static LicenseInfo CheckLicense()
        {
            var machineCode = GetMachineCode();
            var (storedCode, trialStartTicks, regLicense) = ReadFileData();

            // 先看是否已注册（机器码匹配即直接通过，不再看日期）
            if (!string.IsNullOrEmpty(regLicense) && VerifyLicenseCode(machineCode, regLicense))
            {
                // Registration is checked first, so a valid signature for the current machine code
                // returns here without looking at any trial date.
                return new LicenseInfo
                {
                    Type = LicenseType.Registered,
                    TrialDaysLeft = 0,
                    TotalTrialDays = TrialDays,
                    MachineCode = machineCode
                };
            }

            // 未注册：走试用计费
            var today = DateTime.Now.Date;
            // The trial start is kept as ticks of local midnight, so elapsed time comes out in
            // whole days.
            long trialTicks;

            // 未激活 → 从今天起计时
            if (storedCode == null || trialStartTicks <= 0)
            {
                // No file, a rejected file, or zero ticks starts the trial today and writes a new
                // file with an empty registration code.
                trialTicks = today.Ticks;
                WriteFileData(machineCode, trialTicks, "");
            }
            else
            {
                trialTicks = trialStartTicks;
                // 系统日期早于试用起始日期时，起始日期改为今天
                var trialDate = new DateTime(trialTicks).Date;
                // If the clock is behind the recorded start, the start moves to today and is
                // saved, giving 30 days left.
                if (today < trialDate)
                {
                    trialTicks = today.Ticks;
                    WriteFileData(machineCode, trialTicks, "");
                }
            }

            // Example: started on the 1st and checked on the 10th, elapsed is 9 and left is 21; on
            // the 31st elapsed is 30 and left is 0, so the result is expired and the start day
            // counts as day 1.
            var elapsedDays = (today - new DateTime(trialTicks).Date).Days;
            var left = TrialDays - elapsedDays;
            if (left <= 0)
            {
                return new LicenseInfo
                {
                    Type = LicenseType.Expired,
                    TrialDaysLeft = 0,
                    TotalTrialDays = TrialDays,
                    MachineCode = machineCode
                };
            }

            // Here left is between 1 and TrialDays, because the start is never after today.
            return new LicenseInfo
            {
                Type = LicenseType.Trial,
                TrialDaysLeft = left,
                TotalTrialDays = TrialDays,
                MachineCode = machineCode
            };
        }

        /// <summary>输入授权码激活：验证成功后写入许可文件，返回是否成功与失败原因</summary>
        public static bool TryActivate(string licenseCode, out string error)
        {
            var machineCode = GetMachineCode();
            // Verification uses a freshly computed machine code, so a code issued for another
            // machine fails here.
            if (!VerifyLicenseCode(machineCode, licenseCode))
            {
                error = "注册码无效，或与本机机器码不匹配。";
                return false;
            }
            var (_, trialStartTicks, _) = ReadFileData();
            // Keeps an existing trial start; without one, the activation day is recorded so the
            // file passes the tick check when it is read back.
            if (trialStartTicks <= 0) trialStartTicks = DateTime.Now.Date.Ticks;
            // Stored trimmed, matching the Trim that VerifyLicenseCode applies before Base64
            // decoding.
            WriteFileData(machineCode, trialStartTicks, licenseCode.Trim());
            error = "";
            return true;
        }
    }
}
