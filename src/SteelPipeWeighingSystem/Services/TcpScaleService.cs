/*
 * Reads weights from a scale reached through a serial-to-TCP server, acting as a TCP client. Open
 * starts a background connect with a 3-second timeout and returns at once; the result arrives
 * later through PortStateChanged or PortError. After connecting, ReadLoop decodes bytes as ASCII,
 * ProcessIncomingData splits the text into lines, and ProcessWeightData parses each line and
 * raises WeightReceived. Each new positive weight restarts a one-shot timer, and when the weight
 * holds for the channel's delay, OnStableTimerElapsed raises WeightStable. Events are raised on
 * background threads, so subscribers that touch UI must marshal.
 */
using System.Net.Sockets;
using System.Text;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystem.Services
{
    /// <summary>
    /// TCP 电子秤服务 - 通过串口服务器(TCP透传模式)读取重量数据
    /// 串口服务器将串口数据透传为TCP流，本服务作为TCP客户端连接服务器
    /// </summary>
    public class TcpScaleService : IScaleService, IDisposable
    {
        #region 字段

        private TcpClient? tcpClient;
        private NetworkStream? tcpStream;
        /// <summary>
        /// Replaced on every Open and cancelled by Close; each connect task and read loop keeps its
        /// own captured instance.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        // 通道配置
        private readonly ScaleChannel _channel;

        // 稳定判断
        private readonly System.Timers.Timer? _stableTimer;
        /// <summary>
        /// The last positive weight that differed from the one before it by more than 0.001; the
        /// stable timer reports this value.
        /// </summary>
        private decimal _lastWeight = 0;
        private DateTime _lastWeightTime = DateTime.MinValue;
        private decimal _lastStableWeight = 0;
        /// <summary>
        /// Used with _lastStableWeight to suppress repeat stable events for the same weight within
        /// 8 seconds.
        /// </summary>
        private DateTime _lastStableEmitTime = DateTime.MinValue;
        private bool _virtualStable = false;

        // 接收缓冲
        private readonly StringBuilder _buffer = new StringBuilder();

        // 通道状态追踪
        private DateTime _lastDataTime = DateTime.MinValue;
        private long _dataFrameCount = 0;
        /// <summary>
        /// Keeps a second read loop from starting on the same service.
        /// </summary>
        private volatile bool _isReading = false;

        #endregion

        #region 事件

        public event EventHandler<WeightReceivedEventArgs>? WeightReceived;
        public event EventHandler<WeightReceivedEventArgs>? WeightStable;
        public event EventHandler<string>? PortError;
        public event EventHandler<bool>? PortStateChanged;

        #endregion

        #region 属性

        /// <summary>通道实例</summary>
        public ScaleChannel Channel => _channel;

        /// <summary>通道名称</summary>
        public string ChannelName => _channel.Name;

        /// <summary>连接是否打开</summary>
        public bool IsOpen => tcpClient?.Connected == true;

        /// <summary>最后一次收到数据的时间</summary>
        public DateTime LastDataTime
        {
            get => _lastDataTime;
            private set => _lastDataTime = value;
        }

        /// <summary>已接收的数据帧计数</summary>
        public long DataFrameCount
        {
            get => _dataFrameCount;
            private set => _dataFrameCount = value;
        }

        #endregion

        #region 构造与析构

        public TcpScaleService(ScaleChannel channel)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
            // The delay is at least 50 ms, so a StableDelayMs of 0 becomes 50; AutoReset false
            // makes it fire once per restart.
            _stableTimer = new System.Timers.Timer(Math.Max(50, _channel.StableDelayMs))
            {
                AutoReset = false
            };
            _stableTimer.Elapsed += OnStableTimerElapsed;
        }

        #endregion

        #region 连接管理

        public bool Open()
        {
            try
            {
                // Tears down any earlier connection first; this also raises
                // PortStateChanged(false) even if nothing was open.
                Close();

                if (string.IsNullOrWhiteSpace(_channel.Host))
                {
                    PortError?.Invoke(this, "打开TCP连接失败: 未配置串口服务器IP");
                    return false;
                }

                tcpClient = new TcpClient();
                cancellationTokenSource = new CancellationTokenSource();

                // 在后台线程建立连接（非阻塞）
                string host = _channel.Host;
                int port = _channel.TcpPort;
                // Locals pin this attempt's client and token source, so a later Open or Close that
                // swaps the fields does not affect this task.
                var client = tcpClient;
                var cts = cancellationTokenSource;
                Task.Run(async () =>
                {
                    try
                    {
                        var connectTask = client.ConnectAsync(host, port);
                        var timeoutTask = Task.Delay(3000, cts.Token);
                        var completed = await Task.WhenAny(connectTask, timeoutTask);

                        // When the delay finishes first, the attempt is reported as a timeout and
                        // this client is closed.
                        if (completed != connectTask)
                        {
                            PortError?.Invoke(this, $"打开TCP连接失败: 连接超时（{host}:{port}，请检查串口服务器是否开启）");
                            try { client.Close(); } catch { }
                            return;
                        }

                        await connectTask;
                        // If Close ran while connecting, the fields now belong to a closed or
                        // newer connection and must not be set.
                        if (cts.IsCancellationRequested) return;

                        tcpStream = client.GetStream();
                        tcpStream.ReadTimeout = 5000;

                        // 重置状态追踪（连接新设备时重新计算）
                        LastDataTime = DateTime.MinValue;
                        // Counters are reset only after a successful connect, so they describe the
                        // current device.
                        DataFrameCount = 0;
                        PortStateChanged?.Invoke(this, true);

                        // 启动读取线程
                        StartReading();
                    }
                    catch (Exception ex)
                    {
                        if (!cts.IsCancellationRequested)
                            PortError?.Invoke(this, $"打开TCP连接失败: {ex.Message}");
                        try { client.Close(); } catch { }
                    }
                });

                // True means the connect attempt has started, not that the connection succeeded.
                return true;
            }
            catch (Exception ex)
            {
                PortError?.Invoke(this, $"打开TCP连接失败: {ex.Message}");
                return false;
            }
        }

        public void Close()
        {
            try
            {
                _stableTimer?.Stop();
                _isReading = false;

                try { cancellationTokenSource?.Cancel(); } catch { }
                try { cancellationTokenSource?.Dispose(); } catch { }

                if (tcpStream != null)
                {
                    try { tcpStream.Dispose(); } catch { }
                    tcpStream = null;
                }

                if (tcpClient != null)
                {
                    try { tcpClient.Close(); } catch { }
                    tcpClient = null;
                }

                PortStateChanged?.Invoke(this, false);
            }
            catch { }
        }

        #endregion

        #region 读取启动与稳定定时器

        /// <summary>
        /// 连接成功后在后台线程启动读取循环（已在读取时忽略）
        /// </summary>
        private void StartReading()
        {
            if (_isReading) return;
            _isReading = true;
            Task.Run(async () => await ReadLoop());
        }

        /// <summary>
        /// 稳定定时器到期 - 重量在延时内未变化，发射稳定重量
        /// 相同重量在 8 秒内不重复发射
        /// </summary>
        private void OnStableTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            if (_lastWeight > 0)
            {
                _virtualStable = true;
                DateTime now = DateTime.Now;
                // Example: 12.50 is reported, the reading briefly shows 12.51 and returns to 12.50
                // within 8 seconds; the second 12.50 is not reported again.
                bool sameAsLast = _lastStableWeight > 0 && Math.Abs(_lastWeight - _lastStableWeight) < 0.001m;
                if (sameAsLast && (now - _lastStableEmitTime).TotalSeconds < 8)
                    return;

                _lastStableWeight = _lastWeight;
                _lastStableEmitTime = now;
                // The stable event always reports "kg" and empty raw data, whatever unit the
                // parser returned for the frames.
                var args = new WeightReceivedEventArgs
                {
                    RawData = "",
                    Weight = _lastWeight,
                    Unit = "kg",
                    IsStable = true,
                    ReceiveTime = DateTime.Now
                };
                WeightStable?.Invoke(this, args);
            }
        }

        #endregion

        #region 数据读取循环

        private async Task ReadLoop()
        {
            byte[] readBuf = new byte[4096];
            // This connection's token source: a later Open replaces the field with a new one.
            var cts = cancellationTokenSource;

            // Reads until this connection's token is cancelled, the stream ends, or a read fails.
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    var stream = tcpStream;
                    if (stream == null || tcpClient == null || !tcpClient.Connected)
                        break;

                    int bytesRead = await stream.ReadAsync(readBuf, 0, readBuf.Length, cts.Token);
                    // Zero bytes means the server closed the connection.
                    if (bytesRead <= 0)
                        break;

                    // Non-ASCII bytes decode as '?', so frames are expected to be plain ASCII
                    // text.
                    string data = Encoding.ASCII.GetString(readBuf, 0, bytesRead);
                    ProcessIncomingData(data);
                }
                catch (OperationCanceledException) { break; }
                catch (System.IO.IOException) { break; }
                catch (Exception ex)
                {
                    PortError?.Invoke(this, $"TCP接收错误: {ex.Message}");
                    break;
                }
            }

            // Cleanup here runs only when the connection dropped by itself; Close has already
            // cleaned up and raised the event otherwise.
            _isReading = false;
            // 只在不是手动关闭时才标记断开（手动关闭时Close()已发事件）
            if (!cts.IsCancellationRequested)
            {
                try
                {
                    _stableTimer?.Stop(); // 停止虚拟稳定定时器
                    try { tcpStream?.Dispose(); } catch { }
                    tcpStream = null;
                    try { tcpClient?.Close(); } catch { }
                    tcpClient = null;
                    PortStateChanged?.Invoke(this, false);
                }
                catch { }
            }
        }

        #endregion

        #region 数据处理

        /// <summary>
        /// 处理接收到的数据 - 处理TCP包分片
        /// </summary>
        private void ProcessIncomingData(string data)
        {
            if (string.IsNullOrEmpty(data)) return;

            // 更新通道状态
            LastDataTime = DateTime.Now;
            // Counts received chunks, not parsed lines: one read holding three frames adds 1.
            DataFrameCount++;

            _buffer.Append(data);
            string bufferStr = _buffer.ToString();

            // 按换行符分割（可能有多帧数据）
            var lines = bufferStr.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            if (lines.Length > 0)
            {
                // 处理完整的行（除了最后一行，可能是不完整的）
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    ProcessWeightData(lines[i]);
                }

                // 检查最后一个元素是否以分隔符结束（完整帧）
                if (bufferStr.EndsWith("\r") || bufferStr.EndsWith("\n"))
                {
                    ProcessWeightData(lines[lines.Length - 1]);
                    _buffer.Clear();
                }
                else
                {
                    // 不完整的帧保留到下一次
                    _buffer.Clear();
                    _buffer.Append(lines[lines.Length - 1]);
                }
            }
        }

        /// <summary>
        /// 解析重量数据帧（复用公共解析器）
        /// </summary>
        private void ProcessWeightData(string rawData)
        {
            rawData = rawData.Trim();
            if (string.IsNullOrEmpty(rawData)) return;

            // The channel's parse pattern decides how the line becomes a weight, a unit and the
            // scale's own stable flag.
            decimal weight = ScaleDataParser.Parse(rawData, _channel.WeightParsePattern, out string unit, out bool hardwareStable);

            // 触发WeightReceived事件
            var args = new WeightReceivedEventArgs
            {
                RawData = rawData,
                Weight = weight,
                Unit = unit,
                IsStable = hardwareStable,
                ReceiveTime = DateTime.Now
            };
            // Raised for every non-empty line, including zero and unchanged weights.
            WeightReceived?.Invoke(this, args);

            // 虚拟稳定判断
            if (weight > 0 && Math.Abs(weight - _lastWeight) > 0.001m)
            {
                _lastWeight = weight;
                _lastWeightTime = DateTime.Now;
                _virtualStable = false;

                _stableTimer?.Stop();
                _stableTimer?.Start();
            }
            // 稳定事件由 OnStableTimerElapsed 定时器发射，不在此处触发
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Close();
            // The timer is disposed only here, because Close only stops it so the service can be
            // reopened.
            _stableTimer?.Dispose();
            try { cancellationTokenSource?.Dispose(); } catch { }
        }

        #endregion
    }
}
