/*
 * Serializable settings for one weighing-indicator connection, serial or TCP as chosen by
 * ChannelType. Only the exact string "Tcp" selects TCP in the display properties; any other value
 * shows the COM port. CurrentMark is excluded from JSON, so the dialog's selection marker is not
 * stored with the settings.
 */
using System;
using System.Text.Json.Serialization;

namespace SteelPipeWeighingSystem.Models
{
    /// <summary>
    /// 称重仪表通道配置（互相独立）
    /// </summary>
    [Serializable]
    public class ScaleChannel
    {
        /// <summary>显示名称，如 "1号称重仪表"</summary>
        public string Name { get; set; } = "称重仪表";

        /// <summary>通道类型：Serial / Tcp</summary>
        public string ChannelType { get; set; } = "Serial";

        /// <summary>COM 端口名（仅 RS-232 使用）</summary>
        public string PortName { get; set; } = "COM1";

        /// <summary>TCP 主机地址（仅 TCP 使用）</summary>
        public string Host { get; set; } = "";

        /// <summary>TCP 端口（仅 TCP 使用）</summary>
        public int TcpPort { get; set; } = 4001;

        /// <summary>
        /// The serial framing values are plain integers with no range check here; StopBits has no
        /// initializer and starts at 0.
        /// </summary>
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public int StopBits { get; set; }
        public int Parity { get; set; } = 0; // 0=None,1=Odd,2=Even
        public int CommType { get; set; } = 0; // 0=标准输出, 1=应答模式

        /// <summary>自定义解析正则表达式（为空则尝试自动识别）</summary>
        public string WeightParsePattern { get; set; } = string.Empty;

        /// <summary>稳定判定延迟时间（ms），连续多久读数不变才判定稳定。默认 500</summary>
        public int StableDelayMs { get; set; } = 500;

        /// <summary>启用开关：勾选后称重仪表字段可正常使用，取消勾选则置灰</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>显示格式：名称（COM1）或 名称（192.168.1.100:4001）</summary>
        public string Display => Name + "（" + (ChannelType=="Tcp" ? $"{Host}:{TcpPort}" : PortName) + "）";

        /// <summary>表格中显示的类型缩写</summary>
        public string TypeText => ChannelType == "Tcp" ? "TCP" : "COM";

        /// <summary>表格中显示的地址（COM名 或 IP:端口）</summary>
        public string AddrText => ChannelType == "Tcp" ? $"{Host}:{TcpPort}" : PortName;

        /// <summary>启用状态显示文字</summary>
        public string EnabledText => Enabled ? "✔" : "✘";

        /// <summary>显示设置对话框中被选中时的标记（✔ 或 空白）</summary>
        [JsonIgnore]
        public string CurrentMark { get; set; } = "";
    }
}
