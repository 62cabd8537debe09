using System;
using System.IO.Ports;

namespace SteelPipeWeighingSystem.Services;

/// <summary>
/// ReceiveTime is local time at creation unless set. Unit defaults to "kg", like the parser.
/// </summary>
public class WeightReceivedEventArgs : EventArgs
{
    /// <summary>
    /// 地磅传回的原始数据
    /// </summary>
    public string RawData { get; set; } = string.Empty;

    /// <summary>
    /// 解析后的重量（通常为千克）
    /// </summary>
    public decimal Weight { get; set; }

    /// <summary>
    /// 单位（kg/t）
    /// </summary>
    public string Unit { get; set; } = "kg";

    /// <summary>
    /// 是否是稳定后的数值（排除跳动数值）
    /// </summary>
    public bool IsStable { get; set; }

    /// <summary>
    /// 数据接收时间
    /// </summary>
    public DateTime ReceiveTime { get; set; } = DateTime.Now;
}
