/*
 * Keeps one scale service per channel name and builds each one from the channel settings. A
 * ChannelType of exactly "Tcp" gives a TCP service, and anything else gives a serial-port service.
 * Each service's four events are re-raised from this manager, with the manager as sender and the
 * channel name attached, so subscribers only need to attach to these events. StartAll discards
 * every service and recreates the enabled ones, while OpenChannel creates a single service on
 * demand. StopAll and Dispose close, dispose and forget every service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystem.Services;

/// <summary>
/// 多通道地磅管理器：按通道名管理 IScaleService 实例
/// </summary>
public class ScaleChannelManager : IDisposable
{
    /// <summary>
    /// Keys ignore case, so Get("Scale1") and Get("scale1") return the same service.
    /// </summary>
    private readonly Dictionary<string, IScaleService> _services = new(StringComparer.OrdinalIgnoreCase);
    private readonly SystemSettings _settings;

    public IReadOnlyDictionary<string, IScaleService> Services => _services;

    public event EventHandler<ScaleDataEvent>? WeightReceived;
    public event EventHandler<ScaleDataEvent>? WeightStable;
    public event EventHandler<ScaleErrorEvent>? PortError;
    public event EventHandler<ScaleStateEvent>? PortStateChanged;

    public ScaleChannelManager(SystemSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// 获取已启用的通道名列表
    /// </summary>
    public List<string> ChannelNames =>
        _settings.GetEffectiveScaleChannels().Where(c => c.Enabled).Select(c => c.Name).ToList();

    /// <summary>
    /// 获取指定通道的服务实例
    /// </summary>
    public IScaleService? Get(string name)
    {
        // A null name is replaced with "" because a Dictionary throws on a null key.
        if (!_services.TryGetValue(name ?? "", out var service)) return null;
        return service;
    }

    /// <summary>
    /// 打开指定通道
    /// </summary>
    public bool OpenChannel(string name)
    {
        // The settings lookup uses exact, case-sensitive equality and does not check Enabled, so a
        // disabled channel can still be opened by name.
        var target = _settings.GetEffectiveScaleChannels().FirstOrDefault(c => c.Name == name);
        if (target == null) return false;
        if (!_services.TryGetValue(target.Name, out var service))
        {
            service = target.ChannelType == "Tcp"
                ? new TcpScaleService(target)
                : new SerialPortService(target);
            // The lambdas capture the service itself so the forwarded event carries its
            // ChannelName.
            service.WeightReceived += (s, e) => WeightReceived?.Invoke(this, new ScaleDataEvent(service.ChannelName, e));
            service.WeightStable += (s, e) => WeightStable?.Invoke(this, new ScaleDataEvent(service.ChannelName, e));
            service.PortError += (s, msg) => PortError?.Invoke(this, new ScaleErrorEvent(service.ChannelName, msg));
            service.PortStateChanged += (s, state) => PortStateChanged?.Invoke(this, new ScaleStateEvent(service.ChannelName, state));
            // The service is registered before Open, so it stays cached even if opening fails, and
            // later calls reuse it without adding handlers again.
            _services[target.Name] = service;
        }
        return service.Open();
    }

    /// <summary>
    /// 关闭指定通道
    /// </summary>
    public void CloseChannel(string name)
    {
        if (_services.TryGetValue(name ?? "", out var service))
        {
            // Close errors are swallowed, and the service stays registered so it can be reopened
            // later.
            try { service.Close(); } catch { }
        }
    }

    /// <summary>
    /// 切换指定通道状态
    /// </summary>
    public bool ToggleChannel(string name)
    {
        // If the channel is unknown, it is created and opened. If it is open, it is closed and
        // false is returned. If it is closed, it is reopened and the result of Open is returned.
        var svc = Get(name);
        if (svc == null) return OpenChannel(name);
        if (svc.IsOpen)
        {
            CloseChannel(name);
            return false;
        }
        return svc.Open();
    }

    public bool AnyOpen => _services.Values.Any(s => s.IsOpen);

    /// <summary>
    /// 根据设置启动全部通道
    /// </summary>
    public void StartAll()
    {
        // Stopping first disposes the old services and their forwarding handlers, so no channel
        // ends up with two services or duplicate events.
        StopAll();
        foreach (var ch in _settings.GetEffectiveScaleChannels())
        {
            if (!ch.Enabled) continue;
            IScaleService svc = ch.ChannelType == "Tcp" ? new TcpScaleService(ch) : new SerialPortService(ch);
            svc.WeightReceived += (s, e) => WeightReceived?.Invoke(this, new ScaleDataEvent(svc.ChannelName, e));
            svc.WeightStable += (s, e) => WeightStable?.Invoke(this, new ScaleDataEvent(svc.ChannelName, e));
            svc.PortError += (s, msg) => PortError?.Invoke(this, new ScaleErrorEvent(svc.ChannelName, msg));
            svc.PortStateChanged += (s, state) => PortStateChanged?.Invoke(this, new ScaleStateEvent(svc.ChannelName, state));
            _services[ch.Name] = svc;
            // The result of Open is ignored, so a channel that fails to open stays registered but
            // closed.
            svc.Open();
        }
    }

    public void StopAll()
    {
        foreach (var svc in _services.Values)
        {
            // Close and Dispose each have their own try, so one failing service does not stop the
            // rest from being released.
            try { svc.Close(); } catch { }
            try { svc.Dispose(); } catch { }
        }
        _services.Clear();
    }

    public void RestartAll()
    {
        // StartAll already stops everything first, so a restart needs no extra step.
        StartAll();
    }

    public void Dispose() => StopAll();
}

public class ScaleDataEvent : EventArgs
{
    public string ChannelName { get; }
    public WeightReceivedEventArgs Args { get; }
    public ScaleDataEvent(string channelName, WeightReceivedEventArgs args)
    {
        ChannelName = channelName;
        Args = args;
    }
}

public class ScaleErrorEvent : EventArgs
{
    public string ChannelName { get; }
    public string Message { get; }
    public ScaleErrorEvent(string channelName, string message)
    {
        ChannelName = channelName;
        Message = message;
    }
}

public class ScaleStateEvent : EventArgs
{
    public string ChannelName { get; }
    public bool IsOpen { get; }
    public ScaleStateEvent(string channelName, bool isOpen)
    {
        ChannelName = channelName;
        IsOpen = isOpen;
    }
}
