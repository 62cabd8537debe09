using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystemWpf.Services
{
    /// <summary>
    /// 在线更新：读取 &lt;服务器&gt;/version.json，与本程序版本比较，下载并启动更新包。
    /// 同步方法，由页面放在后台线程调用。
    /// </summary>
    public static class UpdateService
    {
        /// <summary>最近一次失败的原因（成功时为空）</summary>
        public static string LastError { get; private set; } = "";

        /// <summary>更新服务器地址（取自系统设置，默认值兜底）</summary>
        public static string LoadUpdateServerUrl()
        {
            try
            {
                SystemSettings settings = new SettingsManager("settings.json").Load();
                return string.IsNullOrWhiteSpace(settings.UpdateServerUrl)
                    ? "http://203.0.113.10:8081/" : settings.UpdateServerUrl;
            }
            catch { return "http://203.0.113.10:8081/"; }
        }

        /// <summary>拉取版本文件；任何失败返回 null 并设置 LastError。</summary>
        public static UpdateInfo? FetchUpdateInfo(string server)
        {
            LastError = "";
            try
            {
                string url = server.Trim().TrimEnd('/') + "/version.json";
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                string json = http.GetStringAsync(url).GetAwaiter().GetResult();
                // 内容为 JSON null 时也算失败
                return JsonSerializer.Deserialize<UpdateInfo>(json) ?? throw new JsonException("version.json");
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>服务器版本是否高于本程序集版本；版本号无法解析时视为不更新。</summary>
        public static bool IsNewerThanCurrent(UpdateInfo info)
        {
            Version? current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return Version.TryParse(info.CurrentVersion?.Trim(), out var remote)
                   && current != null && remote > current;
        }

        /// <summary>下载更新包到临时更新目录并用系统外壳启动；任一步失败返回 false 并设置 LastError。</summary>
        public static bool DownloadAndLaunch(string url)
        {
            LastError = "";
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "SteelPipeWeighingUpdate");
                Directory.CreateDirectory(dir);
                string name = Path.GetFileName(new Uri(url).LocalPath);
                string file = Path.Combine(dir, string.IsNullOrEmpty(name) ? "update.exe" : name);

                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                {
                    byte[] data = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                    File.WriteAllBytes(file, data);
                }

                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }
    }
}
