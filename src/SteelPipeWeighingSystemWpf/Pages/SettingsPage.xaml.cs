/*
 * Shows the shared SystemSettings object in the page's controls and writes edited values back into
 * the same object. The scale channel editor works on the list from GetEffectiveScaleChannels and
 * shows one selected channel in the form at a time. Before any selection change, add, delete or
 * move, the form is written back into the selected channel, so edits are never lost to the next
 * load. BtnSave_Click copies every other section into _settings, persists it through
 * SettingsManager, restarts LookupServer when needed and raises SettingsSaved. For non-admin users
 * the controls are locked after loading, and the operation-log tab is hidden.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;
using SteelPipeWeighingSystemWpf.Services;

namespace SteelPipeWeighingSystemWpf.Pages;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Persists the settings object. Used only by save and by restore-defaults.
    /// </summary>
    private readonly SettingsManager _settingsMgr;
    /// <summary>
    /// Mutated in place rather than replaced, so any other holder of this instance sees saved
    /// values and restored defaults without reloading.
    /// </summary>
    private readonly SystemSettings _settings;
    /// <summary>
    /// Shared by the lookup server start, the log queries and the template lookup for the
    /// calibration print.
    /// </summary>
    private readonly DatabaseHelper _db;
    /// <summary>是否管理员（普通用户只读，仅查看）。</summary>
    private readonly bool _isAdmin;

    /// <summary>
    /// Raised only after a successful save or a restore of defaults, never after a failed or
    /// cancelled one.
    /// </summary>
    public event Action? SettingsSaved;

    /// <summary>
    /// InitializeComponent must run before any control is touched. Ports and printers are listed
    /// before LoadSettings so stored names can be matched against the lists. ApplyRoleAccess runs
    /// last so loading cannot re-enable anything it locks.
    /// </summary>
    public SettingsPage(SettingsManager settingsMgr, SystemSettings settings, DatabaseHelper db, bool isAdmin = true)
    {
        _settingsMgr = settingsMgr;
        _settings = settings;
        _db = db;
        _isAdmin = isAdmin;
        InitializeComponent();

        // 刷新可用串口与打印机列表
        RefreshPorts();
        RefreshPrinters();

        LoadSettings();
        // LoadSettings also calls LoadLogs, so the log filters and the first query run twice
        // during construction.
        LoadLogs();        // 加载操作日志
        ApplyRoleAccess();
    }

    /// <summary>普通用户只读：禁用全部可编辑控件，仅允许浏览/查看。</summary>
    private void ApplyRoleAccess()
    {
        // Admins keep every control as declared. Only non-admins go through the locking below.
        if (_isAdmin) return;

        // 按钮（删除/清除/检测/测试/刷新等写动作）一律禁用
        foreach (var b in FindLogicalChildren<Button>(this))
            b.IsEnabled = false;
        // 输入框只读、下拉禁用以防编辑
        foreach (var tb in FindLogicalChildren<TextBox>(this))
            tb.IsReadOnly = true;
        foreach (var cb in FindLogicalChildren<ComboBox>(this))
            cb.IsEnabled = false;
        foreach (var rb in FindLogicalChildren<RadioButton>(this))
            rb.IsEnabled = false;
        foreach (var chk in FindLogicalChildren<CheckBox>(this))
            chk.IsEnabled = false;
        // 通道列表仅查看（禁用增删改序）
        ScaleChannelsList.IsEnabled = false;
    }

    /// <summary>
    /// 递归列出 parent 下所有 T 类型的控件。页面在构造时还未显示，视觉树尚空，
    /// 未选中选项卡的内容也不在视觉树里，所以沿逻辑树（XAML 中声明的控件）查找。
    /// </summary>
    private static IEnumerable<T> FindLogicalChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        // GetChildren also yields plain content such as strings. Those are not DependencyObjects
        // and are skipped.
        foreach (var child in LogicalTreeHelper.GetChildren(parent))
        {
            if (child is not DependencyObject d) continue;
            // A match is yielded and still searched, so controls nested inside another matching
            // control are found as well.
            if (d is T t) yield return t;
            foreach (var c in FindLogicalChildren<T>(d)) yield return c;
        }
    }

    /// <summary>
    /// Re-reads _settings into the form. The port and printer lists are not rescanned, and role
    /// locking is not reapplied.
    /// </summary>
    public void Reload() => LoadSettings();

    private void RefreshPorts()
    {
        // Rebuilt from a fresh scan each time. If no port is found, COM1 is added so the combo is
        // never empty.
        CmbPort.Items.Clear();
        foreach (var p in SerialPortService.GetAvailablePorts())
        {
            CmbPort.Items.Add(p);
        }
        if (CmbPort.Items.Count == 0) CmbPort.Items.Add("COM1");
    }

    private void RefreshPrinters()
    {
        CmbPrinter.Items.Clear();
        // Index 0 is a localized "default printer" placeholder. Saving maps index 0 to an empty
        // PrinterName.
        CmbPrinter.Items.Add(LanguageManager.Instance.GetString("Settings_DefaultPrinter"));
        foreach (var p in PrintService.GetInstalledPrinters())
            CmbPrinter.Items.Add(p);
    }

    private void LoadSettings()
    {
        // 通道列表
        RefreshChannelList();

        // 测量限制 + 单号格式
        TxtMinWeight.Text = _settings.MinWeight > 0 ? _settings.MinWeight.ToString("0.#") : "0";
        TxtMaxWeight.Text = _settings.MaxWeight > 0 ? _settings.MaxWeight.ToString("0.#") : "0";
        // Blank formats show the built-in patterns. BtnSave_Click applies the same patterns when
        // the boxes are left blank.
        TxtBatchFormat.Text = string.IsNullOrWhiteSpace(_settings.BatchNoFormat) ? "{yyyyMMdd}{seq:4}" : _settings.BatchNoFormat;
        TxtSerialFormat.Text = string.IsNullOrWhiteSpace(_settings.SerialNoFormat) ? "{yyyyMMddHHmmss}{seq:4}" : _settings.SerialNoFormat;

        // 打印
        if (!string.IsNullOrEmpty(_settings.PrinterName) && CmbPrinter.Items.Contains(_settings.PrinterName))
            CmbPrinter.SelectedItem = _settings.PrinterName;
        else
            CmbPrinter.SelectedIndex = 0;
        TxtPaperWidth.Text = _settings.PaperWidth.ToString("0.#");
        TxtPaperHeight.Text = _settings.PaperHeight.ToString("0.#");
        // Clamped to the combo's index range, so a stored PrintMode of 5 selects index 1 instead
        // of throwing.
        CmbPrintMode.SelectedIndex = Math.Clamp(_settings.PrintMode, 0, 1);
        CmbPaperType.SelectedIndex = Math.Clamp(_settings.PrintPaperType, 0, 1);
        TxtAutoDelay.Text = _settings.AutoPrintDelayMs.ToString();
        TxtPrintCopies.Text = _settings.PrintCopies.ToString();
        TxtPrintOffsetX.Text = _settings.PrintOffsetX.ToString("0.##");
        TxtPrintOffsetY.Text = _settings.PrintOffsetY.ToString("0.##");

        // 高级
        CmbPrecision.SelectedIndex = Math.Clamp(_settings.WeightDecimals, 0, 3);
        TxtQrPrefix.Text = _settings.QrCodeUrlPrefix;
        CmbQrRule.SelectedIndex = Math.Clamp(_settings.QrCodeRule, 0, 4);
        CmbBarcodeRule.SelectedIndex = Math.Clamp(_settings.BarcodeRule, 0, 2);
        TxtLookupPort.Text = _settings.LookupPort.ToString();
        // Only a mode of 1 selects the public URL option. Any other value selects the local one.
        if (_settings.QrLookupMode == 1)
            RadPublicUrl.IsChecked = true;
        else
            RadLocalUrl.IsChecked = true;
        // Sets the panels to match the radio just set and refreshes the server status text.
        UpdateQrPanelVisibility();

        // A blank stored URL shows the built-in update server. Save and the update check use the
        // same fallback.
        TxtUpdateUrl.Text = string.IsNullOrWhiteSpace(_settings.UpdateServerUrl) ? "http://203.0.113.10:8081/" : _settings.UpdateServerUrl;
        ChkAutoCheckUpdate.IsChecked = _settings.AutoCheckUpdate;
        TxtUpdateStatus.Text = "";

        // 在线授权：普通用户只读
        TxtOnlineLicenseUrl.Text = string.IsNullOrWhiteSpace(_settings.OnlineLicenseUrl) ? "http://203.0.113.10:8081/license.php" : _settings.OnlineLicenseUrl;
        TxtOnlineLicenseStatus.Text = "";
        if (!_isAdmin)
        {
            TxtOnlineLicenseUrl.IsReadOnly = true;
            BtnCheckOnline.IsEnabled = false;
        }

        // Only the exact string "SqlServer" selects index 1. Anything else, including null, shows
        // as the SQLite choice.
        CmbDbProvider.SelectedIndex = _settings.DatabaseProvider == "SqlServer" ? 1 : 0;
        TxtSqlConnection.Text = _settings.SqlServerConnection;
        TxtDbStatus.Text = "";

        LoadLogs();

        // 普通用户：显示“仅管理员可修改”提示并锁定数据库连接设置
        TxtDbAdminHint.Visibility = _isAdmin ? Visibility.Collapsed : Visibility.Visible;
        if (!_isAdmin)
        {
            CmbDbProvider.IsEnabled = false;
            TxtSqlConnection.IsReadOnly = true;
            BtnTestDb.IsEnabled = false;
        }
    }

    // ===== 高级设备 =====

    private void OnQrModeChanged(object sender, RoutedEventArgs e)
    {
        // Wired to both radios, so either toggle keeps the two panels mutually exclusive.
        UpdateQrPanelVisibility();
    }

    private void UpdateQrPanelVisibility()
    {
        // IsChecked is nullable. An indeterminate state counts as local mode.
        bool isPublic = RadPublicUrl.IsChecked == true;
        PanelPublicStatus.Visibility = isPublic ? Visibility.Visible : Visibility.Collapsed;
        PanelLocalStatus.Visibility = isPublic ? Visibility.Collapsed : Visibility.Visible;
        RefreshLookupServerStatus();
    }

    private void BtnTestQuery_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The server is started only when it is stopped, and it uses LookupServer.Port, not
            // the port typed on this page. If the start fails, a warning is shown and no browser
            // opens.
            if (!LookupServer.IsRunning && !LookupServer.Start(_db, LookupServer.Port))
            {
                MessageBox.Show(LanguageManager.Instance.GetString("Msg_LookupNotRunning"),
                    LanguageManager.Instance.GetString("Settings_TestQuery"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // UseShellExecute lets the shell open the URL in the default browser. Any failure
            // lands in the catch below.
            Process.Start(new ProcessStartInfo($"http://{LookupServer.GetLocalIp()}:{LookupServer.Port}/") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(LanguageManager.Instance.F("Fmt_OpenFail", ex.Message),
                LanguageManager.Instance.GetString("Settings_TestQuery"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RefreshLookupServerStatus()
    {
        if (LookupServer.IsRunning)
        {
            TxtServerStatusIcon.Text = LanguageManager.Instance.GetString("St_Running");
            // Green marks a running server; amber below marks a stopped one.
            TxtServerStatusIcon.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            // The status shows the LAN address built from the local IP and the server's current
            // port, followed by both usage hints.
            TxtServerUrlDisplay.Text = LanguageManager.Instance.F("Fmt_LanAddrFull", LookupServer.GetLocalIp(), LookupServer.Port) + "\n" + LanguageManager.Instance.GetString("Settings_LanHint") + LanguageManager.Instance.GetString("Settings_PublicHint");
        }
        else
        {
            TxtServerStatusIcon.Text = LanguageManager.Instance.GetString("St_NotRunning");
            TxtServerStatusIcon.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            TxtServerUrlDisplay.Text = LanguageManager.Instance.GetString("St_LookupDown");
        }
    }

    private void BtnRefreshPorts_Click(object sender, RoutedEventArgs e)
    {
        // 刷新时保留选中
        var cur = CmbPort.Text;
        RefreshPorts();
        if (CmbPort.Items.Contains(cur))
            CmbPort.SelectedItem = cur;
    }

    // ===== 通道管理 =====

    private void RefreshChannelList()
    {
        // Writes the form into the channel selected before the rebind, so a reload does not drop
        // pending edits. During construction nothing is selected yet, so this step does nothing.
        ApplyToCurrentChannel();

        // 刷新显示
        var channels = _settings.GetEffectiveScaleChannels();
        // Setting null first forces the ListBox to rebind even when the same list instance is
        // assigned again.
        ScaleChannelsList.ItemsSource = null;
        ScaleChannelsList.ItemsSource = channels;

        // 恢复选中
        if (!string.IsNullOrEmpty(_settings.CurrentScaleChannel))
        {
            // Matched by exact name. If two channels share a name, the first one wins.
            var ch = channels.FirstOrDefault(c => c.Name == _settings.CurrentScaleChannel);
            if (ch != null)
            {
                ScaleChannelsList.SelectedItem = ch;
                return;
            }
        }
        // Falls back to the first channel when no current name is stored or the name no longer
        // exists.
        if (channels.Count > 0)
            ScaleChannelsList.SelectedIndex = 0;
    }

    private void ScaleChannelsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 保存之前选中的通道参数
        if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is ScaleChannel prev)
            SaveChannelParamsToObj(prev);

        if (ScaleChannelsList.SelectedItem is ScaleChannel ch)
        {
            LoadChannelToUi(ch);
            // Picking a channel makes it current. The ● mark moves so that only the channel with
            // that name carries it.
            if (_settings.CurrentScaleChannel != ch.Name)
            {
                _settings.CurrentScaleChannel = ch.Name;
                foreach (var c in _settings.GetEffectiveScaleChannels())
                    c.CurrentMark = c.Name == ch.Name ? "●" : "";
                ScaleChannelsList.Items.Refresh();
            }
        }
    }

    private void LoadChannelToUi(ScaleChannel ch)
    {
        // Only "Tcp" selects index 1. Anything else shows as serial. The panel visibility follows
        // right away.
        CmbChType.SelectedIndex = ch.ChannelType == "Tcp" ? 1 : 0;
        ApplyChannelTypeVisibility();

        TxtChName.Text = ch.Name;
        // Ports are rescanned on every load. A stored port that is missing from the scan is still
        // shown as text so it is not lost on save.
        RefreshPorts();
        if (CmbPort.Items.Contains(ch.PortName))
            CmbPort.SelectedItem = ch.PortName;
        else if (!string.IsNullOrEmpty(ch.PortName))
            CmbPort.Text = ch.PortName;

        TxtTcpHost.Text = ch.Host;
        TxtTcpPort.Text = ch.TcpPort.ToString();

        // The baud rate is matched by the item's text. For example, 19200 selects the item whose
        // content is "19200". With no match, index 1 is used.
        var baud = ch.BaudRate.ToString();
        bool baudFound = false;
        foreach (ComboBoxItem item in CmbBaudRate.Items)
        {
            if (item.Content?.ToString() == baud)
            {
                CmbBaudRate.SelectedItem = item;
                baudFound = true;
                break;
            }
        }
        if (!baudFound) CmbBaudRate.SelectedIndex = 1;

        // Only 7 selects index 0. Every other stored value shows as 8 and is saved as 8.
        CmbDataBits.SelectedIndex = ch.DataBits == 7 ? 0 : 1;
        CmbStopBits.SelectedIndex = Math.Clamp(ch.StopBits, 0, 2);
        CmbParity.SelectedIndex = Math.Clamp(ch.Parity, 0, 4);
        CmbCommType.SelectedIndex = Math.Clamp(ch.CommType, 0, 1);
        TxtWeightPattern.Text = ch.WeightParsePattern;
        TxtStableDelay.Text = ch.StableDelayMs.ToString();
    }

    // 把输入框参数写回 ScaleChannel
    private void SaveChannelParamsToObj(ScaleChannel ch)
    {
        // A blank name becomes the default meter name. A non-blank name is trimmed.
        ch.Name = !string.IsNullOrWhiteSpace(TxtChName.Text) ? TxtChName.Text.Trim() : "称重仪表";
        ch.ChannelType = CmbChType.SelectedIndex == 1 ? "Tcp" : "Serial";
        ch.PortName = CmbPort.Text.Trim();
        ch.Host = TxtTcpHost.Text.Trim();
        // An out-of-range port is clamped, so "70000" becomes 65535. Unparsable text becomes 4001.
        ch.TcpPort = int.TryParse(TxtTcpPort.Text, out int tp) ? Math.Clamp(tp, 1, 65535) : 4001;
        // The baud rate is read from the selected item's text. With no selection or non-numeric
        // text, it becomes 9600.
        ch.BaudRate = int.TryParse((CmbBaudRate.SelectedItem as ComboBoxItem)?.Content?.ToString(), out int br) ? br : 9600;
        ch.DataBits = CmbDataBits.SelectedIndex == 0 ? 7 : 8;
        // Stop bits, parity and comm type are stored as raw combo indexes. LoadChannelToUi reads
        // them back the same way.
        ch.StopBits = CmbStopBits.SelectedIndex;
        ch.Parity = CmbParity.SelectedIndex;
        ch.CommType = CmbCommType.SelectedIndex;
        ch.WeightParsePattern = TxtWeightPattern.Text.Trim();
        // The stable delay has a floor of 100 ms, so "50" becomes 100. Unparsable text becomes
        // 1000.
        ch.StableDelayMs = int.TryParse(TxtStableDelay.Text, out int sd) ? Math.Max(100, sd) : 1000;
    }

    private void ChannelType_Changed(object sender, SelectionChangedEventArgs e)
    {
        ApplyChannelTypeVisibility();
    }

    private void ApplyChannelTypeVisibility()
    {
        // Index 1 means TCP. It shows the host/port panel and hides the serial panel.
        bool isTcp = CmbChType.SelectedIndex == 1;
        PanelSerial.Visibility = isTcp ? Visibility.Collapsed : Visibility.Visible;
        PanelTcp.Visibility = isTcp ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnAddChannel_Click(object sender, RoutedEventArgs e)
    {
        // 把当前表单先回写当前选中通道
        if (ScaleChannelsList.SelectedItem is ScaleChannel cur)
            SaveChannelParamsToObj(cur);

        var channels = _settings.GetEffectiveScaleChannels();
        // Numbering starts at count + 1 and moves past names already in use. For example, with two
        // channels where the name ending in 3 exists, 3 is skipped and 4 is used.
        int newNum = channels.Count + 1;
        while (channels.Any(c => c.Name == $"称重仪表{newNum}")) newNum++;
        var ch = new ScaleChannel
        {
            Name = $"称重仪表{newNum}",
            // 复制当前表单的通道类型（串口/网口）及参数
            ChannelType = CmbChType.SelectedIndex == 1 ? "Tcp" : "Serial",
            PortName = CmbPort.Text.Trim(),
            Host = TxtTcpHost.Text.Trim(),
            TcpPort = int.TryParse(TxtTcpPort.Text, out int ap) ? Math.Clamp(ap, 1, 65535) : 4001,
            BaudRate = int.TryParse((CmbBaudRate.SelectedItem as ComboBoxItem)?.Content?.ToString(), out int abr) ? abr : 9600,
            DataBits = CmbDataBits.SelectedIndex == 0 ? 7 : 8,
            StopBits = CmbStopBits.SelectedIndex,
            Parity = CmbParity.SelectedIndex,
            CommType = CmbCommType.SelectedIndex,
            WeightParsePattern = TxtWeightPattern.Text.Trim(),
            StableDelayMs = int.TryParse(TxtStableDelay.Text, out int asd) ? Math.Max(100, asd) : 1000,
            Enabled = true
        };
        // The new channel goes into the list GetEffectiveScaleChannels returned, which is then
        // rebound so it shows.
        channels.Add(ch);

        ScaleChannelsList.ItemsSource = null;
        ScaleChannelsList.ItemsSource = channels;
        // Selecting the new channel raises SelectionChanged, which loads it into the form and
        // makes it current.
        ScaleChannelsList.SelectedItem = ch;
        NormalizeCurrentMarks();
    }

    private void BtnDeleteChannel_Click(object sender, RoutedEventArgs e)
    {
        if (ScaleChannelsList.SelectedItem is not ScaleChannel selected) return;
        var channels = _settings.GetEffectiveScaleChannels();
        // The last remaining channel cannot be deleted. The user is told so and nothing changes.
        if (channels.Count <= 1)
        {
            MessageBox.Show(LanguageManager.Instance.GetString("Settings_ScaleLastMsg", "至少需要保留一台仪表。"),
                LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // 先保存选中通道参数，再删除
        SaveChannelParamsToObj(selected);
        // Rebinding afterwards clears the selection, so SelectionChanged may write the form into
        // the removed object as well. The first remaining channel is then selected and loaded.
        channels.Remove(selected);

        ScaleChannelsList.ItemsSource = null;
        ScaleChannelsList.ItemsSource = channels;
        if (channels.Count > 0)
            ScaleChannelsList.SelectedIndex = 0;
        NormalizeCurrentMarks();
    }

    private void NormalizeCurrentMarks()
    {
        foreach (var ch in _settings.GetEffectiveScaleChannels())
            ch.CurrentMark = ch.Name == _settings.CurrentScaleChannel ? "●" : "";
        if (ScaleChannelsList.ItemsSource != null)
            ScaleChannelsList.Items.Refresh();
    }

    private void BtnChannelMoveUp_Click(object sender, RoutedEventArgs e) => MoveChannel(-1);
    private void BtnChannelMoveDown_Click(object sender, RoutedEventArgs e) => MoveChannel(1);

    /// <summary>
    /// A direction of -1 moves up and 1 moves down. For example, the first item moving up gives
    /// newIdx -1, and the method returns without swapping.
    /// </summary>
    private void MoveChannel(int direction)
    {
        var channels = _settings.GetEffectiveScaleChannels();
        var selected = ScaleChannelsList.SelectedItem as ScaleChannel;
        if (selected == null) return;

        // The form is saved before any bounds check, so edits are kept even when the move is
        // rejected.
        SaveChannelParamsToObj(selected);
        int idx = channels.IndexOf(selected);
        int newIdx = idx + direction;
        if (idx < 0 || newIdx < 0 || newIdx >= channels.Count) return;

        (channels[idx], channels[newIdx]) = (channels[newIdx], channels[idx]);

        ScaleChannelsList.ItemsSource = null;
        ScaleChannelsList.ItemsSource = channels;
        // The same object is reselected after the rebind, so the form keeps showing the moved
        // channel.
        ScaleChannelsList.SelectedItem = selected;
        NormalizeCurrentMarks();
    }

    private void BtnRestoreDefault_Click(object sender, RoutedEventArgs e)
    {
        // Continues only when the user clicks Yes. Anything else leaves the settings untouched.
        if (MessageBox.Show(LanguageManager.Instance.GetString("Msg_ResetConfirm"),
            LanguageManager.Instance.GetString("Common_ResetDefault"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // 默认值写回各页面共用的设置对象，界面据此刷新
        var defaults = new SystemSettings();
        // Every writable public property is copied from a fresh SystemSettings into the shared
        // instance, so other holders of it see the defaults. Reference-typed values, such as
        // collections, are assigned from the defaults object as they are.
        foreach (var p in typeof(SystemSettings).GetProperties())
            if (p.CanWrite) p.SetValue(_settings, p.GetValue(defaults));
        // The defaults are persisted at once, then the form is reloaded from them.
        _settingsMgr.Save(_settings);
        LoadSettings();
        TxtActionStatus.Text = LanguageManager.Instance.GetString("St_DefaultsRestored");
        SettingsSaved?.Invoke();
    }

    /// <summary>把 UI 控件值回写到当前选中通道，并将其设为当前通道。</summary>
    private void ApplyToCurrentChannel()
    {
        // Does nothing when no channel is selected. Otherwise the form wins over the stored
        // values, and the selected channel becomes current.
        if (ScaleChannelsList.SelectedItem is ScaleChannel ch)
        {
            SaveChannelParamsToObj(ch);
            _settings.CurrentScaleChannel = ch.Name;
            foreach (var c in _settings.GetEffectiveScaleChannels())
                c.CurrentMark = c.Name == ch.Name ? "●" : "";
            ScaleChannelsList.Items.Refresh();
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ApplyToCurrentChannel();

            // 首个通道参数同步到全局串口字段
            var first = _settings.ScaleChannels.Count > 0 ? _settings.ScaleChannels[0] : null;
            if (first != null)
            {
                _settings.PortName = first.PortName;
                _settings.BaudRate = first.BaudRate;
                _settings.DataBits = first.DataBits;
                _settings.StopBits = first.StopBits;
                _settings.Parity = first.Parity;
                _settings.CommType = first.CommType;
                _settings.WeightParsePattern = first.WeightParsePattern;
                _settings.StableDelayMs = first.StableDelayMs;
            }

            // Negative or unparsable limits are stored as 0. For example, "-5" gives 0.
            _settings.MinWeight = decimal.TryParse(TxtMinWeight.Text, out var mn) && mn >= 0 ? mn : 0;
            _settings.MaxWeight = decimal.TryParse(TxtMaxWeight.Text, out var mx) && mx >= 0 ? mx : 0;
            _settings.BatchNoFormat = string.IsNullOrWhiteSpace(TxtBatchFormat.Text) ? "{yyyyMMdd}{seq:4}" : TxtBatchFormat.Text.Trim();
            _settings.SerialNoFormat = string.IsNullOrWhiteSpace(TxtSerialFormat.Text) ? "{yyyyMMddHHmmss}{seq:4}" : TxtSerialFormat.Text.Trim();

            // 打印设置
            _settings.PrinterName = CmbPrinter.SelectedIndex > 0 ? CmbPrinter.SelectedItem?.ToString() ?? "" : "";
            // Paper size has a floor of 10. Unparsable text falls back to 100 × 60.
            _settings.PaperWidth = float.TryParse(TxtPaperWidth.Text, out var pw) ? Math.Max(10, pw) : 100f;
            _settings.PaperHeight = float.TryParse(TxtPaperHeight.Text, out var ph) ? Math.Max(10, ph) : 60f;
            _settings.PrintMode = CmbPrintMode.SelectedIndex;
            _settings.PrintPaperType = CmbPaperType.SelectedIndex;
            _settings.AutoPrintDelayMs = int.TryParse(TxtAutoDelay.Text, out var dl) ? Math.Max(0, dl) : 500;
            // Copies are limited to 1–99, so "150" becomes 99.
            _settings.PrintCopies = int.TryParse(TxtPrintCopies.Text, out var cp) ? Math.Clamp(cp, 1, 99) : 1;
            _settings.PrintOffsetX = float.TryParse(TxtPrintOffsetX.Text, out var ox) ? ox : 0f;
            _settings.PrintOffsetY = float.TryParse(TxtPrintOffsetY.Text, out var oy) ? oy : 0f;

            // 高级设备
            _settings.WeightDecimals = Math.Clamp(CmbPrecision.SelectedIndex, 0, 3);
            _settings.QrCodeUrlPrefix = TxtQrPrefix.Text.Trim();
            _settings.QrCodeRule = CmbQrRule.SelectedIndex;
            _settings.BarcodeRule = CmbBarcodeRule.SelectedIndex;
            _settings.QrLookupMode = RadPublicUrl.IsChecked == true ? 1 : 0;
            // The lookup port is limited to 1024–65535, so "80" becomes 1024. Unparsable text
            // becomes 8088.
            _settings.LookupPort = int.TryParse(TxtLookupPort.Text, out var lp) ? Math.Clamp(lp, 1024, 65535) : 8088;
            _settings.UpdateServerUrl = string.IsNullOrWhiteSpace(TxtUpdateUrl.Text) ? "http://203.0.113.10:8081/" : TxtUpdateUrl.Text.Trim();
            _settings.AutoCheckUpdate = ChkAutoCheckUpdate.IsChecked == true;
            _settings.OnlineLicenseUrl = string.IsNullOrWhiteSpace(TxtOnlineLicenseUrl.Text) ? "http://203.0.113.10:8081/license.php" : TxtOnlineLicenseUrl.Text.Trim();

            // 数据库连接设置
            if (_isAdmin)
            {
                var newProvider = CmbDbProvider.SelectedIndex == 1 ? "SqlServer" : "Sqlite";
                var newConn = TxtSqlConnection.Text.Trim();
                // An SQL Server connection is tested only when the provider or the connection text
                // has changed.
                if (newProvider != _settings.DatabaseProvider || newConn != _settings.SqlServerConnection)
                {
                    if (newProvider == "SqlServer")
                    {
                        try
                        {
                            // Building a DatabaseHelper is used as the connection test. If it
                            // throws, the method returns before Save: the fields assigned above
                            // stay changed in memory but are not persisted.
                            _ = new DatabaseHelper("", newProvider, newConn);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(LanguageManager.Instance.F("St_DbTestFail", ex.Message), LanguageManager.Instance.GetString("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    _settings.DatabaseProvider = newProvider;
                    _settings.SqlServerConnection = newConn;
                }
            }

            // The operation log gets an entry only after Save returns without throwing.
            _settingsMgr.Save(_settings);
            LogService.Log("设置", "修改系统设置", "成功");

            // 保存后重启查询服务（端口或模式可能已变更）
            if (!LookupServer.IsRunning || _settings.LookupPort != LookupServer.Port)
            {
                if (LookupServer.Start(_db, _settings.LookupPort))
                    TxtActionStatus.Text = LanguageManager.Instance.GetString("St_SettingsSavedRestarted");
                else
                    TxtActionStatus.Text = LanguageManager.Instance.GetString("St_SettingsSavedWarn");
            }
            else
            {
                TxtActionStatus.Text = LanguageManager.Instance.GetString("St_SettingsSaved");
            }

            // Updates the status display and notifies listeners only after the save path has
            // finished.
            RefreshLookupServerStatus();
            SettingsSaved?.Invoke();
        }
        catch (Exception ex)
        {
            MessageBox.Show(LanguageManager.Instance.F("Fmt_SaveFail", ex.Message),
                LanguageManager.Instance.GetString("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // 操作日志页：仅管理员可见
    private void LoadLogs()
    {
        // Non-admins see no log tab, and their filters and queries are never loaded.
        TabLogs.Visibility = _isAdmin ? Visibility.Visible : Visibility.Collapsed;
        if (!_isAdmin)
            return;
        CmbLogUser.Items.Clear();
        CmbLogUser.Items.Add(LanguageManager.Instance.GetString("Logs_AllUsers", "全部用户"));
        try
        {
            // Users are taken from the team records, skipping blank and duplicate usernames. If
            // reading fails, only the "all users" entry remains.
            foreach (var t in _db.GetAllTeams())
            {
                if (!string.IsNullOrWhiteSpace(t.Username) && !CmbLogUser.Items.Contains(t.Username))
                    CmbLogUser.Items.Add(t.Username);
            }
        }
        catch { }
        CmbLogUser.SelectedIndex = 0;

        CmbLogType.Items.Clear();
        // These literal type names are the filter values passed to the query, so they must match
        // the types written by LogService.Log.
        string[] types = { "登录", "称重", "打印", "删除", "模板", "产品", "班组", "检验员", "设置", "串口", "注册" };
        CmbLogType.Items.Add(LanguageManager.Instance.GetString("Logs_AllTypes", "全部类型"));
        foreach (var t in types) CmbLogType.Items.Add(t);
        CmbLogType.SelectedIndex = 0;

        // Runs the first query with the default filters and a null sender.
        BtnQueryLogs_Click(null, new RoutedEventArgs());
    }

    private void BtnQueryLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Index 0 ("all") passes null, meaning no filter on that field.
            string? user = CmbLogUser.SelectedIndex > 0 ? CmbLogUser.SelectedItem?.ToString() : null;
            string? type = CmbLogType.SelectedIndex > 0 ? CmbLogType.SelectedItem?.ToString() : null;
            string kw = string.IsNullOrWhiteSpace(TxtLogKeyword.Text) ? null : TxtLogKeyword.Text.Trim();
            // Fetches at most 2000 rows. The keyword filter then runs in memory on those rows
            // only, matching description or username without regard to case.
            var logs = _db.QueryOperationLogs(user, type, null, null, 2000);
            if (!string.IsNullOrWhiteSpace(kw))
                logs = logs.Where(l => (l.Description ?? "").Contains(kw, StringComparison.OrdinalIgnoreCase)
                                    || (l.Username ?? "").Contains(kw, StringComparison.OrdinalIgnoreCase)).ToList();
            LogDataGrid.ItemsSource = logs;
            TxtLogEmpty.Visibility = logs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            // Any query failure shows an empty grid with the empty-state text.
            LogDataGrid.ItemsSource = null;
            TxtLogEmpty.Visibility = Visibility.Visible;
        }
    }

    private void BtnClearLogs_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(LanguageManager.Instance.GetString("Logs_ClearConfirm", "确定要清空全部操作日志吗？此操作不可恢复。"),
            LanguageManager.Instance.GetString("Logs_Clear", "清空日志"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            // The clear is logged right after it happens, so the refreshed grid shows that entry.
            _db.ClearOperationLogs();
            LogService.Log("设置", "清空操作日志", "成功");
            BtnQueryLogs_Click(null, new RoutedEventArgs());
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LanguageManager.Instance.GetString("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // 数据库连接测试
    private void BtnTestDb_Click(object sender, RoutedEventArgs e)
    {
        // SQLite is reported as OK with no check. Only SQL Server is actually tested.
        var provider = CmbDbProvider.SelectedIndex == 1 ? "SqlServer" : "Sqlite";
        if (provider == "Sqlite")
        {
            TxtDbStatus.Text = LanguageManager.Instance.GetString("St_DbTestOk");
            TxtDbStatus.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            return;
        }
        try
        {
            // Building the helper with the typed connection is the test. The object is then
            // discarded.
            _ = new DatabaseHelper("", "SqlServer", TxtSqlConnection.Text.Trim());
            TxtDbStatus.Text = LanguageManager.Instance.GetString("St_DbTestOk");
            TxtDbStatus.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
        }
        catch (Exception ex)
        {
            TxtDbStatus.Text = LanguageManager.Instance.F("St_DbTestFail", ex.Message);
            TxtDbStatus.Foreground = new SolidColorBrush(Color.FromRgb(234, 102, 104));
        }
    }

    private void BtnOpenDbWizard_Click(object sender, RoutedEventArgs e)
    {
        // A modal wizard built in code and owned by the window that hosts this page.
        var win = new Window { Title = "一键配置 SQL Server 数据库", Width = 460, Height = 320, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), ResizeMode = ResizeMode.NoResize };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "填写 SQL Server 连接信息（需有创建数据库权限）：", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        
        panel.Children.Add(new TextBlock { Text = "服务器地址（如 localhost 或 localhost\\SQLEXPRESS）：", Margin = new Thickness(0, 0, 0, 4) });
        var txtHost = new TextBox { Text = "localhost", Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(txtHost);

        var chkIntegrated = new CheckBox { Content = "使用 Windows 身份认证（推荐，勾选后忽略下方账号密码）", IsChecked = true, Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(chkIntegrated);

        panel.Children.Add(new TextBlock { Text = "SQL 登录账号：", Margin = new Thickness(0, 0, 0, 4) });
        var txtUser = new TextBox { Text = "sa", Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(txtUser);

        panel.Children.Add(new TextBlock { Text = "SQL 登录密码：", Margin = new Thickness(0, 0, 0, 4) });
        var txtPass = new PasswordBox { Margin = new Thickness(0, 0, 0, 16) };
        panel.Children.Add(txtPass);

        var btn = new Button { Content = "开始配置", Width = 120, Height = 34, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(btn);
        
        var lblStatus = new TextBlock { Text = "", Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(lblStatus);

        win.Content = panel;
        btn.Click += (_, _) => {
            try {
                var host = txtHost.Text.Trim();
                // A blank server address stops the wizard with a message and leaves the dialog
                // open.
                if (string.IsNullOrEmpty(host)) { lblStatus.Text = "请填写服务器地址"; return; }
                
                bool integrated = chkIntegrated.IsChecked == true;
                var user = txtUser.Text.Trim();
                var pass = txtPass.Password;

                // 先用 master 库连接并创建目标库
                string baseConn = integrated
                    ? $"Server={host};Database=master;Trusted_Connection=True;Encrypt=False;TrustServerCertificate=True;Connect Timeout=5"
                    : $"Server={host};Database=master;User ID={user};Password={pass};Encrypt=False;TrustServerCertificate=True;Connect Timeout=5";

                using (var conn = new Microsoft.Data.SqlClient.SqlConnection(baseConn))
                {
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    // Creates the database only when DB_ID finds none, so running the wizard again
                    // keeps existing data.
                    cmd.CommandText = "IF DB_ID('SteelPipeWeighing') IS NULL CREATE DATABASE SteelPipeWeighing";
                    cmd.ExecuteNonQuery();
                }

                // 申明新连接字符串
                string finalConn = integrated
                    ? $"Server={host};Database=SteelPipeWeighing;Trusted_Connection=True;Encrypt=False;TrustServerCertificate=True;Connect Timeout=5"
                    : $"Server={host};Database=SteelPipeWeighing;User ID={user};Password={pass};Encrypt=False;TrustServerCertificate=True;Connect Timeout=5";

                // 测试连通
                _ = new DatabaseHelper("", "SqlServer", finalConn);
                
                // 切换并填充到调用设置页面的 TxtSqlConnection
                TxtSqlConnection.Text = finalConn;
                CmbDbProvider.SelectedIndex = 1; // 选中 SqlServer
                
                TxtDbStatus.Text = "SQL Server 配置成功！请点击下方【保存】按钮后重启软件生效。";
                TxtDbStatus.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                win.Close();
            } catch (Exception ex) {
                // Any failure, whether connecting, creating or testing, shows in the dialog, which
                // stays open for another try.
                lblStatus.Text = "配置失败：" + ex.Message;
            }
        };
        win.ShowDialog();
    }

    // 检查更新
    private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the fetch runs on the thread pool. The await resumes on
        // the UI thread, so the controls can be set afterwards.
        BtnCheckUpdate.IsEnabled = false;
        TxtUpdateStatus.Text = LanguageManager.Instance.GetString("Update_Checking");
        TxtUpdateStatus.Foreground = new SolidColorBrush(Color.FromRgb(138, 155, 176));
        var server = string.IsNullOrWhiteSpace(TxtUpdateUrl.Text) ? "http://203.0.113.10:8081/" : TxtUpdateUrl.Text.Trim();
        var info = await Task.Run(() => UpdateService.FetchUpdateInfo(server));
        BtnCheckUpdate.IsEnabled = true;

        // A null result is treated as a failed check.
        if (info == null)
        {
            TxtUpdateStatus.Text = LanguageManager.Instance.GetString("Update_Fail");
            TxtUpdateStatus.Foreground = new SolidColorBrush(Color.FromRgb(234, 102, 104));
            return;
        }

        if (UpdateService.IsNewerThanCurrent(info))
        {
            TxtUpdateStatus.Text = LanguageManager.Instance.F("Fmt_UpdateFound", info.CurrentVersion, info.Notes ?? "");
            TxtUpdateStatus.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));

            var res = MessageBox.Show(LanguageManager.Instance.F("Fmt_UpdateFound", info.CurrentVersion, info.Notes ?? ""),
                LanguageManager.Instance.GetString("Update_Title"), MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (res == MessageBoxResult.Yes)
            {
                TxtUpdateStatus.Text = LanguageManager.Instance.GetString("Update_Downloading");
                // The download uses UpdateUrl, or PortableUrl when UpdateUrl is blank. The status
                // text reports whether the launch succeeded.
                bool ok = await Task.Run(() => UpdateService.DownloadAndLaunch(string.IsNullOrWhiteSpace(info.UpdateUrl) ? info.PortableUrl : info.UpdateUrl));
                TxtUpdateStatus.Text = ok ? LanguageManager.Instance.GetString("Update_Launch") : LanguageManager.Instance.GetString("Update_DownloadFail");
            }
        }
        else
        {
            TxtUpdateStatus.Text = LanguageManager.Instance.F("Fmt_UpdateLatest", info.CurrentVersion);
            TxtUpdateStatus.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
        }
    }

    // 在线授权校验
    private async void BtnCheckOnline_Click(object sender, RoutedEventArgs e)
    {
        BtnCheckOnline.IsEnabled = false;
        TxtOnlineLicenseStatus.Text = LanguageManager.Instance.GetString("OnlineLicense_Checking");
        TxtOnlineLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(138, 155, 176));

        var url = string.IsNullOrWhiteSpace(TxtOnlineLicenseUrl.Text) ? "http://203.0.113.10:8081/license.php" : TxtOnlineLicenseUrl.Text.Trim();
        // Checks the typed license URL for this machine's code. The button is re-enabled whatever
        // the outcome.
        var res = await OnlineLicenseService.CheckAsync(url, LicenseService.GetMachineCode());
        BtnCheckOnline.IsEnabled = true;

        if (res.Success)
        {
            // Four messages come from two flags: permanent or dated, and server reached or cached
            // result. Dated licenses show res.Expires.
            TxtOnlineLicenseStatus.Text = res.IsPermanent
                ? (res.Reachable
                    ? LanguageManager.Instance.GetString("OnlineLicense_PermanentOk")        // 在线、永久授权
                    : LanguageManager.Instance.GetString("OnlineLicense_PermanentCached"))    // 离线、永久授权（缓存）
                : (res.Reachable
                    ? LanguageManager.Instance.F("OnlineLicense_Ok", res.Expires)            // 在线、临时授权(到期日期)
                    : LanguageManager.Instance.F("OnlineLicense_Cached", res.Expires));      // 服务器不可用，到期(…)
            TxtOnlineLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
        }
        else if (!res.Reachable)
        {
            TxtOnlineLicenseStatus.Text = LanguageManager.Instance.GetString("OnlineLicense_Unreachable");
            TxtOnlineLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
        }
        else if (res.Message == "none")
        {
            TxtOnlineLicenseStatus.Text = LanguageManager.Instance.GetString("OnlineLicense_None");
            TxtOnlineLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
        }
        else
        {
            TxtOnlineLicenseStatus.Text = LanguageManager.Instance.GetString("OnlineLicense_SigFail");
            TxtOnlineLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(234, 102, 104));
        }
    }

    private void BtnPrintCalibration_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The typed offsets go straight into _settings so the calibration page uses them. They
            // are persisted only by a later Save.
            _settings.PrintOffsetX = float.TryParse(TxtPrintOffsetX.Text, out var ox) ? ox : 0f;
            _settings.PrintOffsetY = float.TryParse(TxtPrintOffsetY.Text, out var oy) ? oy : 0f;
            // 使用当前打印模板，取不到时用默认模板
            SteelPipeWeighingSystem.Models.LabelTemplate? tpl = null;
            try
            {
                // Any failure to read or parse the current template is ignored, and the default
                // template below is used instead.
                var tplStr = _db.GetTemplate(_settings.CurrentTemplate);
                if (!string.IsNullOrEmpty(tplStr))
                    tpl = SteelPipeWeighingSystem.Services.TemplateSerializer.Deserialize(tplStr);
            }
            catch { }
            tpl ??= SteelPipeWeighingSystem.Models.LabelTemplate.CreateDefault();
            // An empty record is enough here, because only the calibration page is printed, and as
            // a single copy.
            var ps = new PrintService(tpl, new SteelPipeRecord(), _settings);
            if (ps.PrintCalibrationPage(1))
                TxtActionStatus.Text = LanguageManager.Instance.GetString("St_CalibSent");
            else
                TxtActionStatus.Text = LanguageManager.Instance.GetString("St_CalibFail");
        }
        catch (Exception ex)
        {
            MessageBox.Show(LanguageManager.Instance.F("Fmt_PrintFail", ex.Message),
                LanguageManager.Instance.GetString("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
