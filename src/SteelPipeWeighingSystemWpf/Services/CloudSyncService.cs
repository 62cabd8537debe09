using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystemWpf.Services
{
    /// <summary>把保存好的称重记录推送到远端服务器（&lt;远端地址&gt;/sync.php）。</summary>
    public static class CloudSyncService
    {
        /// <summary>
        /// 后台以 JSON POST 记录；失败不抛出，done（可为空）收到是否成功。
        /// settings.json 在调用线程上读取（称重页在 UI 线程保存它），只有 POST 在后台。
        /// </summary>
        public static void PushRecord(SteelPipeRecord record, Action<bool>? done)
        {
            // 远端地址取自 settings.json（与关于页相同的读法与默认值）
            string server = UpdateService.LoadUpdateServerUrl();
            Task.Run(async () =>
            {
                bool ok = false;
                try
                {
                    string url = server.Trim().TrimEnd('/') + "/sync.php";

                    string json = JsonSerializer.Serialize(record);
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    using var resp = await http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).ConfigureAwait(false);
                    ok = resp.IsSuccessStatusCode;
                }
                catch { /* 推送失败不影响称重流程 */ }
                try { done?.Invoke(ok); } catch { }
            });
        }
    }
}
