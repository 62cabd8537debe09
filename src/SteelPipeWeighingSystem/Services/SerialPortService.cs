/*
 * Reads weight frames from a scale over a serial port, raises an event for every received line,
 * and raises a separate stable-weight event once the reading has stopped changing. Open configures
 * the port from the current Channel and subscribes to its data and error events. Incoming text is
 * buffered, split on CR/LF, and each complete line is parsed and published. Each change in a
 * positive weight restarts a one-shot timer, so the timer only fires after the value has held for
 * the channel's delay. The receive path and the timer callback share the last-weight and
 * last-stable fields.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Timers;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystem.Services
{
    /// <summary>
    /// 串口通信服务 - 处理与电子地磅的通信
    /// </summary>
    public class SerialPortService : IScaleService, IDisposable
    {
        private SerialPort? _serialPort;
        private System.Timers.Timer? _stableTimer;
        /// <summary>
        /// Most recent positive weight that differed from the previous one by more than 0.001; zero
        /// or negative readings never overwrite it.
        /// </summary>
        private decimal _lastWeight;
        private DateTime _lastChangeTime;
        /// <summary>
        /// Last weight published through WeightStable and when it was published; together they
        /// suppress repeats within 8 seconds.
        /// </summary>
        private decimal _lastStableWeight;
        private DateTime _lastStableTime = DateTime.MinValue;
        private bool _isStable = false;
        /// <summary>
        /// Holds a trailing partial line between DataReceived callbacks until its CR or LF arrives.
        /// </summary>
        private readonly StringBuilder _receiveBuffer = new StringBuilder();

        /// <summary>
        /// 称重通道配置
        /// </summary>
        public ScaleChannel Channel { get; private set; }

        /// <summary>
        /// 当前通道名称
        /// </summary>
        public string ChannelName => Channel.Name;

        /// <summary>
        /// 串口是否已打开
        /// </summary>
        public bool IsOpen => _serialPort?.IsOpen ?? false;

        /// <summary>
        /// 最后收到的数据时间（用于稳定性检测）
        /// </summary>
        public DateTime LastDataTime { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// 数据帧计数（用于稳定性检测）
        /// </summary>
        public long DataFrameCount { get; private set; }

        /// <summary>
        /// 重量接收事件
        /// </summary>
        public event EventHandler<WeightReceivedEventArgs>? WeightReceived;

        /// <summary>
        /// 稳定重量接收事件（周期性推送，用于补录失败的称重记录）
        /// </summary>
        public event EventHandler<WeightReceivedEventArgs>? WeightStable;

        /// <summary>
        /// 串口错误事件
        /// </summary>
        public event EventHandler<string>? PortError;

        /// <summary>
        /// 串口状态变化事件
        /// </summary>
        public event EventHandler<bool>? PortStateChanged;

        /// <summary>
        /// Takes the first effective channel, so the settings must yield at least one channel or
        /// indexing throws.
        /// </summary>
        public SerialPortService(SystemSettings settings)
        {
            var channels = settings.GetEffectiveScaleChannels();
            Channel = channels[0];
            InitStableTimer();
        }

        /// <summary>
        /// 使用指定通道创建服务
        /// </summary>
        public SerialPortService(ScaleChannel channel)
        {
            Channel = channel ?? throw new ArgumentNullException(nameof(channel));
            InitStableTimer();
        }

        private void InitStableTimer()
        {
            // The interval is floored at 50 ms, so a StableDelayMs of 0 gives 50 ms and 300 gives
            // 300 ms; AutoReset false makes each Start fire once.
            _stableTimer = new System.Timers.Timer(Math.Max(50, Channel.StableDelayMs))
            {
                AutoReset = false
            };
            _stableTimer.Elapsed += OnStableTimerElapsed;
        }

        /// <summary>
        /// 获取系统可用的串口列表
        /// </summary>
        public static string[] GetAvailablePorts()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// 打开串口
        /// </summary>
        public bool Open()
        {
            // Any failure while building or opening the port is reported through PortError and
            // returns false instead of throwing.
            try
            {
                // Releases any previous port first, so calling Open again reopens with the current
                // Channel; this also raises PortStateChanged(false) before the new port opens.
                Close();

                // Parity codes 1 to 4 map to Odd, Even, Mark and Space, and any other value gives
                // None.
                _serialPort = new SerialPort
                {
                    PortName = Channel.PortName,
                    BaudRate = Channel.BaudRate,
                    DataBits = Channel.DataBits,
                    StopBits = Channel.StopBits switch
                    {
                        1 => StopBits.OnePointFive,
                        2 => StopBits.Two,
                        _ => StopBits.One
                    },
                    Parity = Channel.Parity switch
                    {
                        1 => Parity.Odd,
                        2 => Parity.Even,
                        3 => Parity.Mark,
                        4 => Parity.Space,
                        _ => Parity.None
                    },
                    ReadTimeout = 1000,
                    WriteTimeout = 1000,
                    Encoding = Encoding.ASCII,
                    // 强制拉高 DTR/RTS
                    DtrEnable = true,
                    RtsEnable = true
                };

                _serialPort.DataReceived += OnDataReceived;
                _serialPort.ErrorReceived += OnErrorReceived;
                _serialPort.Open();

                // Resets the per-connection counters so LastDataTime stays MinValue until the new
                // port delivers data.
                LastDataTime = DateTime.MinValue;
                DataFrameCount = 0;

                PortStateChanged?.Invoke(this, true);
                return true;
            }
            catch (Exception ex)
            {
                PortError?.Invoke(this, $"打开串口失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 关闭串口
        /// </summary>
        public void Close()
        {
            try
            {
                // Stops a pending stability check so it cannot fire for a port that is being torn
                // down.
                _stableTimer?.Stop();

                if (_serialPort != null)
                {
                    // Handlers are detached before Close so no late callbacks reach this instance.
                    _serialPort.DataReceived -= OnDataReceived;
                    _serialPort.ErrorReceived -= OnErrorReceived;

                    if (_serialPort.IsOpen)
                    {
                        _serialPort.Close();
                    }

                    _serialPort.Dispose();
                    _serialPort = null;
                }

                // Raised even when no port existed; any exception during shutdown is swallowed.
                PortStateChanged?.Invoke(this, false);
            }
            catch { }
        }

        /// <summary>
        /// 更新通道配置（仅用于当前通道的参数更新）
        /// </summary>
        public void UpdateChannel(ScaleChannel channel)
        {
            if (channel == null) return;
            // Only the stored channel and timer interval change; port parameters take effect on
            // the next Open, while the parse pattern is used from the next line.
            Channel = channel;
            _stableTimer!.Interval = Math.Max(50, channel.StableDelayMs);
        }

        public void UpdateSettings(SystemSettings settings)
        {
            if (settings == null) return;
            var channels = settings.GetEffectiveScaleChannels();
            Channel = channels[0];
            _stableTimer!.Interval = Math.Max(50, Channel.StableDelayMs);
        }

        /// <summary>
        /// 发送指令到秤（部分型号支持发送指令读取重量）
        /// </summary>
        public bool SendCommand(string command)
        {
            // Returns false without raising PortError when the port is not open.
            if (_serialPort == null || !_serialPort.IsOpen)
                return false;

            try
            {
                // The string is written using the port's ASCII encoding.
                _serialPort.Write(command);
                return true;
            }
            catch (Exception ex)
            {
                PortError?.Invoke(this, $"发送指令失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 向串口写入原始字节数组
        /// </summary>
        public bool SendBytes(byte[] data)
        {
            if (_serialPort == null || !_serialPort.IsOpen)
                return false;

            try
            {
                _serialPort.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception ex)
            {
                PortError?.Invoke(this, $"发送数据失败: {ex.Message}");
                return false;
            }
        }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // The port may already be nulled by Close when a late callback arrives.
                if (_serialPort == null) return;

                string data = _serialPort.ReadExisting();

                if (string.IsNullOrEmpty(data)) return;

                LastDataTime = DateTime.Now;
                // Counts read callbacks, not parsed lines, so one callback carrying several lines
                // adds one.
                DataFrameCount++;

                // 累积缓冲区数据
                _receiveBuffer.Append(data);

                // 尝试提取完整帧
                string buffer = _receiveBuffer.ToString();
                // Empty entries are dropped, so "12.5\r\n13." gives ["12.5", "13."]: the first is
                // processed below and "13." stays buffered because the text does not end in CR or
                // LF. A chunk of only line endings yields no lines and is left in the buffer to be
                // discarded by a later split.
                var lines = buffer.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                if (lines.Length > 0)
                {
                    // 处理所有完整行（除了最后一行）
                    for (int i = 0; i < lines.Length - 1; i++)
                    {
                        ProcessLine(lines[i]);
                    }

                    // 缓冲区处理：保留最后一行（可能不完整）
                    if (buffer.EndsWith("\r") || buffer.EndsWith("\n"))
                    {
                        // 最后一行也是完整的
                        ProcessLine(lines[lines.Length - 1]);
                        // The whole buffer ended in a line terminator, so nothing partial remains.
                        _receiveBuffer.Clear();
                    }
                    else
                    {
                        // 最后一行可能不完整，保留在缓冲区
                        _receiveBuffer.Clear();
                        // The retained fragment is joined with the next chunk, completing frames
                        // that arrive split across reads.
                        _receiveBuffer.Append(lines[lines.Length - 1]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse or handler exceptions are reported instead of escaping the serial event
                // thread.
                PortError?.Invoke(this, $"数据接收错误: {ex.Message}");
            }
        }

        private void ProcessLine(string line)
        {
            // 去除前后空白
            line = line.Trim();
            if (string.IsNullOrEmpty(line)) return;

            // 解析重量
            decimal weight = ScaleDataParser.Parse(line, Channel.WeightParsePattern, out string unit, out bool isStable);

            // Every non-empty line is published, including zero or unparsed weights, with the
            // parser's own stability flag.
            var eventArgs = new WeightReceivedEventArgs
            {
                RawData = line,
                Weight = weight,
                Unit = unit,
                IsStable = isStable,
                ReceiveTime = DateTime.Now
            };

            WeightReceived?.Invoke(this, eventArgs);

            // 数据帧稳定性检测
            if (weight > 0 && Math.Abs(weight - _lastWeight) > 0.001m)
            {
                // Identical readings do not restart the timer, so it measures time since the last
                // real change rather than since the last frame.
                _lastWeight = weight;
                _lastChangeTime = DateTime.Now;
                _isStable = false;

                // 重置稳定计时器：两次数据之间的最小间隔
                _stableTimer!.Stop();
                _stableTimer.Start();
            }
        }

        /// <summary>
        /// Runs on a timer thread after the weight has held unchanged for the configured delay.
        /// </summary>
        private void OnStableTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            // 定时器触发：检查当前重量是否已静止
            if (_lastWeight > 0)
            {
                _isStable = true;

                // 已检测到稳定称重值
                var now = DateTime.Now;
                // Tolerance matches the change threshold in ProcessLine, so values within 0.001
                // count as the same weight.
                bool sameAsLastStable = _lastStableWeight > 0 && Math.Abs(_lastWeight - _lastStableWeight) < 0.001m;

                // Example: 1250 published at t=0, a dip to 1249, then 1250 settles again at t=3 s,
                // which is suppressed; if it settles again at t=9 s, it is published.
                if (sameAsLastStable && (now - _lastStableTime).TotalSeconds < 8)
                {
                    // 8秒内检测到相同稳定重量，不再重复输出
                    return;
                }

                _lastStableWeight = _lastWeight;
                _lastStableTime = now;

                // 触发稳定重量事件（周期性推送，用于补录失败的称重）
                var stableArgs = new WeightReceivedEventArgs
                {
                    RawData = "",
                    Weight = _lastWeight,
                    Unit = "kg",
                    IsStable = true,
                    ReceiveTime = DateTime.Now
                };
                WeightStable?.Invoke(this, stableArgs);
            }
        }

        private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Reports the SerialError type, such as framing or overrun, without closing the port.
            PortError?.Invoke(this, $"串口错误: {e.EventType}");
        }

        public void Dispose()
        {
            Close();
            // Close has already stopped the timer, so disposing it afterward leaves no pending
            // callback from this instance.
            _stableTimer?.Dispose();
        }
    }
}
