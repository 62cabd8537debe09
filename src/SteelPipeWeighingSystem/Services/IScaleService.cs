using System;

namespace SteelPipeWeighingSystem.Services
{
    /// <summary>
    /// 地磅通道服务接口（串口 SerialPortService / 网口 TcpScaleService）
    /// </summary>
    public interface IScaleService : IDisposable
    {
        /// <summary>通道名</summary>
        string ChannelName { get; }

        /// <summary>是否已打开</summary>
        bool IsOpen { get; }

        event EventHandler<WeightReceivedEventArgs>? WeightReceived;
        event EventHandler<WeightReceivedEventArgs>? WeightStable;
        event EventHandler<string>? PortError;
        event EventHandler<bool>? PortStateChanged;

        bool Open();
        void Close();
    }
}
