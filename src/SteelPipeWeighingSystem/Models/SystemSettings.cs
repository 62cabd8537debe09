/*
 * Holds the application's serializable settings, with a default in each property initializer for
 * the scale link, label printing, QR and barcode rules, company text, database, last-used inputs,
 * weight limits and update and licence endpoints. Almost every member is a plain auto-property.
 * GetEffectiveScaleChannels is the only logic. When ScaleChannels is null or empty, it builds a
 * one-entry channel list from the older single-port fields and stores that list back on the
 * object. It then marks the channel whose name matches CurrentScaleChannel, so CurrentScaleChannel
 * should be set before the call if the mark is to reflect it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SteelPipeWeighingSystem.Models
{
    [Serializable]
    public class SystemSettings
    {
        /// <summary>
        /// Within this class, PortName through StableDelayMs are read only by
        /// GetEffectiveScaleChannels, which copies them into a synthesized channel when
        /// ScaleChannels has no entries.
        /// </summary>
        public string PortName { get; set; } = "COM1";
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public int StopBits { get; set; }
        public int Parity { get; set; } = 0; // 0 None, 1 Odd, 2 Even
        public int CommType { get; set; } = 0; // 0 = COM (SerialPort), 1 = TCP
        public string WeightParsePattern { get; set; } = string.Empty;
        public int StableDelayMs { get; set; } = 800;

        /// <summary>多通道天平配置（COM + TCP 等）；为空时由旧字段在运行时合成</summary>
        public List<ScaleChannel> ScaleChannels { get; set; } = new List<ScaleChannel>();
        /// <summary>当前选中的配置通道名称（用于对比区分）</summary>
        public string CurrentScaleChannel { get; set; } = string.Empty;

        /// <summary>
        /// Returns the ScaleChannels list itself rather than a new list, so changes a caller makes
        /// to the returned channels stay in these settings. For example, with no channels, PortName
        /// "COM3" and BaudRate 9600, the result is one enabled Serial channel on COM3 at 9600, and
        /// a blank or whitespace PortName becomes COM1.
        /// </summary>
        public List<ScaleChannel> GetEffectiveScaleChannels()
        {
            if (ScaleChannels == null || ScaleChannels.Count == 0)
            {
                // Assigning the synthesized list back to ScaleChannels keeps it, so later calls
                // and any serialization of this object see that channel instead of rebuilding it
                // from the old fields.
                ScaleChannels = new List<ScaleChannel>
                {
                    new ScaleChannel
                    {
                        Name = "称重仪表",
                        ChannelType = "Serial",
                        PortName = string.IsNullOrWhiteSpace(PortName) ? "COM1" : PortName,
                        BaudRate = BaudRate,
                        DataBits = DataBits,
                        StopBits = StopBits,
                        Parity = Parity,
                        CommType = CommType,
                        WeightParsePattern = WeightParsePattern,
                        StableDelayMs = StableDelayMs,
                        Enabled = true
                    }
                };
            }
            // Each call rewrites CurrentMark on every channel: channels whose Name equals
            // CurrentScaleChannel get the dot and all others get an empty string. Duplicate names
            // would all be marked, and the comparison is ordinal and case-sensitive.
            foreach (var ch in ScaleChannels)
                ch.CurrentMark = ch.Name == CurrentScaleChannel ? "●" : "";
            return ScaleChannels;
        }

        public string PrinterName { get; set; } = "1HP MFP M436 PCL6";
        public float PaperWidth { get; set; } = 100.0f;
        public float PaperHeight { get; set; } = 80.0f;
        public int PrintMode { get; set; } = 1; // 1 是称重即打印电子标签, 0 是稳定后手动打印
        public int PrintPaperType { get; set; } = 1;
        public int AutoPrintDelayMs { get; set; } = 1000;
        public int PrintCopies { get; set; } = 1;
        public float PrintOffsetX { get; set; } = 0f;
        public float PrintOffsetY { get; set; } = 0f;

        public string QrCodeUrlPrefix { get; set; } = "http://203.0.113.10:8081/query.php?code=";
        public int QrCodeRule { get; set; } = 4; // 0=流水号 1=批次号+流水号 2=随机码 3=完整信息 4=查询链接
        public int QrLookupMode { get; set; } = 1; // 0=局域网查询(本机扫描服务) 1=公网地址(URL前缀)
        public int LookupPort { get; set; } = 8088;

        public int BarcodeRule { get; set; } = 2; // 0=流水号, 1=批次号+流水号, 2=产品+批次号

        public string CompanyName { get; set; } = "钢管桥梁专业生产厂家";
        public string Manufacturer { get; set; } = "示例制造有限公司";
        public string SalesHotline { get; set; } = "400-000-0000";
        public string CompanyAddress { get; set; } = "示例市示例区示例路1号";

        public string DefaultExecStandard { get; set; } = "GB/T 3091-2015";
        public string DefaultSteelGrade { get; set; } = "Q235B";
        public string DefaultTeam { get; set; } = "3班";
        public string DefaultInspector { get; set; } = "王某某";

        public string DbPath { get; set; } = "Data/weighing.db";
        public string DatabaseProvider { get; set; } = "Sqlite"; // Sqlite 或 SqlServer
        public string SqlServerConnection { get; set; } = "Server=localhost\\SQL2019,14330;Database=SteelPipeWeighing;Trusted_Connection=True;Encrypt=False;TrustServerCertificate=True;Connect Timeout=10";
        public string CurrentTemplate { get; set; } = "新模板";

        public string LastProductName { get; set; } = "低压流体输送用焊接钢管";
        public string LastSpecText { get; set; } = "DN100/OD114.3\u00d74.0\u00d76000mm";
        public int LastQuantity { get; set; } = 19;
        /// <summary>
        /// The default dictionary compares team-name keys ordinally and case-sensitively, so names
        /// that differ only in case get separate entries.
        /// </summary>
        public Dictionary<string, string> TeamLastInspector { get; set; } = new Dictionary<string, string>(); // 独立记录班组名称对应的探伤员
        public string LastInspector { get; set; } = "";
        public bool AutoSaveRecord { get; set; } = true; // 默认开启称重自动保存记录
        public int WeightDecimals { get; set; } // 0=整数(kg), 1=一位小数
        public decimal MinWeight { get; set; } = 300m; // 低于此值判不合格(单位 kg)
        public decimal MaxWeight { get; set; } = 8000m; // 高于此值判不合格(单位 kg)
        public string BatchNoFormat { get; set; } = "{yyyyMMdd}{seq:4}"; // 批次模板
        public string SerialNoFormat { get; set; } = "{yyyyMMddHHmmss}{seq:4}"; // 序列模板
        public string UpdateServerUrl { get; set; } = "http://203.0.113.10:8081/"; // 远端服务器地址
        public bool AutoCheckUpdate { get; set; } = true; // 启动时自动检查
        public string OnlineLicenseUrl { get; set; } = "http://203.0.113.10:8081/license.php"; // 在线授权端点
    }
}
