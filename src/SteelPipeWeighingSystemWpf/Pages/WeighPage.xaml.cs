/*
 * Lets an operator fill in label fields, watch live weights from one or more scale channels, and
 * save or print weighing records. The constructor starts a background load of products, teams,
 * inspectors, specs, batch and serial numbers and a first preview bitmap. That result is applied
 * on the UI thread; if loading failed, the same data is loaded synchronously instead, and
 * LoadCompleted fires in both cases. ScaleChannelManager events are marshalled to the dispatcher
 * and update per-channel FlowState entries, and a stable weight can trigger auto-save and a
 * delayed auto-print. A print reuses the record that auto-save just inserted for the current
 * channel rather than inserting a second one, and most field edits re-render the preview and write
 * last-used choices back through SettingsManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Services;
using SteelPipeWeighingSystemWpf.Converters;

namespace SteelPipeWeighingSystemWpf.Pages
{
    public partial class WeighPage : UserControl
    {
        /// <summary>
        /// Used both from the thread-pool load in PrepareLoadState and from UI-thread handlers.
        /// </summary>
        private readonly DatabaseHelper _db;
        private readonly SettingsManager _settingsMgr;
        private readonly SystemSettings _settings;
        /// <summary>
        /// Not readonly because ApplyTemplate swaps in a new template and re-renders the preview
        /// with it.
        /// </summary>
        private LabelTemplate _template;
        private readonly TeamInfo _currentUser;

        public Action<LabelTemplate> TemplateChanged;
        // ===== 性能首屏：数据加载完成后通知主窗口移除加载蒙版 =====
        public Action LoadCompleted;
        /// <summary>
        /// Replaced by every ConnectScale call and set back to null by Shutdown; null before the
        /// first connection.
        /// </summary>
        private ScaleChannelManager _scaleMgr;

        private static LanguageManager L => LanguageManager.Instance;

        // 同一重量判定的容差
        private const decimal WeightEpsilon = 0.001m;

        // =====================================================================
        //  称重状态（按通道隔离）
        // =====================================================================
        /// <summary>每个秤通道一份的称重状态</summary>
        private sealed class FlowState
        {
            public decimal PrevLiveWeight;         // 上一次收到的重量
            public int LastAutoSaveRecordId;       // 刚自动保存的记录Id（打印时绑定同一记录）
            public decimal LastAutoSavedWeight;    // 上一次自动保存的重量（防止同一料堆连续保存）
            public decimal LastAutoPrintWeight;    // 上一次自动打印的重量（防重）
            /// <summary>
            /// MinValue makes "now - LastAutoSaveTime" very large, so the 8-second duplicate window
            /// can never match before the first save.
            /// </summary>
            public DateTime LastAutoSaveTime = DateTime.MinValue;  // 自动保存时间（配合防重时间窗）
            public DateTime LastAutoPrintTime = DateTime.MinValue; // 自动打印时间（配合防重时间窗）
            public DateTime LastPortOpenTime = DateTime.MinValue;  // 通道最近一次打开的时间
        }

        /// <summary>首屏后台加载的数据</summary>
        private sealed class BootstrapState
        {
            public ProductInfo InitialProduct;
            /// <summary>
            /// Ownership passes to ApplyBootstrapState, which disposes the bitmap once it has been
            /// converted for the Image control.
            /// </summary>
            public System.Drawing.Bitmap PreviewBitmap;
            public List<ProductInfo> AllProducts = new List<ProductInfo>();
            public List<ProductSpec> AllSpecs = new List<ProductSpec>();
            public List<TeamInfo> AllTeams = new List<TeamInfo>();
            public List<InspectorInfo> AllInspectors = new List<InspectorInfo>();
            /// <summary>
            /// Empty defaults keep LoadEditFields from seeing null when it falls back with "??
            /// Generate…".
            /// </summary>
            public string BatchNo = "";
            public string SerialNo = "";
        }

        /// <summary>
        /// Channel names are matched case-insensitively, so "COM3" and "com3" share one FlowState.
        /// </summary>
        private readonly Dictionary<string, FlowState> _states = new Dictionary<string, FlowState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Creates the state lazily; an empty or null current channel name maps to the "" entry,
        /// the same key GetState(null) uses.
        /// </summary>
        private FlowState CurrentState
        {
            get
            {
                // The state is stored under this key, so later reads return the same object and
                // changes made through it persist.
                string key = string.IsNullOrEmpty(_currentScaleChannelName) ? "" : _currentScaleChannelName;
                FlowState s;
                if (!_states.TryGetValue(key, out s))
                {
                    s = new FlowState();
                    _states[key] = s;
                }
                return s;
            }
        }
        /// <summary>
        /// Only written from scale events for the current channel; CreateRecord and DoPrint read it
        /// when no explicit weight is passed.
        /// </summary>
        private decimal _currentWeight = 0m;     // 当前实时重量（仅当前通道）
        private string _currentScaleChannelName = "";
        private List<ProductInfo> _allProducts = new List<ProductInfo>();
        private List<ProductSpec> _allSpecs = new List<ProductSpec>();
        private List<TeamInfo> _allTeams = new List<TeamInfo>();
        private List<InspectorInfo> _allInspectors = new List<InspectorInfo>();
        /// <summary>
        /// Set before the task starts, so a second LoadData call returns immediately instead of
        /// queuing another database load.
        /// </summary>
        private bool _asyncLoaded = false;
        /// <summary>
        /// OnInspectorChanged checks this so that selections made by code during bootstrap are not
        /// persisted as LastInspector.
        /// </summary>
        private bool _isLoadingEditFields = false; // 加载中不回写设置
        /// <summary>
        /// Only one pending auto-print exists at a time; each stable event stops the previous timer
        /// and creates a new one.
        /// </summary>
        private DispatcherTimer _autoPrintTimer;

        /// <summary>
        /// template must be non-null because its Name is read straight away; LoadData runs last so
        /// the controls exist before the load result touches them.
        /// </summary>
        public WeighPage(DatabaseHelper db, SettingsManager settingsMgr, SystemSettings settings, LabelTemplate template, TeamInfo currentUser)
        {
            _db = db;
            _settingsMgr = settingsMgr;
            _settings = settings;
            _template = template;
            _currentUser = currentUser;
            InitializeComponent();
            // With WeightDecimals = 2 the initial zero reads "0.00".
            LedDisplay.Text = FormatWeight(_currentWeight);   // LED 默认也按精度显示
            TxtTemplateName.Text = template.Name;
            BtnConnect.IsEnabled = true;
            LoadData();
        }

        /// <summary>
        /// Runs once per page instance; the work happens off the UI thread and the continuation
        /// marshals back.
        /// </summary>
        private void LoadData()
        {
            if (_asyncLoaded) return;   // 性能：防多次进页面反复阻塞 UI 线程查询
            _asyncLoaded = true;
            // The continuation runs on TaskScheduler.Default, that is, on a pool thread, which is
            // why OnLoadTaskCompleted must use Dispatcher.BeginInvoke before it touches controls.
            Task.Run<BootstrapState>(PrepareLoadState)
                .ContinueWith(OnLoadTaskCompleted, TaskScheduler.Default);
        }

        /// <summary>
        /// Runs on a pool thread and reads only the database and _settings, never controls; any
        /// failure is appended to trace.log in the application folder and reported as a null
        /// result.
        /// </summary>
        private BootstrapState PrepareLoadState()
        {
            try
            {
                var state = new BootstrapState
                {
                    AllProducts = _db.GetAllProducts(),
                    AllTeams = _db.GetAllTeams(),
                    AllInspectors = _db.GetAllInspectors()
                };
                // Prefers the product whose name equals LastProductName, otherwise the first
                // product; it stays null when the product table is empty.
                state.InitialProduct = state.AllProducts.FirstOrDefault(x => IsLastProduct(x)) ?? state.AllProducts.FirstOrDefault();
                // Specs are loaded only for the initial product; an empty list is used when there
                // is none.
                state.AllSpecs = state.InitialProduct != null ? _db.GetSpecsByProduct(state.InitialProduct.Id) : new List<ProductSpec>();
                state.BatchNo = CodeGeneratorService.GenerateBatchNo(_db, _settings.BatchNoFormat);
                state.SerialNo = CodeGeneratorService.GenerateSerialNo(_db, _settings.SerialNoFormat);
                // Built after batch and serial numbers are generated, so the first preview shows
                // the same numbers that LoadEditFields later puts in the text boxes.
                state.PreviewBitmap = TryBuildBootstrapPreview(state);
                return state;
            }
            catch (Exception ex)
            {
                // The inner catch keeps a failed log write from replacing the null result with a
                // new exception.
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "trace.log"), $"[WeighLoad] {System.DateTime.Now}\n{ex}\n\n"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Builds the record from settings instead of controls, because this runs off the UI
        /// thread; the weight is 0 and the quantity is at least 1. A null result makes
        /// ApplyBootstrapState fall back to a synchronous RefreshPreview.
        /// </summary>
        private System.Drawing.Bitmap TryBuildBootstrapPreview(BootstrapState state)
        {
            try
            {
                var firstProduct = state.InitialProduct;
                string productName = firstProduct?.ProductName ?? _settings.LastProductName ?? "";
                string spec = state.AllSpecs.FirstOrDefault()?.DisplayText ?? "";
                // A stored LastQuantity of 0 or less gives a preview quantity of 1, matching the
                // clamp in CreateRecord.
                int qty = Math.Max(1, _settings.LastQuantity);

                var r = new SteelPipeRecord
                {
                    ProductId = firstProduct?.Id ?? 0,
                    ProductName = productName,
                    Specification = spec,
                    SteelGrade = _settings.DefaultSteelGrade,
                    BatchNo = state.BatchNo,
                    SerialNo = state.SerialNo,
                    Quantity = qty,
                    Weight = 0m,
                    ScaleNo = _currentScaleChannelName,
                    Unit = "kg",
                    ProductionDate = DateTime.Today,
                    Team = _settings.DefaultTeam,
                    Inspector = _settings.DefaultInspector,
                    ExecStandard = _settings.DefaultExecStandard,
                    Remark = "",
                    CreateTime = DateTime.Now
                };
                // The QR code and barcode are generated last because they are derived from the
                // fields already set on r.
                r.QrCode = CodeGeneratorService.GenerateQrCode(_settings, r, App.QrLangCode());
                r.Barcode = CodeGeneratorService.GenerateBarcode(_settings, r);

                var p = new PrintService(_template, r, _settings);
                // Uses the same 3.2f render factor as RefreshPreview, so the bootstrap image and
                // later previews match.
                return p.RenderLabel(3.2f);
            }
            catch { return null; }
        }

        /// <summary>
        /// PrepareLoadState catches its own exceptions, so t.Result normally holds either a state
        /// or null; the catch here covers failures inside ApplyBootstrapState itself.
        /// </summary>
        private void OnLoadTaskCompleted(Task<BootstrapState> t)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // A null state means the background load failed, so the lists, edit fields and
                    // preview are loaded synchronously on the UI thread.
                    if (t.Result != null) ApplyBootstrapState(t.Result);
                    else { RefreshProductList(); LoadEditFieldsDefault(); RefreshPreview(); }
                }
                catch
                {
                    // A second attempt; if it also throws, the page stays partly filled, but the
                    // finally block still raises LoadCompleted so the loading mask can be removed.
                    try { RefreshProductList(); LoadEditFieldsDefault(); RefreshPreview(); } catch { }
                }
                finally
                {
                    LoadCompleted?.Invoke();
                }
            }));
        }

        /// <summary>
        /// Copies the background lists into the fields and controls, then chooses the default
        /// selections; the flag suppresses inspector persistence until the finally block clears it.
        /// </summary>
        private void ApplyBootstrapState(BootstrapState s)
        {
            _isLoadingEditFields = true;
            try
            {
                _allProducts = s.AllProducts;
                _allTeams = s.AllTeams;
                _allInspectors = s.AllInspectors;
                _allSpecs = s.AllSpecs;

                CmbProduct.ItemsSource = _allProducts;
                CmbProduct.DisplayMemberPath = "ProductName";
                CmbProduct.SelectedItem = s.InitialProduct;

                // For example, "DN50" and " dn50 " collapse into a single entry, and the first one
                // in list order is kept.
                var specTexts = DedupSpecs(_allSpecs);
                CmbSpec.ItemsSource = specTexts;
                CmbSpec.DisplayMemberPath = "DisplayText";
                CmbSpec.SelectedItem = specTexts.FirstOrDefault(x => IsLastSpec(x)) ?? specTexts.FirstOrDefault();
                // Clears leftover typed text when the product has no specs.
                if (specTexts.Count == 0)
                    CmbSpec.Text = "";

                CmbTeam.ItemsSource = _allTeams;
                CmbTeam.DisplayMemberPath = "TeamName";
                CmbTeam.SelectedItem = _allTeams.FirstOrDefault(x => IsDefaultTeam(x)) ?? _allTeams.FirstOrDefault();

                CmbInspector.ItemsSource = _allInspectors;
                CmbInspector.DisplayMemberPath = "Name";
                // Inspector priority: last used, then configured default, then the first in the
                // list.
                CmbInspector.SelectedItem = _allInspectors.FirstOrDefault(x => IsLastInspector(x))
                                            ?? _allInspectors.FirstOrDefault(x => IsDefaultInspector(x))
                                            ?? _allInspectors.FirstOrDefault();

                // Passing s lets blank batch and serial boxes take the numbers generated in the
                // background instead of generating new ones.
                LoadEditFields(s);
                // The channel is resolved before the status text is drawn, and ApplyCurrentUser
                // runs after LoadEditFields because LoadEditFields writes DefaultTeam into
                // CmbTeam.Text, which the logged-in team must override.
                EnsureCurrentScaleChannel();
                RefreshAllConnectionStatus();
                ApplyCurrentUser();

                // 后台已生成的预览直接显示，否则同步渲染
                if (s.PreviewBitmap != null)
                {
                    // The using disposes the GDI bitmap right after conversion; the return skips
                    // the synchronous render.
                    using (s.PreviewBitmap)
                        ImgPreview.Source = ImageConverters.ToBitmapSource(s.PreviewBitmap);
                    TxtPreviewStatus.Visibility = Visibility.Collapsed;
                    return;
                }
                RefreshPreview();
            }
            finally { _isLoadingEditFields = false; }
        }

        /// <summary>登录账户的班组覆盖默认班组</summary>
        private void ApplyCurrentUser()
        {
            // Without a logged-in user, the team set by LoadEditFields or the selection is kept.
            if (_currentUser != null)
                CmbTeam.Text = _currentUser.TeamName;
        }

        /// <summary>
        /// Reloads the three lists synchronously and restores each previous selection by name,
        /// because the reloaded items are new objects; if a name no longer exists, that selection
        /// becomes null.
        /// </summary>
        private void RefreshProductList()
        {
            _allProducts = _db.GetAllProducts();
            _allTeams = _db.GetAllTeams();
            _allInspectors = _db.GetAllInspectors();

            var prevProduct = CmbProduct.SelectedItem as ProductInfo;
            CmbProduct.ItemsSource = _allProducts;
            CmbProduct.DisplayMemberPath = "ProductName";
            if (prevProduct != null)
                CmbProduct.SelectedItem = _allProducts.FirstOrDefault(x => x.ProductName == prevProduct.ProductName);
            else if (!string.IsNullOrEmpty(_settings.LastProductName))
                CmbProduct.SelectedItem = _allProducts.FirstOrDefault(x => x.ProductName == _settings.LastProductName);
            var product = CmbProduct.SelectedItem as ProductInfo;
            // Specs and their quantities are reloaded only when a product ends up selected.
            if (product != null)
                LoadSpecsForProduct(product);

            var prevTeam = CmbTeam.SelectedItem as TeamInfo;
            CmbTeam.ItemsSource = _allTeams;
            CmbTeam.DisplayMemberPath = "TeamName";
            if (prevTeam != null)
                CmbTeam.SelectedItem = _allTeams.FirstOrDefault(x => x.TeamName == prevTeam.TeamName);

            var prevInspector = CmbInspector.SelectedItem as InspectorInfo;
            CmbInspector.ItemsSource = _allInspectors;
            CmbInspector.DisplayMemberPath = "Name";
            if (prevInspector != null)
                CmbInspector.SelectedItem = _allInspectors.FirstOrDefault(x => x.Name == prevInspector.Name);
            else if (!string.IsNullOrEmpty(_settings.DefaultInspector))
                CmbInspector.SelectedItem = _allInspectors.FirstOrDefault(x => x.Name == _settings.DefaultInspector);
            // Guarantees that an inspector is selected whenever at least one exists.
            if (_allInspectors.Count > 0 && CmbInspector.SelectedItem == null)
                CmbInspector.SelectedIndex = 0;
        }

        /// <summary>
        /// Replaces _allSpecs, selects the last-used spec or the first one, then rebuilds the
        /// quantity list so it matches the new spec.
        /// </summary>
        private void LoadSpecsForProduct(ProductInfo product)
        {
            _allSpecs = _db.GetSpecsByProduct(product.Id);
            var specs = DedupSpecs(_allSpecs);
            CmbSpec.ItemsSource = specs;
            CmbSpec.DisplayMemberPath = "DisplayText";
            var lastSpec = specs.FirstOrDefault(x => IsLastSpec(x));
            CmbSpec.SelectedItem = lastSpec ?? specs.FirstOrDefault();
            if (specs.Count == 0)
                CmbSpec.Text = "";
            RefreshSpecQuantities();
        }

        /// <summary>
        /// Keeps the first spec for each trimmed, case-insensitive DisplayText and preserves the
        /// order; a null DisplayText counts as "", so all such specs collapse into one entry.
        /// </summary>
        private static List<ProductSpec> DedupSpecs(List<ProductSpec> specs)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<ProductSpec>();
            foreach (var s in specs)
            {
                var t = s.DisplayText?.Trim() ?? "";
                if (set.Add(t)) list.Add(s);
            }
            return list;
        }

        // =====================================================================
        //  外部
        // =====================================================================
        public void ReloadData()
        {
            // Called from outside after master data changes; it reloads synchronously and keeps
            // the current selections by name.
            RefreshProductList();
        }

        /// <summary>
        /// Only the preview changes; records already saved keep the label content they had.
        /// </summary>
        public void ApplyTemplate(LabelTemplate tpl)
        {
            _template = tpl;
            TxtTemplateName.Text = tpl.Name;
            RefreshPreview();
        }

        /// <summary>
        /// Reapplies the defaults, restarts every scale channel through ConnectScale, and reformats
        /// the LED because WeightDecimals may have changed.
        /// </summary>
        public void ReloadSettings()
        {
            LoadEditFieldsDefault();
            ApplyCurrentUser();
            EnsureCurrentScaleChannel();
            ConnectScale();
            RefreshAllConnectionStatus();
            RefreshPreview();
            LedDisplay.Text = FormatWeight(_currentWeight);
        }

        private void LoadEditFieldsDefault()
        {
            LoadEditFields(null);
        }

        /// <summary>
        /// A null bootState makes blank batch and serial boxes generate their numbers
        /// synchronously; boxes that already hold text are never overwritten.
        /// </summary>
        private void LoadEditFields(BootstrapState bootState)
        {
            // A stored quantity below 1 is shown as 1.
            CmbQuantity.Text = (_settings.LastQuantity >= 1 ? _settings.LastQuantity : 1).ToString();
            TxtSteelGrade.Text = _settings.DefaultSteelGrade;
            TxtStandard.Text = _settings.DefaultExecStandard;
            CmbTeam.Text = _settings.DefaultTeam;
            // Covers the fallback path, where the inspector combo has not been filled yet.
            if (CmbInspector.Items.Count == 0)
            {
                _allInspectors = _db.GetAllInspectors();
                CmbInspector.ItemsSource = _allInspectors;
                CmbInspector.DisplayMemberPath = "Name";
            }
            var foundInspector = _allInspectors.FirstOrDefault(x => IsLastInspector(x)) ??
                                 _allInspectors.FirstOrDefault(x => IsDefaultInspector(x));
            if (foundInspector != null) CmbInspector.SelectedItem = foundInspector;
            var foundProduct = _allProducts.FirstOrDefault(x => IsLastProduct(x));
            // Falls back to the first product; with no products at all, the stored name is placed
            // in the editable text instead.
            CmbProduct.SelectedItem = foundProduct ?? _allProducts.FirstOrDefault();
            if (CmbProduct.SelectedItem == null) CmbProduct.Text = _settings.LastProductName;

            DpDate.SelectedDate = DateTime.Today;

            // 打印模式 / 自动保存复选框与设置同步
            TglPrintMode.IsChecked = (_settings.PrintMode == 1);
            TglAutoSave.IsChecked = _settings.AutoSaveRecord;

            // 批次/流水号已有内容则不再覆盖
            if (string.IsNullOrWhiteSpace(TxtBatchNo.Text))
                TxtBatchNo.Text = bootState?.BatchNo ?? CodeGeneratorService.GenerateBatchNo(_db, _settings.BatchNoFormat);
            if (string.IsNullOrWhiteSpace(TxtSerialNo.Text))
                TxtSerialNo.Text = bootState?.SerialNo ?? CodeGeneratorService.GenerateSerialNo(_db, _settings.SerialNoFormat);
        }

        /// <summary>
        /// Returns trimmed text, and "" when Text is null or reading it throws.
        /// </summary>
        private static string GetText(ComboBox box)
        {
            try { return (box.Text ?? "").Trim(); }
            catch { return ""; }
        }

        private static string GetText(TextBox box)
        {
            try { return (box.Text ?? "").Trim(); }
            catch { return ""; }
        }

        // LED 显示按系统设置的小数位数显示（0~3 位）
        private string FormatWeight(decimal w)
        {
            // Example: WeightDecimals 5 is clamped to 3, and 12.3456 with 2 decimals shows
            // "12.35"; a negative setting gives "12".
            int d = Math.Clamp(_settings.WeightDecimals, 0, 3);
            return w.ToString("F" + d);
        }

        /// <summary>
        /// Builds a record snapshot from the current controls on the UI thread. Auto-save passes
        /// the stable weight and channel explicitly, so the record does not pick up a live weight
        /// that may have changed since.
        /// </summary>
        private SteelPipeRecord CreateRecord(decimal? weight = null, string scaleNo = null)
        {
            int qty;
            var selQ = CmbQuantity.SelectedItem;
            // A selected int is preferred; otherwise the typed text is parsed, and unparsable text
            // becomes 0, which the record then clamps to 1.
            if (selQ is int q) qty = q;
            else if (!int.TryParse(GetText(CmbQuantity), out var qx)) qty = 0; else qty = qx;
            var record = new SteelPipeRecord
            {
                ProductId = (CmbProduct.SelectedItem as ProductInfo)?.Id ?? 0,
                ProductName = (CmbProduct.SelectedItem as ProductInfo)?.ProductName ?? GetText(CmbProduct),
                Specification = (CmbSpec.SelectedItem as ProductSpec)?.DisplayText ?? GetText(CmbSpec),
                SteelGrade = GetText(TxtSteelGrade),
                BatchNo = GetText(TxtBatchNo),
                SerialNo = GetText(TxtSerialNo),
                Quantity = qty < 1 ? 1 : qty,
                Weight = weight ?? _currentWeight,
                ScaleNo = scaleNo ?? _currentScaleChannelName,
                Unit = string.IsNullOrWhiteSpace(TxtUnit.Text) ? "kg" : TxtUnit.Text.Trim(),
                ProductionDate = DpDate.SelectedDate ?? DateTime.Today,
                Team = (CmbTeam.SelectedItem as TeamInfo)?.TeamName ?? GetText(CmbTeam),
                Inspector = (CmbInspector.SelectedItem as InspectorInfo)?.Name ?? GetText(CmbInspector),
                ExecStandard = GetText(TxtStandard),
                Remark = GetText(TxtRemark),
                CreateTime = DateTime.Now
            };
            // Missing numbers are generated only for this record; the text boxes are left
            // unchanged.
            if (string.IsNullOrEmpty(record.SerialNo))
                record.SerialNo = CodeGeneratorService.GenerateSerialNo(_db, _settings.SerialNoFormat);
            if (string.IsNullOrEmpty(record.BatchNo))
                record.BatchNo = CodeGeneratorService.GenerateBatchNo(_db, _settings.BatchNoFormat);
            // Codes are computed after every other field, including any generated serial or batch,
            // because they are derived from the record.
            record.QrCode = CodeGeneratorService.GenerateQrCode(_settings, record, App.QrLangCode());
            record.Barcode = CodeGeneratorService.GenerateBarcode(_settings, record);
            return record;
        }

        // 同步渲染标签预览
        private void RefreshPreview()
        {
            try
            {
                var record = CreateRecord();
                var printer = new PrintService(_template, record, _settings);
                System.Drawing.Bitmap bmp = printer.RenderLabel(3.2f);
                try
                {
                    ImgPreview.Source = ImageConverters.ToBitmapSource(bmp);
                    TxtPreviewStatus.Visibility = Visibility.Collapsed;
                }
                finally
                {
                    // The finally block disposes the bitmap even when the conversion throws.
                    if (bmp != null)
                    {
                        bmp.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                TxtPreviewStatus.Text = L.F("Fmt_PreviewError", ex.Message);
                TxtPreviewStatus.Foreground = (Brush)FindResource("DangerBrush");
                ImgPreview.Source = null;
                TxtPreviewStatus.Visibility = Visibility.Visible;
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "trace.log"), $"[Preview] {System.DateTime.Now}\n{ex}\n\n"); } catch { }
            }
        }

        private void OnAutoBatchClick(object s, RoutedEventArgs e)
        {
            TxtBatchNo.Text = CodeGeneratorService.GenerateBatchNo(_db, _settings.BatchNoFormat);
        }

        private void OnAutoSerialClick(object s, RoutedEventArgs e)
        {
            TxtSerialNo.Text = CodeGeneratorService.GenerateSerialNo(_db, _settings.SerialNoFormat);
        }

        private void OnRefreshPreviewClick(object s, RoutedEventArgs e)
        {
            RefreshPreview();
        }

        /// <summary>
        /// Called after every successful save or print so that the next record gets new numbers.
        /// </summary>
        private void FreshBatchAndSerial()
        {
            TxtBatchNo.Text = CodeGeneratorService.GenerateBatchNo(_db, _settings.BatchNoFormat);
            TxtSerialNo.Text = CodeGeneratorService.GenerateSerialNo(_db, _settings.SerialNoFormat);
        }

        /// <summary>
        /// A blank product name is rejected first; any id above 0 counts as success, while 0 (an
        /// exception) or a non-positive insert result shows the failure dialog that points at
        /// trace.log.
        /// </summary>
        private void OnSaveRecordClick(object s, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(CmbProduct.Text))
            { MessageBox.Show(L.GetString("Msg_ProductNameReq"), L.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
            int newId = SaveCurrentRecord();
            if (newId > 0)
            {
                // 保存成功后重置流水号、批次
                FreshBatchAndSerial();
                MessageBox.Show(L.F("Fmt_RecordSaved", newId), L.GetString("Msg_SaveOk"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else MessageBox.Show(L.F("Fmt_SaveFail", "trace.log"), L.GetString("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// A null weight or scaleNo means the live weight and current channel are used. The id is
        /// returned, or 0 on any exception, which is logged as an auto-save failure.
        /// </summary>
        private int SaveCurrentRecord(decimal? weight = null, string scaleNo = null)
        {
            try
            {
                var record = CreateRecord(weight, scaleNo);
                // Logging and the cloud push run only for a positive id.
                int id = _db.InsertRecord(record);
                if (id > 0)
                {
                    LogService.LogWeighing(id, record.ProductName, record.Weight);
                    try
                    {
                        // The id is set before the push so the pushed record carries its database
                        // key; push errors are swallowed so they cannot turn a successful insert
                        // into a failure.
                        record.Id = id;
                        SteelPipeWeighingSystemWpf.Services.CloudSyncService.PushRecord(record, null);
                    } catch { }
                }
                try { RefreshPreview(); } catch { }
                return id;
            }
            catch (Exception ex)
            {
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "trace.log"), $"[AutoSave] {System.DateTime.Now} 自动保存失败: {ex}\n\n"); } catch { }
                return 0;
            }
        }

        private void OnPrintClick(object s, RoutedEventArgs e)
        {
            DoPrint(false);
        }

        /// <summary>
        /// Runs in order: duplicate suppression for auto-print, range check, choosing the record,
        /// printing, then persisting. A failed print inserts nothing and leaves any bound auto-save
        /// id in place.
        /// </summary>
        private void DoPrint(bool isAuto = false)
        {
            // 自动打印防重：同一重量 8 秒内只触发一次，重复时静默跳过
            if (isAuto && _currentWeight > decimal.Zero)
            {
                var fs = CurrentState;
                DateTime now = DateTime.Now;
                // Example: an auto-print of 125.40 at t=0; at t=5 the weight 125.4004 differs by
                // 0.0004, which is below 0.001 with 5 < 8 seconds, so it is skipped; at t=9 it
                // would print. The weight and time are recorded before the range check runs.
                if (fs.LastAutoPrintWeight > decimal.Zero
                    && Math.Abs(_currentWeight - fs.LastAutoPrintWeight) < WeightEpsilon
                    && (now - fs.LastAutoPrintTime).TotalSeconds < 8)
                {
                    return;
                }
                fs.LastAutoPrintWeight = _currentWeight;
                fs.LastAutoPrintTime = now;
            }

            // 重量未落入合法范围 → 拒绝（手动打印提示；自动打印静默丢弃）
            if (_currentWeight > decimal.Zero && !IsWeightValid(_currentWeight))
            {
                if (!isAuto)
                    MessageBox.Show(L.GetString("Weigh_WeightOutOfRangePrint"),
                        L.GetString("Msg_PrintError"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 自动保存已插入记录时，打印绑定同一记录，而不是再新建一条
            SteelPipeRecord record;
            // Binds to the record auto-save inserted for the current channel; if that record can
            // no longer be loaded, a new one is built from the fields.
            if (CurrentState.LastAutoSaveRecordId > 0)
            {
                record = _db.GetRecordById(CurrentState.LastAutoSaveRecordId)
                         ?? CreateRecord();
            }
            else
            {
                record = CreateRecord();
            }
            var printer = new PrintService(_template, record, _settings);
            // Print reports success as a bool; only on true is anything written to the database.
            if (printer.Print(_settings.PrintCopies))
            {
                // The bound record already exists, so it is only marked as printed, and the id is
                // cleared so that the next print creates or binds a different record.
                if (CurrentState.LastAutoSaveRecordId > 0)
                {
                    int recordId = CurrentState.LastAutoSaveRecordId;
                    _db.MarkRecordPrinted(recordId);
                    CurrentState.LastAutoSaveRecordId = 0;
                    LogService.LogPrint(recordId, _settings.PrintCopies);
                    SetStatus(L.F("Fmt_AutoRecordSaved", recordId), true);
                }
                else
                {
                    // Without a bound record, the label is inserted only after a successful print,
                    // already flagged as printed.
                    record.IsPrinted = true;
                    record.Id = _db.InsertRecord(record);
                    LogService.LogPrint(record.Id, _settings.PrintCopies);
                    SetStatus(L.F("Fmt_LabelPrinted", record.Id), true);
                }
                FreshBatchAndSerial();
                RefreshPreview();
            }
            else
            {
                MessageBox.Show(L.GetString("Msg_PrintFail1"), L.GetString("Msg_PrintError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // =====================================================================
        //  串口相关
        // =====================================================================
        private void EnsureCurrentScaleChannel()
        {
            // Resolves which channel is current. Example: if the saved channel is disabled or
            // missing, the first channel in the list becomes current and is written into _settings
            // (not saved here); with no channels, the name is "" and the settings are untouched.
            var channels = _settings.GetEffectiveScaleChannels();
            // 已保存的当前通道不存在或未启用时，退到第一个通道
            string channelName = "";
            if (!string.IsNullOrEmpty(_settings.CurrentScaleChannel) && channels.Any(c => IsCurrentChannel(c)))
                channelName = _settings.CurrentScaleChannel;
            else if (channels.Count > 0)
            {
                channelName = channels[0].Name;
                _settings.CurrentScaleChannel = channelName;
            }
            _currentScaleChannelName = channelName;
        }

        /// <summary>
        /// The button acts as a toggle; when any channel is open, a click stops them all instead of
        /// connecting.
        /// </summary>
        private void OnConnectClick(object s, RoutedEventArgs e)
        {
            // 任一通道已打开时按钮为「断开」
            if (_scaleMgr != null && _scaleMgr.AnyOpen)
            {
                _scaleMgr?.StopAll();
                RefreshAllConnectionStatus();
                return;
            }
            // Re-enabled in the finally block, so an exception in ConnectScale cannot leave the
            // button disabled.
            BtnConnect.IsEnabled = false;
            try
            {
                ConnectScale();
            }
            finally
            {
                BtnConnect.IsEnabled = true;
            }
        }

        // 统一连接所有启用通道
        private void ConnectScale()
        {
            // Stops the previous manager, creates a new one from the current settings, subscribes
            // all four events before StartAll, then resolves the current channel again. Any
            // exception is logged as a failed connection.
            try
            {
                _scaleMgr?.StopAll();
                _scaleMgr = new ScaleChannelManager(_settings);
                _scaleMgr.WeightReceived += OnWeightReceived;
                _scaleMgr.WeightStable += OnWeightStable;
                _scaleMgr.PortError += OnPortError;
                _scaleMgr.PortStateChanged += OnPortStateChanged;
                _scaleMgr.StartAll();
                EnsureCurrentScaleChannel();
                if (_scaleMgr.ChannelNames.Count > 0 && _scaleMgr.AnyOpen)
                {
                    SetStatus(L.GetString("Weigh_WaitingData"), false);
                    LogService.LogSerialPort(_currentScaleChannelName, true);
                }
                else
                {
                    LogService.LogSerialPort(_currentScaleChannelName, false);
                    RefreshAllConnectionStatus();
                }
            }
            catch { LogService.LogSerialPort(_currentScaleChannelName, false); RefreshAllConnectionStatus(); }
        }

        /// <summary>
        /// Raised off the UI thread, so the work is posted to the dispatcher.
        /// </summary>
        private void OnWeightReceived(object sender, ScaleDataEvent e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The channel that most recently sent data becomes current, so with several scales
                // the LED follows the latest sender; _settings.CurrentScaleChannel is not updated.
                if (e.ChannelName != _currentScaleChannelName)
                {
                    _currentScaleChannelName = e.ChannelName;
                    RefreshAllConnectionStatus();
                }
                var fs = GetState(e.ChannelName);
                // 重量变化后，之前自动保存的记录不再与当前重量对应
                if (e.Args.Weight != fs.PrevLiveWeight) fs.LastAutoSaveRecordId = 0;
                fs.PrevLiveWeight = e.Args.Weight;
                if (e.ChannelName == _currentScaleChannelName)
                {
                    _currentWeight = e.Args.Weight;
                    LedDisplay.Text = FormatWeight(e.Args.Weight);
                    TxtUnit.Text = e.Args.Unit;
                    // Live raw data is shown in the warning color until a stable event switches
                    // the text to success.
                    SetStatus(L.F("Fmt_RawData", e.Args.RawData), false, warning: true);
                }
            }));
        }

        /// <summary>
        /// Same lazy creation as CurrentState; null and "" share one entry.
        /// </summary>
        private FlowState GetState(string channelName)
        {
            string key = channelName ?? "";
            FlowState s;
            if (!_states.TryGetValue(key, out s))
            {
                s = new FlowState();
                _states[key] = s;
            }
            return s;
        }

        /// <summary>范围判定：MinWeight=0 表示无下限，MaxWeight=0 表示无上限。</summary>
        private bool IsWeightValid(decimal w)
        {
            // Example: MinWeight 10 and MaxWeight 0 reject 5 but accept 10000, because 0 means
            // that side has no bound.
            if (_settings.MinWeight > decimal.Zero && w < _settings.MinWeight) return false;
            if (_settings.MaxWeight > decimal.Zero && w > _settings.MaxWeight) return false;
            return true;
        }

        // 设备在重量稳定时推送一次，收到即处理
        private void OnWeightStable(object sender, ScaleDataEvent e)
        {
            // Posted to the dispatcher. Unlike OnWeightReceived, this does not switch the current
            // channel, and it does not clear LastAutoSaveRecordId.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                string ch = e.ChannelName;
                var fs = GetState(ch);
                fs.PrevLiveWeight = e.Args.Weight;
                if (ch == _currentScaleChannelName)
                {
                    _currentWeight = e.Args.Weight;
                    LedDisplay.Text = FormatWeight(e.Args.Weight);
                    SetStatus(L.GetString("Weigh_Stable"), true);
                }

                // 稳定 + 自动保存
                if (TglAutoSave.IsChecked.GetValueOrDefault() && fs.PrevLiveWeight > decimal.Zero)
                {
                    // 范围校验：超出上下限则不入库
                    if (!IsWeightValid(fs.PrevLiveWeight))
                    {
                        if (ch == _currentScaleChannelName)
                        {
                            // "0.#" keeps at most one decimal, for example 1500.25 shows "1500.3";
                            // an unset maximum is shown as "∞".
                            string lo = _settings.MinWeight > decimal.Zero ? _settings.MinWeight.ToString("0.#") : "0";
                            string hi = _settings.MaxWeight > decimal.Zero ? _settings.MaxWeight.ToString("0.#") : "∞";
                            SetStatus(L.F("Weigh_WeightOutOfRange", FormatWeight(fs.PrevLiveWeight), lo, hi), false);
                        }
                        // Returning here also skips the auto-print block, so an out-of-range
                        // stable weight neither saves nor prints while auto-save is on.
                        return;
                    }
                    // 防重：同一重量 8 秒内不重复保存
                    DateTime now = DateTime.Now;
                    // Same rule as auto-print: within 0.001 of the last saved weight and under 8
                    // seconds counts as the same load.
                    bool sameAsLast = fs.LastAutoSavedWeight > decimal.Zero
                        && Math.Abs(fs.PrevLiveWeight - fs.LastAutoSavedWeight) < WeightEpsilon
                        && (now - fs.LastAutoSaveTime).TotalSeconds < 8;
                    if (!sameAsLast)
                    {
                        // A failed save stores 0, which also drops any earlier binding for this
                        // channel.
                        fs.LastAutoSaveRecordId = SaveCurrentRecord(fs.PrevLiveWeight, ch);
                        if (fs.LastAutoSaveRecordId > 0)
                        {
                            fs.LastAutoSavedWeight = fs.PrevLiveWeight;
                            fs.LastAutoSaveTime = now;
                            // The saved record keeps its own batch and serial numbers, and a later
                            // print reloads it from the database, so refreshing the boxes here
                            // does not change what gets printed.
                            FreshBatchAndSerial();
                            if (ch == _currentScaleChannelName)
                                SetStatus(L.F("Fmt_AutoRecordSaved", fs.LastAutoSaveRecordId), true);
                        }
                    }
                    else if (ch == _currentScaleChannelName)
                    {
                        SetStatus(L.GetString("Weigh_Stable"), true);
                    }
                }

                // 稳定 + 自动打印：延时后打印
                if (TglPrintMode.IsChecked.GetValueOrDefault() && fs.PrevLiveWeight > decimal.Zero)
                {
                    // Restarting the timer means a burst of stable events prints only once,
                    // AutoPrintDelayMs after the last one.
                    _autoPrintTimer?.Stop();
                    _autoPrintTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(_settings.AutoPrintDelayMs) };
                    // The tick stops the timer so it fires only once; DoPrint uses the live
                    // _currentWeight at firing time, not the weight of this event.
                    _autoPrintTimer.Tick += (os, oe) => { _autoPrintTimer.Stop(); DoPrint(true); };
                    _autoPrintTimer.Start();
                }
            }));
        }

        /// <summary>
        /// Errors from channels other than the current one are not shown.
        /// </summary>
        private void OnPortError(object sender, ScaleErrorEvent e)
        {
            Dispatcher.BeginInvoke(new Action(() => {
                if (e.ChannelName == _currentScaleChannelName) SetStatus(e.Message, false, error: true);
            }));
        }

        private void OnPortStateChanged(object sender, ScaleStateEvent e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var fs = GetState(e.ChannelName);
                if (e.IsOpen)
                {
                    // Records when the channel last opened; RefreshAllConnectionStatus then
                    // redraws the status text.
                    fs.LastPortOpenTime = DateTime.Now;
                }
                RefreshAllConnectionStatus();
            }));
        }

        /// <summary>
        /// Lists each enabled channel that is open, for example "● A   ● B" in SuccessBrush, and
        /// sets the button to Disconnect; with none open, it shows the disconnected text and
        /// Connect. This overwrites any message set through SetStatus.
        /// </summary>
        private void RefreshAllConnectionStatus()
        {
            var open = new List<string>();
            var mgr = _scaleMgr;
            if (mgr != null)
            {
                foreach (var ch in _settings.GetEffectiveScaleChannels())
                {
                    if (!ch.Enabled) continue;
                    var s = mgr.Get(ch.Name);
                    if (s != null && s.IsOpen) open.Add("● " + ch.Display);
                }
            }
            if (open.Count > 0)
            {
                TxtConnectionStatus.Text = string.Join("   ", open);
                TxtConnectionStatus.Foreground = (Brush)FindResource("SuccessBrush");
                BtnConnect.Content = L.GetString("Weigh_Disconnect");
                return;
            }
            BtnConnect.Content = L.GetString("Weigh_Connect");
            TxtConnectionStatus.Text = "● " + L.GetString("St_Disconnected");
            TxtConnectionStatus.Foreground = (Brush)FindResource("TextMutedBrush");
        }

        private void SetStatus(string text, bool success, bool warning = false, bool error = false)
        {
            TxtConnectionStatus.Text = text;
            // Brush priority is error, then warning, then success, otherwise muted.
            TxtConnectionStatus.Foreground = (Brush)FindResource(error ? "DangerBrush" : warning ? "WarningBrush" : success ? "SuccessBrush" : "TextMutedBrush");
        }

        /// <summary>
        /// Copies grade and standard from the product, reloads its specs, then persists the product
        /// and the spec chosen for it. Exceptions are swallowed, but the finally block still
        /// refreshes the preview.
        /// </summary>
        private void OnProductComboChanged(object s, SelectionChangedEventArgs e)
        {
            try
            {
                if (CmbProduct.SelectedItem is ProductInfo selectedProduct)
                {
                    TxtSteelGrade.Text = selectedProduct.SteelGrade;
                    TxtStandard.Text = selectedProduct.ExecStandard;

                    LoadSpecsForProduct(selectedProduct);

                    _settings.LastProductName = selectedProduct.ProductName;
                    // Read after LoadSpecsForProduct, so it is the spec selected for the new
                    // product.
                    _settings.LastSpecText = GetText(CmbSpec);
                    _settingsMgr.Save(_settings);
                }
            }
            catch { }
            finally { RefreshPreview(); }
        }

        /// <summary>
        /// Only a selected spec object is persisted; free-typed spec text is not saved as
        /// LastSpecText.
        /// </summary>
        private void OnSpecComboChanged(object s, SelectionChangedEventArgs e)
        {
            RefreshSpecQuantities();
            if (CmbSpec.SelectedItem is ProductSpec selectedSpec)
            {
                _settings.LastSpecText = selectedSpec.DisplayText;
                _settingsMgr.Save(_settings);
                RefreshPreview();
            }
        }

        private void OnSpecKeyUp(object s, KeyEventArgs e)
        {
            RefreshPreview();
        }

        /// <summary>
        /// Builds the quantity dropdown from spec quantities plus history for the product name and
        /// spec. Example: [10] and [5,10,20] merge into [5,10,20]; a selected spec with Quantity 10
        /// sets the text to 10, otherwise the last history value (20) is used.
        /// </summary>
        private void RefreshSpecQuantities()
        {
            var selectedSpec = CmbSpec.SelectedItem as ProductSpec;
            var selectedProduct = CmbProduct.SelectedItem as ProductInfo;
            string specText = selectedSpec?.DisplayText ?? GetText(CmbSpec);

            var quantities = selectedProduct != null && !string.IsNullOrWhiteSpace(specText)
                ? _db.GetSpecQuantities(selectedProduct.Id, specText)
                : new List<int>();

            // 按产品名 + 规格查到的历史数量
            var fallbackQuantities = selectedProduct != null && !string.IsNullOrWhiteSpace(specText)
                ? _db.GetQuantitiesBySpec(selectedProduct.ProductName, specText)
                : new List<int>();

            var merged = new List<int>();
            merged.AddRange(quantities);
            merged.AddRange(fallbackQuantities);
            // LastQuantity, or else 1, is added only when both lookups return nothing, so the
            // merged list is never empty before the q >= 1 filter.
            if (merged.Count == 0 && _settings.LastQuantity >= 1)
                merged.Add(_settings.LastQuantity);
            if (merged.Count == 0)
                merged.Add(1);

            var quantityItems = merged
                .Where(q => q >= 1)
                .Distinct()
                .OrderBy(q => q)
                .ToList();
            CmbQuantity.ItemsSource = quantityItems;
            if (selectedSpec != null && selectedSpec.Quantity > 0)
            {
                // The text is written only when it differs from the current text.
                if (GetText(CmbQuantity) != selectedSpec.Quantity.ToString())
                    CmbQuantity.Text = selectedSpec.Quantity.ToString();
            }
            else if (fallbackQuantities.Count > 0)
            {
                int lastFb = fallbackQuantities[fallbackQuantities.Count - 1];
                if (GetText(CmbQuantity) != lastFb.ToString())
                    CmbQuantity.Text = lastFb.ToString();
            }
            else if (int.TryParse(GetText(CmbQuantity), out int existing) && quantityItems.Contains(existing))
            {
                // 当前数量已在列表中，保持不变
            }
            else
            {
                // Reached when there is no spec quantity and no history, and the typed value is
                // not in the list.
                CmbQuantity.Text = (_settings.LastQuantity >= 1 ? _settings.LastQuantity : 1).ToString();
            }
        }

        private void OnQuantityKeyUp(object s, KeyEventArgs e)
        {
            // Only a valid quantity of at least 1 that differs from the stored one is saved.
            if (int.TryParse(GetText(CmbQuantity), out int qty) && qty >= 1 && qty != _settings.LastQuantity)
            {
                _settings.LastQuantity = qty;
                _settingsMgr.Save(_settings);
            }
            RefreshPreview();
        }

        private void OnQuantitySelected(object s, SelectionChangedEventArgs e)
        {
            // 点击下拉项时 Text 可能仍是旧值，优先取 SelectedItem
            int picked;
            if (CmbQuantity.SelectedItem is int n2) picked = n2;
            else if (!int.TryParse(GetText(CmbQuantity), out int n)) picked = 0; else picked = n;
            // 0 means no usable value; it is neither saved nor allowed to overwrite LastQuantity.
            if (picked >= 1 && picked != _settings.LastQuantity)
            {
                _settings.LastQuantity = picked;
                _settingsMgr.Save(_settings);
            }
            RefreshPreview();
        }

        /// <summary>
        /// Requires a product and non-empty spec text. A duplicate means the same trimmed,
        /// case-insensitive text with the same quantity, so the same text with a different quantity
        /// is inserted as a new row.
        /// </summary>
        private void OnAddSpecClick(object s, RoutedEventArgs e)
        {
            var product = CmbProduct.SelectedItem as ProductInfo;
            if (product == null)
            {
                MessageBox.Show(L.GetString("Msg_SelectProduct"), L.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var selectedSpec = CmbSpec.SelectedItem as ProductSpec;
            string specText = selectedSpec?.DisplayText ?? GetText(CmbSpec);
            if (string.IsNullOrWhiteSpace(specText))
            {
                MessageBox.Show(L.GetString("Msg_SpecEmpty"), L.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            specText = specText.Trim();
            int qty = 0;
            // Unparsable text leaves qty at 0, which is stored as quantity 0.
            int.TryParse(GetText(CmbQuantity), out qty);
            if (_db.GetSpecsByProduct(product.Id).Any(x => string.Equals(x.DisplayText?.Trim(), specText, StringComparison.OrdinalIgnoreCase) && x.Quantity == qty))
            {
                MessageBox.Show(L.GetString("Msg_SpecExists"), L.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Dimensions come from the text; text that does not match stores zeros.
            var (dn, od, wall, length) = ParseSpecDimensions(specText);
            _db.InsertSpec(new ProductSpec
            {
                ProductId = product.Id,
                Dn = dn,
                Od = od,
                WallThickness = wall,
                Length = length,
                DisplayText = specText,
                Quantity = qty >= 1 ? qty : 0
            });

            _allSpecs = _db.GetSpecsByProduct(product.Id);
            // DedupSpecs still shows one entry per text, so a new row with existing text appears
            // under the first entry that has that text.
            var specs = DedupSpecs(_allSpecs);
            CmbSpec.ItemsSource = specs;
            // Selects the first entry whose text matches, which may be an older row rather than
            // the one just inserted.
            var added = specs.FirstOrDefault(x => string.Equals(x.DisplayText?.Trim(), specText, StringComparison.OrdinalIgnoreCase));
            CmbSpec.SelectedItem = added;
            if (added != null)
            {
                _settings.LastSpecText = added.DisplayText;
                _settingsMgr.Save(_settings);
            }
            RefreshSpecQuantities();
            RefreshPreview();
            MessageBox.Show(L.GetString("Msg_SpecAdded"), L.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>从规格文本中解析 DN 与「外径 x 壁厚 x 长度」。</summary>
        private static (string Dn, double Od, double Wall, double Length) ParseSpecDimensions(string text)
        {
            // Example: "dn 50 60.3x3.5x6000" gives ("DN50", 60.3, 3.5, 6000); text with only two
            // dimensions keeps the DN and returns zeros for all three numbers.
            string dn = "";
            var dnMatch = Regex.Match(text, @"DN\s*([0-9]+(?:\.[0-9]+)?)", RegexOptions.IgnoreCase);
            if (dnMatch.Success)
                dn = "DN" + dnMatch.Groups[1].Value;
            // Accepts x, X or × as the separator, with optional spaces; only the first three-part
            // match is used.
            var dims = Regex.Match(text, @"([0-9]+(?:\.[0-9]+)?)\s*[xX×]\s*([0-9]+(?:\.[0-9]+)?)\s*[xX×]\s*([0-9]+(?:\.[0-9]+)?)");
            if (!dims.Success)
                return (dn, 0d, 0d, 0d);
            double.TryParse(dims.Groups[1].Value, out double od);
            double.TryParse(dims.Groups[2].Value, out double wall);
            double.TryParse(dims.Groups[3].Value, out double length);
            return (dn, od, wall, length);
        }

        private void OnTeamChanged(object s, SelectionChangedEventArgs e)
        {
            RefreshPreview();
        }

        private void OnInspectorChanged(object s, SelectionChangedEventArgs e)
        {
            // Persistence is skipped while ApplyBootstrapState is setting defaults; the preview is
            // refreshed in either case.
            if (!_isLoadingEditFields)
            {
                // Text is not yet updated during SelectionChanged, so the picked item comes first.
                string name = (CmbInspector.SelectedItem as InspectorInfo)?.Name ?? GetText(CmbInspector);
                if (!string.IsNullOrEmpty(name) && name != _settings.LastInspector)
                {
                    _settings.LastInspector = name;
                    _settingsMgr.Save(_settings);
                }
            }
            RefreshPreview();
        }

        /// <summary>
        /// Shared by several inputs; the quantity is persisted only when the sender is the quantity
        /// combo.
        /// </summary>
        private void OnFieldTextChanged(object s, TextChangedEventArgs e)
        {
            RefreshPreview();
            if (s == CmbQuantity)
            {
                if (int.TryParse(GetText(CmbQuantity), out int qty) && qty >= 1 && qty != _settings.LastQuantity)
                {
                    _settings.LastQuantity = qty;
                    _settingsMgr.Save(_settings);
                }
            }
        }

        private void OnDateChanged(object s, SelectionChangedEventArgs e)
        {
            RefreshPreview();
        }

        private void OnEditFieldKeyUp(object s, KeyEventArgs e)
        {
            RefreshPreview();
        }

        private void OnPrintModeChanged(object s, RoutedEventArgs e)
        {
            // Checked stores 1 (automatic printing), unchecked stores 0 (manual).
            _settings.PrintMode = TglPrintMode.IsChecked.GetValueOrDefault() ? 1 : 0;
            _settingsMgr.Save(_settings);
        }

        private void OnAutoSaveChanged(object s, RoutedEventArgs e)
        {
            // Stored immediately; OnWeightStable reads the checkbox itself, not this setting.
            _settings.AutoSaveRecord = TglAutoSave.IsChecked.GetValueOrDefault();
            _settingsMgr.Save(_settings);
        }

        /// <summary>
        /// Public so that the owner can store the typed inspector name, for example on exit; it
        /// uses the text only, and errors are ignored.
        /// </summary>
        public void RememberCurrentInspector()
        {
            try
            {
                string name = GetText(CmbInspector);
                if (!string.IsNullOrEmpty(name) && name != _settings.LastInspector)
                {
                    _settings.LastInspector = name;
                    _settingsMgr.Save(_settings);
                }
            }
            catch { }
        }

        /// <summary>
        /// Stops the timer first so that no auto-print fires afterwards; nulling the manager makes
        /// a later ConnectScale build a new one.
        /// </summary>
        public void Shutdown()
        {
            _autoPrintTimer?.Stop();
            _scaleMgr?.StopAll();
            _scaleMgr?.Dispose();
            _scaleMgr = null;
        }

        /// <summary>
        /// These matchers use exact, case-sensitive equality, unlike the case-insensitive
        /// comparisons in DedupSpecs and OnAddSpecClick.
        /// </summary>
        private bool IsLastProduct(ProductInfo p) => p.ProductName == _settings.LastProductName;

        private bool IsLastSpec(ProductSpec s) => s.DisplayText == _settings.LastSpecText;

        private bool IsDefaultTeam(TeamInfo t) => t.TeamName == _settings.DefaultTeam;

        private bool IsLastInspector(InspectorInfo i) => i.Name == _settings.LastInspector;

        private bool IsDefaultInspector(InspectorInfo i) => i.Name == _settings.DefaultInspector;

        /// <summary>
        /// A channel counts as current only while it is also enabled.
        /// </summary>
        private bool IsCurrentChannel(ScaleChannel c) => c.Name == _settings.CurrentScaleChannel && c.Enabled;
    }
}
