/*
 * Provides the label template designer: a canvas where label fields are placed, moved, resized,
 * aligned and edited over a rendered preview of the label. The LabelTemplate in _template is the
 * one model. Gestures and property edits change its Fields list in label units, then reposition
 * transparent hit-test borders drawn at Scale pixels per unit and re-render a preview bitmap
 * through PrintService from a sample record. Edits call PushUndo, or push a snapshot taken at
 * mouse down, so undo and redo swap whole deep-copied field lists. The _loading flag brackets
 * programmatic writes to the property controls so their change events do not loop back into
 * ApplyProperties, and saved templates go to the database and are mirrored as JSON files in a
 * Templates folder beside the executable.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;
using SteelPipeWeighingSystemWpf.Converters;

namespace SteelPipeWeighingSystemWpf.Pages
{
    /// <summary>
    /// 标签模板设计页。
    /// </summary>
    public partial class TemplatePage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Template store: MirrorTemplatesToDisk reads every stored template from it and
        /// SaveTemplate writes to it. _settingsManager and _settings record which template is
        /// current after a save.
        /// </summary>
        private readonly SteelPipeWeighingSystem.Data.DatabaseHelper _db;
        private readonly SteelPipeWeighingSystem.Data.SettingsManager _settingsManager;
        private readonly SteelPipeWeighingSystem.Models.SystemSettings _settings;
        /// <summary>
        /// Replaced outright by OpenTemplate_Click and NewTemplate_Click, and its Fields list is
        /// replaced by ApplySnapshot. Code therefore must not keep references to an old list or to
        /// old field objects across those calls.
        /// </summary>
        private SteelPipeWeighingSystem.Models.LabelTemplate _template;

        /// <summary>
        /// Starts true so change events raised while InitializeComponent builds the controls are
        /// ignored. Afterwards it is set around each programmatic control update and checked by
        /// ApplyProperties, PushUndo, LabelSize_TextChanged, OverlayMode_Changed and
        /// AutoSize_Changed.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Shift-click selection. _selectedField is the field whose properties are shown; after a
        /// Shift-click it is the most recently added member, and AlignSelection uses it as the
        /// anchor.
        /// </summary>
        private readonly List<SteelPipeWeighingSystem.Models.LabelField> _multiSelection = new List<SteelPipeWeighingSystem.Models.LabelField>();
        private SteelPipeWeighingSystem.Models.LabelField _selectedField;
        /// <summary>
        /// Parallel to _template.Fields: border i belongs to Fields[i] and also holds it in Tag.
        /// Any insert, removal or reorder of Fields needs RebuildFieldBorders, because
        /// UpdateFieldBorders pairs the two lists by index.
        /// </summary>
        private readonly List<System.Windows.Controls.Border> _fieldBorders = new List<System.Windows.Controls.Border>();
        /// <summary>
        /// Holds clones taken at copy time, so edits made to the originals after copying do not
        /// change what is pasted.
        /// </summary>
        private readonly List<SteelPipeWeighingSystem.Models.LabelField> _clipboard = new List<SteelPipeWeighingSystem.Models.LabelField>();
        /// <summary>
        /// Start position of each multi-selected field, keyed by the field object and captured at
        /// mouse down; null means the drag moves only _dragField.
        /// </summary>
        private System.Collections.Generic.Dictionary<SteelPipeWeighingSystem.Models.LabelField, (float X, float Y)> _multiDragStart;
        /// <summary>
        /// Four handles per field, added in TL, TR, BL, BR order, so the handles of Fields[i] sit
        /// at indices 4*i to 4*i+3.
        /// </summary>
        private readonly List<System.Windows.Controls.Border> _resizeHandles = new List<System.Windows.Controls.Border>();
        /// <summary>
        /// Canvas pixels per label unit. A field at X = 12.5 is drawn at 50 px, and mouse deltas in
        /// pixels are divided by it before they are applied to fields.
        /// </summary>
        private const double Scale = 4.0;

        /// <summary>
        /// Relative path, the same form BrowseImage_Click stores for images picked from under the
        /// application base directory.
        /// </summary>
        private const string DefaultLogoPath = "Images\\default_logo.png";
        /// <summary>
        /// Corner code of the handle being dragged, taken from the handle's Uid;
        /// ResizeHandle_MouseMove treats any value other than TL, TR or BL as BR.
        /// </summary>
        private string _resizeCorner = "BR";

        /// <summary>
        /// Move state, set by FieldBorder_MouseLeftButtonDown and cleared on mouse up. _dragStartX
        /// and _dragStartY are the field's position in label units, used both to compute the new
        /// position and to decide whether the drag changed anything.
        /// </summary>
        private SteelPipeWeighingSystem.Models.LabelField _dragField;
        private System.Windows.Point _dragStartPoint;
        private double _dragStartX;
        private double _dragStartY;

        /// <summary>
        /// Resize state, set when a handle is pressed and cleared on release. The start geometry is
        /// in label units, and the start point is in canvas pixels.
        /// </summary>
        private SteelPipeWeighingSystem.Models.LabelField _resizeField;
        private System.Windows.Point _resizeStartPoint;
        private double _resizeStartWidth;
        private double _resizeStartHeight;
        private double _resizeStartX;
        private double _resizeStartY;

        // ---- 组件工具箱（拖到画布创建组件）----
        private System.Windows.Point _toolboxMouseDown;
        /// <summary>
        /// Set on a press inside the toolbox and cleared once a drag starts or the button is
        /// released, so a release that ends a drag does not also arm a tool.
        /// </summary>
        private bool _toolboxPressed;
        /// <summary>
        /// Non-null while a drawing tool is armed. _activeToolTag keeps the toolbox tag because
        /// every Data: tag shares the DataField type and the binding name is read from the tag.
        /// </summary>
        private LabelFieldType? _activeToolType;
        private string _activeToolTag;

        // ---- 模板形状绘制（中间空白拖矩形创建）----
        private System.Windows.Point? _drawStart;
        /// <summary>
        /// _drawStart is set by the first press in drawing mode. _drawMoved becomes true once the
        /// pointer has moved more than 3 px from it on either axis.
        /// </summary>
        private bool _drawMoved;
        private System.Windows.Controls.Border _drawPreview;
        /// <summary>
        /// Toolbox item currently shown as the armed tool; the hover handlers compare against it to
        /// keep its highlight.
        /// </summary>
        private System.Windows.Controls.TreeViewItem _activeToolItem;

        /// <summary>
        /// Freezing makes the brush immutable, which lets these static instances be shared by all
        /// field borders and toolbox items.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush CreateSelectionBrush()
        {
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2F, 0xA8, 0xFF));
            brush.Freeze();
            return brush;
        }

        private static System.Windows.Media.SolidColorBrush CreateBrush(byte r, byte g, byte b)
        {
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static readonly System.Windows.Media.SolidColorBrush SelectionBrush = CreateSelectionBrush();
        private static readonly System.Windows.Media.SolidColorBrush ActiveToolBrush = CreateBrush(0xC8, 0xE6, 0xC9);
        private static readonly System.Windows.Media.SolidColorBrush HoverToolBrush = CreateBrush(0xE8, 0xF0, 0xFE);
        /// <summary>
        /// Index 0 is the newest entry in both stacks. Each entry is a full deep copy of the field
        /// list, and TrimUndoStack keeps at most 30 undo entries.
        /// </summary>
        private readonly List<List<SteelPipeWeighingSystem.Models.LabelField>> _undoStack = new List<List<SteelPipeWeighingSystem.Models.LabelField>>();
        private readonly List<List<SteelPipeWeighingSystem.Models.LabelField>> _redoStack = new List<List<SteelPipeWeighingSystem.Models.LabelField>>();
        /// <summary>
        /// _moveSnapshot and _resizeSnapshot hold the field list as it was at mouse down. They go
        /// onto the undo stack at mouse up only if the field actually moved or changed size.
        /// </summary>
        private List<SteelPipeWeighingSystem.Models.LabelField> _moveSnapshot;
        /// <summary>
        /// _lastUndoTime and _lastUndoField let PushUndo merge rapid edits to the same field into
        /// one undo step.
        /// </summary>
        private System.DateTime _lastUndoTime = System.DateTime.MinValue;
        private List<SteelPipeWeighingSystem.Models.LabelField> _resizeSnapshot;
        private SteelPipeWeighingSystem.Models.LabelField _lastUndoField;
        /// <summary>
        /// Binding names offered in the content combo box. The combo text is written back as free
        /// text, so a data field's DataBinding is not limited to these names.
        /// </summary>
        private static readonly string[] DataBindings = new[] { "ProductName", "Specification", "SteelGrade", "BatchNo", "SerialNo", "Quantity", "Weight", "Unit", "ProductionDate", "Team", "Inspector", "ExecStandard", "Remark", "QrCode", "Barcode", "ScaleNo" };

        /// <summary>创建模板设计页。</summary>
        public TemplatePage(DatabaseHelper db, SettingsManager settingsMgr, SystemSettings settings, LabelTemplate template)
        {
            _db = db;
            _settingsManager = settingsMgr;
            _settings = settings;
            _template = template;
            // InitializeComponent runs while _loading still has its initial value of true, so
            // control events raised while the page is built do not write into the template.
            InitializeComponent();
            _loading = false;
            foreach (var binding in DataBindings)
            {
                CmbContent.Items.Add(binding);
            }
            // Reload fills the size controls, mirrors stored templates to disk and builds the
            // canvas and preview for the given template.
            Reload();
        }

        /// <summary>模板保存后外层（设置页）重建实物打印 canvas 的通知。</summary>
        public event Action<SteelPipeWeighingSystem.Models.LabelTemplate> TemplateSaved;

        /// <summary>判断工具箱节点标签是否对应可创建的组件。</summary>
        private static bool IsToolTag(string tag)
        {
            // Accepts any tag with the Data: prefix, whatever follows it, plus seven fixed names.
            // The same names are matched again in ActivateTool, Canvas_Drop,
            // CreateFieldFromRectangle and Toolbox_MouseDoubleClick, so a new tool name has to be
            // handled in all of them.
            return tag.StartsWith("Data:") || tag is "StaticText" or "Line" or "Image" or "QrCode" or "Barcode" or "Ellipse" or "Rectangle";
        }

        private void ToolboxItem_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is not TreeViewItem item) return;
            if (item.Tag is not string tag || !IsToolTag(tag)) return;
            // The armed tool's item keeps the active colour both while hovered and after the
            // pointer leaves. Other tool items get the hover colour only while the pointer is over
            // them.
            var isActive = _activeToolType.HasValue && item == _activeToolItem;
            item.Background = isActive ? ActiveToolBrush : HoverToolBrush;
        }

        private void ToolboxItem_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is not TreeViewItem item) return;
            if (item.Tag is not string tag || !IsToolTag(tag)) return;
            var isActive = _activeToolType.HasValue && item == _activeToolItem;
            item.Background = isActive ? ActiveToolBrush : null;
        }

        /// <summary>外部刷新页面（如语言切换后重建本页）。</summary>
        public void Reload()
        {
            // _loading guards the three control writes so their change handlers do not treat them
            // as user edits. The later calls depend on this order: canvas size, then borders
            // placed on it, then auto-sized fields measured, then the preview rendered.
            _loading = true;
            TxtLabelWidth.Text = _template.LabelWidth.ToString("0.#");
            TxtLabelHeight.Text = _template.LabelHeight.ToString("0.#");
            ChkOverlayMode.IsChecked = _template.OverlayMode;
            _loading = false;
            // Runs on every reload, so each reload rewrites the files of all stored templates.
            MirrorTemplatesToDisk();
            UpdateCanvasSize();
            RebuildFieldBorders();
            MeasureAutoFields();
            RefreshPreview();
            UpdatePanelVisibility();
        }

        // ==================== 模板文件（磁盘 Templates 目录）====================

        /// <summary>模板 JSON 文件所在目录（Templates）。</summary>
        private string TemplatesDir => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");

        /// <summary>把数据库中的模板落地到磁盘 Templates 目录（可交付、可备份；启动时补齐全部）。</summary>
        private void MirrorTemplatesToDisk()
        {
            try
            {
                // Each stored template is written to its safe name plus .json, overwriting any
                // file of that name. Templates whose stored JSON is null or empty are skipped, and
                // any I/O or database error silently abandons the rest of the loop.
                System.IO.Directory.CreateDirectory(TemplatesDir);
                foreach (var name in _db.GetTemplateNames())
                {
                    var json = _db.GetTemplate(name);
                    if (!string.IsNullOrEmpty(json))
                    {
                        System.IO.File.WriteAllText(System.IO.Path.Combine(TemplatesDir, SafeFileName(name) + ".json"), json);
                    }
                }
            }
            catch
            {
                // best-effort 交付镜像；不应影响模板使用
            }
        }

        /// <summary>把模板名清理为安全的文件名。</summary>
        private static string SafeFileName(string name)
        {
            // Each character the platform forbids in file names becomes an underscore, so "A/B"
            // and "A:B" both map to "A_B" and share one file. A null or empty name becomes
            // "Untitled", and trimming happens after that check.
            if (string.IsNullOrEmpty(name)) name = "Untitled";
            foreach (var ch in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
            return name.Trim();
        }

        /// <summary>打开外部模板 JSON 文件并载入编辑。</summary>
        private void OpenTemplate_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created first so the dialog can open in it even before any template
            // has been mirrored there.
            System.IO.Directory.CreateDirectory(TemplatesDir);
            var dlg = new Microsoft.Win32.OpenFileDialog
                      {
                          Title = LanguageManager.Instance.GetString("Template_Open"),
                          InitialDirectory = TemplatesDir,
                          Filter = LanguageManager.Instance.GetString("Template_FileFilter") + " (*.json)|*.json|" + LanguageManager.Instance.GetString("Common_AllFiles") + " (*.*)|*.*",
                          CheckFileExists = true
                      };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // A null result from TemplateSerializer.Deserialize is reported as unparseable
                // content. Exceptions from reading or parsing fall through to the catch below.
                var loaded = TemplateSerializer.Deserialize(System.IO.File.ReadAllText(dlg.FileName));
                if (loaded == null)
                {
                    System.Windows.MessageBox.Show(LanguageManager.Instance.GetString("Msg_TplParseFail"), LanguageManager.Instance.GetString("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The loaded template replaces the current one outright. The selection and the
                // undo history are cleared before Reload rebuilds the canvas.
                _template = loaded;
                _selectedField = null;
                _multiSelection.Clear();
                _undoStack.Clear();
                _redoStack.Clear();
                Reload();
                // The status line shows the Name stored inside the loaded JSON, not the file name.
                StatusText.Text = LanguageManager.Instance.F("Fmt_TplLoaded", _template.Name);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(LanguageManager.Instance.GetString("Msg_TplLoadFail") + "\n" + ex.Message, LanguageManager.Instance.GetString("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void NewTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Starts a blank 100 by 60 template that is not stored until saved. The selection and
            // undo history are discarded because their snapshots belong to the previous template's
            // field list.
            _template = new LabelTemplate
                  {
                      Name = LanguageManager.Instance.GetString("Tpl_NewDefault"),
                      LabelWidth = 100,
                      LabelHeight = 60,
                      OverlayMode = false
                  };
            _selectedField = null;
            _multiSelection.Clear();
            _undoStack.Clear();
            _redoStack.Clear();
            Reload();
        }

        private void UpdateCanvasSize()
        {
            // Canvas and preview image share one size so the transparent borders line up over the
            // rendered bitmap. Example: 100 × 60 units gives 400 × 240 px, and the 20 px floor
            // keeps a very small label visible.
            var width = System.Math.Max(20, _template.LabelWidth * Scale);
            var height = System.Math.Max(20, _template.LabelHeight * Scale);
            DesignCanvas.Width = width;
            DesignCanvas.Height = height;
            PreviewImage.Width = width;
            PreviewImage.Height = height;
        }

        private void RebuildFieldBorders()
        {
            // Only the field borders are removed and recreated; other canvas children, such as a
            // drawing preview, stay in place.
            foreach (var border in _fieldBorders) DesignCanvas.Children.Remove(border);
            _fieldBorders.Clear();
            _resizeHandles.Clear();

            foreach (var field in _template.Fields)
            {
                // A transparent background makes the whole rectangle hit-testable while the
                // preview image shows through. The field object kept in Tag is what the mouse
                // handlers act on.
                var border = new Border
                          {
                              Tag = field,
                              Background = System.Windows.Media.Brushes.Transparent, /* 透明但可点击 */
                              BorderBrush = System.Windows.Media.Brushes.Transparent,
                              BorderThickness = new Thickness(0),
                              Cursor = System.Windows.Input.Cursors.SizeAll,
                              ToolTip = field.Name + "（" + GetFieldTypeName(field.FieldType) + "）"
                          };
                border.MouseLeftButtonDown += FieldBorder_MouseLeftButtonDown;
                border.MouseRightButtonDown += FieldBorder_MouseRightButtonDown;

                var grid = new Grid();
                border.Child = grid;

                // 4 角拉伸控点：仅选中时可见
                foreach (var corner in new[] { "TL", "TR", "BL", "BR" })
                {
                    // Each handle is Scale pixels square and aligned into its corner of the
                    // border's grid. Uid carries the corner code that
                    // ResizeHandle_MouseLeftButtonDown copies into _resizeCorner.
                    var handle = new Border
                              {
                                  Tag = field,
                                  Uid = corner,
                                  Width = Scale,
                                  Height = Scale,
                                  Background = System.Windows.Media.Brushes.Black,
                                  BorderBrush = System.Windows.Media.Brushes.Transparent,
                                  BorderThickness = new Thickness(0),
                                  Cursor = (corner == "TL" || corner == "BR") ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeNESW,
                                  Visibility = Visibility.Collapsed,
                                  HorizontalAlignment = corner.Contains("L") ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right,
                                  VerticalAlignment = corner.Contains("T") ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Bottom,
                              };
                    handle.MouseLeftButtonDown += ResizeHandle_MouseLeftButtonDown;
                    handle.MouseMove += ResizeHandle_MouseMove;
                    handle.MouseLeftButtonUp += ResizeHandle_MouseLeftButtonUp;
                    grid.Children.Add(handle);
                    _resizeHandles.Add(handle);
                }

                // Borders are added in Fields order, so later fields lie above earlier ones on the
                // canvas and receive clicks first where they overlap.
                DesignCanvas.Children.Add(border);
                _fieldBorders.Add(border);
            }

            UpdateFieldBorders();
        }

        private void UpdateFieldBorders()
        {
            // Repositions and restyles existing borders without recreating them. The bound on both
            // counts keeps it from indexing past a list that is out of step with Fields.
            for (var i = 0; i < _template.Fields.Count && i < _fieldBorders.Count; i++)
            {
                var field = _template.Fields[i];
                var border = _fieldBorders[i];
                Canvas.SetLeft(border, field.X * Scale);
                Canvas.SetTop(border, field.Y * Scale);
                // A field of zero or tiny size still gets a border at least Scale (4) px wide and
                // high, so it can be clicked.
                border.Width = System.Math.Max(Scale, field.Width * Scale);
                border.Height = System.Math.Max(Scale, field.Height * Scale);
                if (field.FieldType == LabelFieldType.Line)
                {
                    /* 线段：最小可见边框，留出 4 角拉伸区方便选中/拖拽 */
                    border.Width = System.Math.Max(14, border.Width);
                    border.Height = System.Math.Max(14, border.Height);
                }

                // Every multi-selected field gets the selection outline, but resize handles appear
                // only on _selectedField.
                var highlighted = field == _selectedField || _multiSelection.Contains(field);
                border.BorderBrush = highlighted ? SelectionBrush : System.Windows.Media.Brushes.Transparent;
                border.BorderThickness = highlighted ? new Thickness(1.5) : new Thickness(0);

                var isSelected = field == _selectedField;
                // Relies on the four-handles-per-field layout built by RebuildFieldBorders.
                var handleStart = i * 4;
                if (handleStart + 3 < _resizeHandles.Count)
                {
                    for (var h = 0; h < 4; h++)
                        _resizeHandles[handleStart + h].Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Makes the field the shown field, then records its geometry, the press point, the corner
        /// and a snapshot of the whole field list. The handle captures the mouse so moves outside
        /// it still arrive.
        /// </summary>
        private void ResizeHandle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not Border handle) return;
            if (handle.Tag is not LabelField field) return;

            ReleaseFieldCaptures();
            System.Windows.Input.Keyboard.Focus(DesignCanvas);
            _selectedField = field;
            ShowFieldProperties(field);
            UpdateFieldBorders();
            UpdatePanelVisibility();

            _resizeField = field;
            _resizeStartPoint = e.GetPosition(DesignCanvas);
            _resizeStartWidth = field.Width;
            _resizeStartHeight = field.Height;
            _resizeStartX = field.X;
            _resizeStartY = field.Y;
            _resizeCorner = handle.Uid ?? "BR"; /* TL/TR/BL/BR */
            _resizeSnapshot = SnapshotFields(_template.Fields);
            handle.CaptureMouse();
            // Marking the press handled keeps the enclosing field border from also starting a
            // move.
            e.Handled = true;
        }

        private void ResizeHandle_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_resizeField == null) return;
            var pos = e.GetPosition(DesignCanvas);
            // Travel is converted to label units and always measured from the press point rather
            // than from the previous move, so rounding errors do not build up.
            var dx = (pos.X - _resizeStartPoint.X) / Scale;
            var dy = (pos.Y - _resizeStartPoint.Y) / Scale;
            var startX = _resizeStartX;
            var startY = _resizeStartY;
            var startWidth = _resizeStartWidth;
            var startHeight = _resizeStartHeight;
            double newX;
            double newY;
            double newWidth;
            double newHeight;
            newX = startX;
            newY = startY;
            newWidth = startWidth;
            newHeight = startHeight;
            // Each corner moves only its own two edges and keeps the opposite corner fixed.
            // Example: BR with width 40 and a 20 px drag to the right gives dx = 5 and width 45;
            // TL with the same drag moves X by +5 and shrinks width to 35.
            switch (_resizeCorner)
            {
                case "TL":
                    newX = startX + dx;
                    newY = startY + dy;
                    newWidth = startWidth - dx;
                    newHeight = startHeight - dy;
                    break;

                case "TR":
                    newY = startY + dy;
                    newWidth = startWidth + dx;
                    newHeight = startHeight - dy;
                    break;

                case "BL":
                    newX = startX + dx;
                    newWidth = startWidth - dx;
                    newHeight = startHeight + dy;
                    break;

                default:
                    newWidth = startWidth + dx;
                    newHeight = startHeight + dy;
                    break;
            }

            /* 线段 吸附：接近 0 则归零，自动形成严格水平/垂直 */
            var isLine = _resizeField.FieldType == LabelFieldType.Line;
            // Lines may collapse to zero on an axis; other field types keep at least 2 units.
            var minWidth = isLine ? 0d : 2d;
            var minHeight = isLine ? 0d : 2d;
            // When a left-edge drag would pass the right edge, width is clamped and X is pinned so
            // the right edge stays at startX + startWidth. Example: startX 10, width 40 and a TL
            // drag that would give width -3 yield width 2 and X 48.
            if (newWidth < minWidth)
            {
                newWidth = minWidth;
                if (_resizeCorner == "TL" || _resizeCorner == "BL") newX = startX + startWidth - minWidth;
            }

            // Same pinning for the top edge, keeping the bottom edge at startY + startHeight.
            if (newHeight < minHeight)
            {
                newHeight = minHeight;
                if (_resizeCorner == "TL" || _resizeCorner == "TR") newY = startY + startHeight - minHeight;
            }

            if (isLine)
            {
                // Height is tested first, so when both are under half a unit only the height is
                // zeroed.
                if (System.Math.Abs(newHeight) < 0.5) newHeight = 0;
                else if (System.Math.Abs(newWidth) < 0.5) newWidth = 0;
            }

            // Values are snapped to half units using Math.Round's default round-half-to-even: 12.3
            // becomes 12.5, while 12.25 (24.5 when doubled) becomes 12.
            _resizeField.X = (float)System.Math.Round(newX * 2) / 2f;
            _resizeField.Y = (float)System.Math.Round(newY * 2) / 2f;
            _resizeField.Width = (float)System.Math.Max(minWidth, System.Math.Round(newWidth * 2) / 2d);
            _resizeField.Height = (float)System.Math.Max(minHeight, System.Math.Round(newHeight * 2) / 2d);

            // Only this field's border is moved during the drag; the size floors and line padding
            // of UpdateFieldBorders are applied again on mouse up.
            var index = _template.Fields.IndexOf(_resizeField);
            if (index >= 0 && index < _fieldBorders.Count)
            {
                var border = _fieldBorders[index];
                Canvas.SetLeft(border, _resizeField.X * Scale);
                Canvas.SetTop(border, _resizeField.Y * Scale);
                border.Width = _resizeField.Width * Scale;
                border.Height = _resizeField.Height * Scale;
            }

            e.Handled = true;
        }

        private void ResizeHandle_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // ReleaseFieldCaptures only covers field borders, so the handle's own capture is
            // released separately.
            if (_resizeField != null)
            {
                var field = _resizeField;
                ReleaseFieldCaptures();
                if (sender is Border handle && handle.IsMouseCaptured) handle.ReleaseMouseCapture();
                _resizeField = null;

                // The 0.05 tolerance separates a click on a handle from a real resize, since every
                // real change is at least half a unit after snapping. Only a resize that changed
                // something goes on the undo stack and empties the redo stack.
                bool changed = false;
                if (_resizeSnapshot != null && _resizeSnapshot.Count > 0)
                {
                    changed = System.Math.Abs(field.X - _resizeStartX) > 0.05 || System.Math.Abs(field.Y - _resizeStartY) > 0.05
                                                               || System.Math.Abs(field.Width - _resizeStartWidth) > 0.05 || System.Math.Abs(field.Height - _resizeStartHeight) > 0.05;
                }

                if (_resizeSnapshot != null && changed)
                {
                    _undoStack.Insert(0, _resizeSnapshot);
                    TrimUndoStack();
                    _redoStack.Clear();
                }

                _resizeSnapshot = null;

                if (_selectedField == field)
                {
                    // _loading wraps these writes so the text boxes' change events do not run
                    // ApplyProperties, which would push a second undo entry.
                    _loading = true;
                    TxtX.Text = field.X.ToString("0.#");
                    TxtY.Text = field.Y.ToString("0.#");
                    TxtWidth.Text = field.Width.ToString("0.#");
                    TxtHeight.Text = field.Height.ToString("0.#");
                    _loading = false;
                }

                UpdateFieldBorders();
                // The preview is rendered only here, not on each move, to keep dragging
                // responsive.
                RefreshPreview();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Right-click narrows the selection to this field alone so the context menu acts on it.
        /// </summary>
        private void FieldBorder_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is Border border)
            {
                if (border.Tag is LabelField field)
                {
                    ReleaseFieldCaptures();
                    _selectedField = field;
                    _multiSelection.Clear();
                    ShowFieldProperties(field);
                    UpdateFieldBorders();
                    UpdatePanelVisibility();
                }
            }
        }

        private void FieldBorder_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not Border border || border.Tag is not LabelField field) return;
            ReleaseFieldCaptures();
            System.Windows.Input.Keyboard.Focus(DesignCanvas); /* 点击后把焦点交给画布，以便 Delete 生效 */

            /* Shift：切换多选组件 */
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0)
            {
                if (_multiSelection.Contains(field))
                {
                    _multiSelection.Remove(field);
                    // Removing a field makes the last remaining member the shown field, or clears
                    // the selection when none are left.
                    _selectedField = _multiSelection.Count > 0 ? _multiSelection[^1] : null;
                }
                else
                {
                    _multiSelection.Add(field);
                    _selectedField = field;
                }

                UpdateFieldBorders();
                if (_selectedField != null) ShowFieldProperties(_selectedField);
                UpdatePanelVisibility();
                // This branch returns before any drag state is recorded, so a Shift-click never
                // starts a move.
                e.Handled = true;
                return;
            }

            /* 普通点击清除多选；若选中的是已多选组件则保留以便整体拖动 */
            if (!_multiSelection.Contains(field))
            {
                _multiSelection.Clear();
                _selectedField = field;
                ShowFieldProperties(field);
            }
            else
            {
                _selectedField = field;
                ShowFieldProperties(field);
            }

            UpdateFieldBorders();
            UpdatePanelVisibility();

            // The whole field list is snapshotted at every press, before it is known whether the
            // press becomes a drag; Canvas_MouseLeftButtonUp decides whether to keep it.
            _dragField = field;
            _dragStartPoint = e.GetPosition(DesignCanvas);
            _dragStartX = field.X;
            _dragStartY = field.Y;
            _moveSnapshot = SnapshotFields(_template.Fields);
            /* 多选拖动需缓存每个字段的起始坐标 */
            if (_multiSelection.Count > 0)
            {
                _multiDragStart = new System.Collections.Generic.Dictionary<SteelPipeWeighingSystem.Models.LabelField, (float X, float Y)>();
                foreach (var selected in _multiSelection) _multiDragStart[selected] = (selected.X, selected.Y);
            }
            else
            {
                _multiDragStart = null;
            }
            // With capture, mouse events go to this border and bubble up to the canvas handlers
            // even while the pointer is outside it.
            border.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Called before each new gesture so a border still holding capture from an earlier drag
        /// does not take the next mouse events.
        /// </summary>
        private void ReleaseFieldCaptures()
        {
            foreach (var border in _fieldBorders) border.ReleaseMouseCapture();
        }

        // ==================== 空白拖矩形创建组件 ====================

        private void Canvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 组件工具箱激活形状 → 开始绘制
            if (_activeToolType.HasValue)
            {
                System.Windows.Input.Keyboard.Focus(DesignCanvas);
                var pos = e.GetPosition(DesignCanvas);
                // There are two ways to draw. Press, drag and release finishes in
                // Canvas_MouseLeftButtonUp. A press and release that moves no more than 3 px
                // leaves _drawStart set, and the next press here finishes the rectangle at that
                // point.
                if (!_drawStart.HasValue)
                {
                    _drawStart = pos;
                    _drawMoved = false;
                    // The preview starts hidden and ignores hit testing, so it never blocks the
                    // canvas's own mouse events; it becomes visible on the first move.
                    _drawPreview = new Border
                    {
                        BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x2F, 0x80, 0xF0)),
                        BorderThickness = new Thickness(1),
                        Background = new SolidColorBrush(Color.FromArgb(0x22, 0x2F, 0x80, 0xF0)),
                        IsHitTestVisible = false,
                        Visibility = Visibility.Collapsed,
                    };
                    // Z index 9000 keeps the preview above every field border.
                    Panel.SetZIndex(_drawPreview, 9000);
                    DesignCanvas.Children.Add(_drawPreview);
                    // Capturing on the canvas keeps move and release events coming even if the
                    // pointer leaves it mid-draw.
                    DesignCanvas.CaptureMouse();
                }
                else
                {
                    CreateFieldFromRectangle(pos);
                }
                e.Handled = true;
                return;
            }

            // Reached only for presses on empty canvas area, because field borders and handles
            // mark their presses handled; it clears all selection.
            System.Windows.Input.Keyboard.Focus(DesignCanvas);
            ReleaseFieldCaptures();
            _selectedField = null;
            _multiSelection.Clear();
            UpdateFieldBorders();
            UpdatePanelVisibility();
            e.Handled = true;
        }

        private void Canvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // 工具箱绘制中：更新预览矩形
            if (_activeToolType.HasValue && _drawStart.HasValue && _drawPreview != null)
            {
                var pt = e.GetPosition(DesignCanvas);
                var dx = pt.X - _drawStart.Value.X;
                var dy = pt.Y - _drawStart.Value.Y;
                // Small jitter of 3 px or less does not count as a drag, which keeps the
                // click-click drawing mode available.
                if (System.Math.Abs(dx) > 3 || System.Math.Abs(dy) > 3) _drawMoved = true;

                // Min and Abs let the rectangle be drawn in any direction. Example: from (80,80)
                // to (40,100) gives left 40, top 80 and a 40 × 20 px preview.
                Canvas.SetLeft(_drawPreview, System.Math.Min(_drawStart.Value.X, pt.X));
                Canvas.SetTop(_drawPreview, System.Math.Min(_drawStart.Value.Y, pt.Y));
                _drawPreview.Width = System.Math.Abs(dx);
                _drawPreview.Height = System.Math.Abs(dy);
                _drawPreview.Visibility = Visibility.Visible;
                e.Handled = true;
                return;
            }

            // Without an active field drag, plain mouse moves over the canvas are ignored.
            if (_dragField == null) return;
            var pos = e.GetPosition(DesignCanvas);
            var offsetX = (pos.X - _dragStartPoint.X) / Scale;
            var offsetY = (pos.Y - _dragStartPoint.Y) / Scale;

            // 多选移动：同步移动整个选区
            if (_multiDragStart != null)
            {
                foreach (var kv in _multiDragStart)
                {
                    var field = kv.Key;
                    // Each field moves from its own cached start by the same offset and is clamped
                    // at 0. A field already at the left edge therefore stays there while the
                    // others keep moving, and the group's spacing changes.
                    field.X = (float)System.Math.Max(0, System.Math.Round((kv.Value.X + offsetX) * 2) / 2d);
                    field.Y = (float)System.Math.Max(0, System.Math.Round((kv.Value.Y + offsetY) * 2) / 2d);
                    var idx = _template.Fields.IndexOf(field);
                    if (idx >= 0 && idx < _fieldBorders.Count)
                    {
                        var bd = _fieldBorders[idx];
                        Canvas.SetLeft(bd, field.X * Scale);
                        Canvas.SetTop(bd, field.Y * Scale);
                    }
                }
            }
            else
            {
                // Single-field drag: the same half-unit snapping and zero floor, applied from the
                // field's own start.
                _dragField.X = (float)System.Math.Max(0, System.Math.Round((_dragStartX + offsetX) * 2) / 2d);
                _dragField.Y = (float)System.Math.Max(0, System.Math.Round((_dragStartY + offsetY) * 2) / 2d);
                var idx = _template.Fields.IndexOf(_dragField);
                if (idx >= 0 && idx < _fieldBorders.Count)
                {
                    var bd = _fieldBorders[idx];
                    Canvas.SetLeft(bd, _dragField.X * Scale);
                    Canvas.SetTop(bd, _dragField.Y * Scale);
                }
            }

            e.Handled = true;
        }

        private void Canvas_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 完成矩形绘制
            if (_activeToolType.HasValue && _drawStart.HasValue)
            {
                // A release without movement keeps drawing mode and _drawStart, so the next press
                // completes the shape.
                if (_drawMoved) CreateFieldFromRectangle(e.GetPosition(DesignCanvas));
                e.Handled = true;
                return;
            }

            if (_dragField != null)
            {
                var field = _dragField;
                ReleaseFieldCaptures();
                _dragField = null;
                if (_moveSnapshot != null)
                {
                    // Undo is recorded only when the clicked field moved more than 0.05 units; a
                    // plain click discards the snapshot. In a group drag only the clicked field is
                    // tested.
                    if (System.Math.Abs(field.X - _dragStartX) > 0.05 || System.Math.Abs(field.Y - _dragStartY) > 0.05)
                    {
                        _undoStack.Insert(0, _moveSnapshot);
                        TrimUndoStack();
                        _redoStack.Clear();
                    }
                }

                _moveSnapshot = null;

                if (_selectedField == field)
                {
                    // Only X and Y can change in a move, so only those boxes are refreshed, under
                    // _loading.
                    _loading = true;
                    TxtX.Text = field.X.ToString("0.#");
                    TxtY.Text = field.Y.ToString("0.#");
                    _loading = false;
                }

                RefreshPreview();
                e.Handled = true;
            }
        }

        private void Canvas_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            // 工具箱待绘制时右键退出绘制模式
            if (_activeToolType.HasValue)
            {
                DeactivateTool();
            }
            // Copy, cut, delete and z-order items need _selectedField; paste needs a non-empty
            // clipboard.
            var hasSelection = _selectedField != null;
            CopyMenuItem.IsEnabled = hasSelection;
            CutMenuItem.IsEnabled = hasSelection;
            PasteMenuItem.IsEnabled = _clipboard.Count > 0;
            DeleteMenuItem.IsEnabled = hasSelection;
            BringToFrontMenuItem.IsEnabled = hasSelection;
            SendToBackMenuItem.IsEnabled = hasSelection;
        }

        /// <summary>
        /// Only the properties listed here are copied, so any other LabelField property keeps its
        /// default in clones and in pasted fields.
        /// </summary>
        private static LabelField CloneField(LabelField source)
        {
            return new LabelField
                   {
                       Name = source.Name,
                       Label = source.Label,
                       FieldType = source.FieldType,
                       DataBinding = source.DataBinding,
                       Text = source.Text,
                       X = source.X,
                       Y = source.Y,
                       Width = source.Width,
                       Height = source.Height,
                       FontName = source.FontName,
                       FontSize = source.FontSize,
                       Bold = source.Bold,
                       Alignment = source.Alignment,
                       TextColor = source.TextColor,
                       ShowLabel = source.ShowLabel,
                       LabelSpacing = source.LabelSpacing,
                       WidthAuto = source.WidthAuto,
                       HeightAuto = source.HeightAuto,
                       ImagePath = source.ImagePath,
                       ImageData = source.ImageData,
                       Visible = source.Visible,
                       Rotation = source.Rotation,
                       IsPreprinted = source.IsPreprinted,
                       StrokeWidth = source.StrokeWidth,
                       StrokeDash = source.StrokeDash,
                       StrokeColor = source.StrokeColor,
                       Filled = source.Filled,
                       FillColor = source.FillColor,
                       BackTransparent = source.BackTransparent,
                       BackColor = source.BackColor
                   };
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the multi-selection when there is one, otherwise the single selected field.
            // The clones are taken now, so later edits to the originals do not change what gets
            // pasted.
            var source = _multiSelection.Count > 0 ? _multiSelection : (_selectedField != null ? new List<LabelField> { _selectedField } : null);
            if (source == null) return;
            _clipboard.Clear();
            foreach (var field in source)
            {
                _clipboard.Add(CloneField(field));
            }
        }

        private void Cut_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedField == null && _multiSelection.Count == 0) return;
            // Copy runs first so the clipboard holds the fields before DeleteSelection removes
            // them; the deletion is one undo step.
            Copy_Click(sender, e);
            DeleteSelection(false);
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            if (_clipboard.Count == 0) return;
            // One undo entry covers the whole paste. Each clipboard item is cloned again, so the
            // same clipboard can be pasted repeatedly.
            PushUndo();
            LabelField last = null;
            var index = 1;
            foreach (var copied in _clipboard)
            {
                var pasted = CloneField(copied);
                // Example: a field named Weight pasted as the first item at 10:05:07 becomes
                // Weight_1005071 and lands 3 units right of and below the copied position. The
                // second item gets suffix 2 and a 6-unit offset.
                pasted.Name = $"{pasted.Name}_{System.DateTime.Now:HHmmss}{index}";
                pasted.X += 3 * index;
                pasted.Y += 3 * index;
                _template.Fields.Add(pasted);
                last = pasted;
                index++;
            }

            _multiSelection.Clear();
            _selectedField = last;
            // Only the last pasted field ends up selected, and the multi-selection is cleared.
            if (last != null) ShowFieldProperties(last);
            RebuildFieldBorders();
            RefreshPreview();
            UpdatePanelVisibility();
        }

        private void BringToFront_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedField == null) return;
            PushUndo();
            // Moving the field to the end of Fields changes both its border's stacking and the
            // order stored in the template. The borders are rebuilt because their index pairing
            // with Fields has changed.
            _template.Fields.Remove(_selectedField);
            _template.Fields.Add(_selectedField);
            RebuildFieldBorders();
            RefreshPreview();
        }

        private void SendToBack_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedField == null) return;
            PushUndo();
            // Inserting at index 0 puts the field beneath all others, with the same rebuild for
            // the same reason.
            _template.Fields.Remove(_selectedField);
            _template.Fields.Insert(0, _selectedField);
            RebuildFieldBorders();
            RefreshPreview();
        }

        /// <summary>返回多选组件列表（不足 2 个时返回 null）。</summary>
        private System.Collections.Generic.List<SteelPipeWeighingSystem.Models.LabelField> GetMultiSelection()
        {
            // Returns a copy so callers iterate a list that selection changes cannot alter.
            return _multiSelection.Count >= 2 ? _multiSelection.ToList() : null;
        }

        /// <summary>按指定对齐方式（left/hcenter/right/top/vcenter/bottom）对齐多选组件。</summary>
        private void AlignSelection(string mode)
        {
            var selection = GetMultiSelection();
            if (selection == null) return;
            var anchor = _selectedField ?? selection[0]; /* 以最后选中者为基准（无则首个） */
            PushUndo();
            foreach (var field in selection)
            {
                switch (mode)
                {
                    case "left":
                        field.X = anchor.X;
                        break;
                    case "hcenter":
                        // Example for hcenter: anchor X 10 and width 40 with a field of width 20
                        // gives X = 10 + (40 − 20)/2 = 20, and right gives 10 + 40 − 20 = 30.
                        // These results are snapped to half units; left and top copy the anchor
                        // value directly.
                        field.X = (float)System.Math.Round((anchor.X + (anchor.Width - field.Width) / 2d) * 2) / 2f;
                        break;
                    case "right":
                        field.X = (float)System.Math.Round((anchor.X + anchor.Width - field.Width) * 2) / 2f;
                        break;
                    case "top":
                        field.Y = anchor.Y;
                        break;
                    case "vcenter":
                        field.Y = (float)System.Math.Round((anchor.Y + (anchor.Height - field.Height) / 2d) * 2) / 2f;
                        break;
                    case "bottom":
                        field.Y = (float)System.Math.Round((anchor.Y + anchor.Height - field.Height) * 2) / 2f;
                        break;
                }
            }

            // Borders are only repositioned, not rebuilt, because alignment does not change the
            // order of Fields.
            UpdateFieldBorders();
            RefreshPreview();
        }

        /// <summary>多选组件等间距（横向/纵向）；不少于 3 个生效。</summary>
        private void DistributeSelection(bool horizontal)
        {
            var selection = GetMultiSelection();
            if (selection == null) return;
            PushUndo();
            // Sorts by the left or top edge and spaces those edges evenly between the first and
            // last, which stay put; widths are not considered. Example: X values 0, 7 and 30 give
            // step 15 and new X values 0, 15 and 30.
            var sorted = horizontal ? selection.OrderBy(a => a.X).ToList() : selection.OrderBy(a => a.Y).ToList();
            var count = sorted.Count;
            // With exactly two selected fields there is nothing between them to move, so only the
            // views are refreshed.
            if (count < 3)
            {
                UpdateFieldBorders();
                RefreshPreview();
                return;
            }

            double start = horizontal ? sorted[0].X : sorted[0].Y;
            var step = ((horizontal ? sorted[^1].X : sorted[^1].Y) - start) / (count - 1);
            for (var i = 0; i < count; i++)
            {
                if (horizontal) sorted[i].X = (float)System.Math.Round((start + i * step) * 2) / 2f;
                else sorted[i].Y = (float)System.Math.Round((start + i * step) * 2) / 2f;
            }

            UpdateFieldBorders();
            RefreshPreview();
        }

        private void AlignLeft_Click(object sender, RoutedEventArgs e)
        {
            AlignSelection("left");
        }

        private void AlignHCenter_Click(object sender, RoutedEventArgs e)
        {
            AlignSelection("hcenter");
        }

        private void AlignRight_Click(object sender, RoutedEventArgs e)
        {
            AlignSelection("right");
        }

        private void AlignTop_Click(object sender, RoutedEventArgs e)
        {
            AlignSelection("top");
        }

        private void AlignVCenter_Click(object sender, RoutedEventArgs e)
        {
            AlignSelection("vcenter");
        }

        private void AlignBottom_Click(object sender, RoutedEventArgs e)
        {
            AlignSelection("bottom");
        }

        private void DistributeHorizontal_Click(object sender, RoutedEventArgs e)
        {
            DistributeSelection(true);
        }

        private void DistributeVertical_Click(object sender, RoutedEventArgs e)
        {
            DistributeSelection(false);
        }

        private void Toolbox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Records the press position in toolbox coordinates; Toolbox_PreviewMouseMove compares
            // against it to tell a click from a drag.
            _toolboxMouseDown = e.GetPosition(ToolboxTree);
            _toolboxPressed = true;
        }

        private void Toolbox_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_toolboxPressed || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;

            var pos = e.GetPosition(ToolboxTree);
            // Movement under 6 px on both axes is still treated as a click, which
            // Toolbox_PreviewMouseLeftButtonUp turns into arming a tool.
            if (System.Math.Abs(pos.X - _toolboxMouseDown.X) < 6 && System.Math.Abs(pos.Y - _toolboxMouseDown.Y) < 6) return;

            // 从按下点所在的 TreeViewItem 开始拖
            var item = FindTreeViewItem(e.OriginalSource as DependencyObject);
            var tag = item?.Tag as string;
            if (tag == null || !IsToolTag(tag)) return;

            _toolboxPressed = false;
            // The tag travels under the custom format name LabelFieldType, which Canvas_DragOver
            // and Canvas_Drop look for.
            var data = new DataObject("LabelFieldType", tag);
            try
            {
                // DoDragDrop does not return until the drop has finished, so Canvas_Drop has
                // already run when this method continues. Failures are appended to
                // dragdrop_error.log.
                System.Windows.DragDrop.DoDragDrop(item, data, System.Windows.DragDropEffects.Copy);
            }
            catch (System.Exception ex)
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "dragdrop_error.log"),
                    $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} 工具箱拖拽异常: {ex}\n\n");
            }
            e.Handled = true;
        }

        private void Toolbox_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A release that did not turn into a drag arms the tool of the selected item.
            // Releasing on an item whose tag is not a tool tag disarms any armed tool.
            if (!_toolboxPressed) return;
            _toolboxPressed = false;

            // 工具箱点击选中组件 → 激活对应绘制工具
            var item = ToolboxTree.SelectedItem as System.Windows.Controls.TreeViewItem;
            if (item != null)
            {
                var tag = item.Tag as string;
                if (tag != null && IsToolTag(tag))
                {
                    ActivateTool(tag);
                    e.Handled = true;
                    return;
                }
            }
            DeactivateTool();
        }

        private static System.Windows.Controls.TreeViewItem FindTreeViewItem(DependencyObject element)
        {
            // Walks up the visual tree from the element under the pointer until it reaches the
            // enclosing tree item, or returns null.
            while (element != null && element is not System.Windows.Controls.TreeViewItem)
                element = System.Windows.Media.VisualTreeHelper.GetParent(element);
            return element as System.Windows.Controls.TreeViewItem;
        }

        private void Canvas_DragOver(object sender, DragEventArgs e)
        {
            // Only drags carrying a toolbox tag are accepted; anything else shows the no-drop
            // effect.
            if (e.Data.GetDataPresent("LabelFieldType"))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void Canvas_Drop(object sender, DragEventArgs e)
        {
            var tag = e.Data.GetData("LabelFieldType") as string;
            if (tag == null) return;
            var pos = e.GetPosition(DesignCanvas);
            // The drop point is converted to label units and snapped to half a unit: a drop at 50
            // px gives 12.5.
            var x = (float)System.Math.Max(0, System.Math.Round(pos.X / Scale * 2) / 2);
            var y = (float)System.Math.Max(0, System.Math.Round(pos.Y / Scale * 2) / 2);

            if (tag.StartsWith("Data:"))
            {
                var binding = tag.Substring(5);
                AddField(LabelFieldType.DataField, $"{binding}_{System.DateTime.Now:HHmmss}", binding, "", x, y);
            }
            else if (tag == "StaticText")
            {
                AddField(LabelFieldType.StaticText, $"Text_{System.DateTime.Now:HHmmss}", "", LanguageManager.Instance.GetString("Tpl_DefaultText"), x, y);
            }
            else if (tag == "Line")
            {
                AddField(LabelFieldType.Line, $"Line_{System.DateTime.Now:HHmmss}", "", "", x, y);
            }
            else if (tag == "Image")
            {
                // Images ignore the drop point and are placed at AddImage's default position.
                AddImage(this, new RoutedEventArgs());
            }
            else if (tag == "QrCode")
            {
                AddField(LabelFieldType.QrCode, "QrCode", "QrCode", "", x, y);
            }
            else if (tag == "Barcode")
            {
                AddField(LabelFieldType.Barcode, "Barcode", "Barcode", "", x, y);
            }
            else if (tag == "Rectangle")
            {
                AddField(LabelFieldType.Rectangle, $"Rect_{System.DateTime.Now:HHmmss}", "", "", x, y);
            }
            else if (tag == "Ellipse")
            {
                AddField(LabelFieldType.Ellipse, $"Ellipse_{System.DateTime.Now:HHmmss}", "", "", x, y);
            }
            e.Handled = true;
        }

        private void SetFieldsHitTestVisible(bool visible)
        {
            // Turned off while a drawing tool is armed, so presses over existing fields reach the
            // canvas and start a rectangle.
            foreach (var border in _fieldBorders)
            {
                if (border != null) border.IsHitTestVisible = visible;
            }
        }

        private static IEnumerable<TreeViewItem> EnumerateTreeItems(ItemsControl parent)
        {
            // Depth-first, parent before children, visiting only items that are TreeViewItem
            // objects themselves.
            foreach (var item in parent.Items)
            {
                if (item is TreeViewItem child)
                {
                    yield return child;
                    foreach (var sub in EnumerateTreeItems(child))
                        yield return sub;
                }
            }
        }

        private void ClearToolboxHighlight()
        {
            if (ToolboxTree == null) return;
            foreach (var item in EnumerateTreeItems(ToolboxTree))
            {
                item.Background = null;
            }
        }

        /// <summary>选中某个工具，进入空白画布"拖矩形创建"模式（区分 Data: 字段与静态组件）。</summary>
        private void ActivateTool(string tag)
        {
            // Deactivating first clears any half-drawn rectangle and highlight left by a
            // previously armed tool.
            DeactivateTool();
            var recognized = false;
            if (tag.StartsWith("Data:"))
            {
                _activeToolType = LabelFieldType.DataField;
                _activeToolTag = tag;
                recognized = true;
            }
            else if (tag is "StaticText" or "Line" or "Image" or "QrCode" or "Barcode" or "Ellipse" or "Rectangle")
            {
                // Image is mapped here too, so in drawing mode an image field gets the drawn size
                // instead of AddImage's default.
                _activeToolType = tag switch
                {
                    "StaticText" => LabelFieldType.StaticText,
                    "Line" => LabelFieldType.Line,
                    "Image" => LabelFieldType.Image,
                    "QrCode" => LabelFieldType.QrCode,
                    "Barcode" => LabelFieldType.Barcode,
                    "Rectangle" => LabelFieldType.Rectangle,
                    _ => LabelFieldType.Ellipse
                };
                _activeToolTag = tag;
                recognized = true;
            }

            if (!recognized)
            {
                _activeToolType = null;
                _activeToolTag = null;
                return;
            }

            DesignCanvas.Cursor = System.Windows.Input.Cursors.Cross;
            // Only _selectedField is cleared, which hides its handles and shows the template
            // panel.
            _selectedField = null;
            UpdateFieldBorders();
            UpdatePanelVisibility();

            /* 画布禁止拖动组件，直到拖矩形结束 */
            SetFieldsHitTestVisible(false);
            ClearToolboxHighlight();
            // The armed item is taken from the tree's selection, which the click that armed it has
            // just set.
            _activeToolItem = ToolboxTree.SelectedItem as TreeViewItem;
            if (_activeToolItem != null) _activeToolItem.Background = ActiveToolBrush;
            if (DrawHintBorder != null) DrawHintBorder.Visibility = Visibility.Visible;
        }

        /// <summary>退出组件绘制模式，恢复默认鼠标与组件交互。</summary>
        private void DeactivateTool()
        {
            // Resets all drawing state whether or not a tool is armed; it runs from ActivateTool,
            // CreateFieldFromRectangle, Escape and the context-menu handler.
            _activeToolType = null;
            _activeToolTag = null;
            _drawStart = null;
            _drawMoved = false;
            if (DesignCanvas != null)
            {
                DesignCanvas.Cursor = System.Windows.Input.Cursors.Arrow;
                if (DesignCanvas.IsMouseCaptured) DesignCanvas.ReleaseMouseCapture();
            }

            if (DrawHintBorder != null) DrawHintBorder.Visibility = Visibility.Collapsed;

            // Field borders become clickable again after drawing ends.
            SetFieldsHitTestVisible(true);
            ClearToolboxHighlight();
            _activeToolItem = null;
            if (_drawPreview != null)
            {
                DesignCanvas.Children.Remove(_drawPreview);
                _drawPreview = null;
            }
        }

        /// <summary>
        /// Overload used for drawn rectangles, where the caller supplies a snapped position and
        /// size. Shapes and lines start with a 0.4 stroke, text and data fields show their label,
        /// and the new field becomes the shown field.
        /// </summary>
        private void AddField(LabelFieldType type, string name, string binding, string text, float x, float y, float width, float height)
        {
            var isShape = type is LabelFieldType.Rectangle or LabelFieldType.Ellipse;
            var isLine = type == LabelFieldType.Line;
            // PushUndo runs before the field is added, so undoing restores the list without it.
            PushUndo();
            var field = new LabelField
                      {
                          Name = name,
                          FieldType = type,
                          DataBinding = binding,
                          Text = text,
                          X = x,
                          Y = y,
                          Width = width,
                          Height = height,
                          FontName = "宋体",
                          FontSize = 9,
                          ShowLabel = type is LabelFieldType.StaticText or LabelFieldType.DataField,
                          StrokeWidth = isShape || isLine ? 0.4f : 0
                      };
            _template.Fields.Add(field);
            _selectedField = field;
            ShowFieldProperties(field);
            UpdatePanelVisibility();
            // Borders are rebuilt because Fields has grown and the index pairing must include the
            // new field.
            RebuildFieldBorders();
            RefreshPreview();
        }

        /// <summary>按拖拽矩形创建组件。</summary>
        private void CreateFieldFromRectangle(System.Windows.Point end)
        {
            // Without a start point the end doubles as start, giving a zero-size rectangle that
            // the check below rejects without creating anything.
            var start = _drawStart.GetValueOrDefault(end);
            var startX = start.X / Scale;
            var startY = start.Y / Scale;
            var endX = end.X / Scale;
            var endY = end.Y / Scale;
            // Example: a drag from (40,40) to (40,120) px gives x 10, y 10, width 0 and height 20.
            // That is a vertical line for the Line tool and a 2 × 20 field for any other tool.
            float x = (float)System.Math.Max(0, System.Math.Round(System.Math.Min(startX, endX) * 2) / 2d);
            float y = (float)System.Math.Max(0, System.Math.Round(System.Math.Min(startY, endY) * 2) / 2d);
            float width = (float)System.Math.Round(System.Math.Abs(endX - startX) * 2) / 2f;
            float height = (float)System.Math.Round(System.Math.Abs(endY - startY) * 2) / 2f;

            // Tag and type are read before DeactivateTool clears them.
            var tag = _activeToolTag;
            var type = _activeToolType;
            DeactivateTool();

            // A click that does not span half a unit on either axis creates nothing, but the tool
            // has already been disarmed.
            if (width < 0.5 && height < 0.5) return;

            if (type == LabelFieldType.Line)
            {
                if (System.Math.Abs(height) < 0.5) height = 0;
                else if (System.Math.Abs(width) < 0.5) width = 0;
            }
            else
            {
                if (width < 2) width = 2;
                if (height < 2) height = 2;
            }

            if (tag != null && tag.StartsWith("Data:"))
            {
                var binding = tag.Substring(5);
                AddField(LabelFieldType.DataField, $"{binding}_{System.DateTime.Now:HHmmss}", binding, "", x, y, width, height);
            }
            else if (tag == "StaticText")
            {
                AddField(LabelFieldType.StaticText, $"Text_{System.DateTime.Now:HHmmss}", "", LanguageManager.Instance.GetString("Tpl_DefaultText"), x, y, width, height);
            }
            else if (tag == "Line")
            {
                AddField(LabelFieldType.Line, $"Line_{System.DateTime.Now:HHmmss}", "", "", x, y, width, height);
            }
            else if (tag == "Image")
            {
                // Image names use HHmmssff, adding hundredths of a second; other names use whole
                // seconds, and QR code and barcode fields always get fixed names.
                AddField(LabelFieldType.Image, $"Image_{System.DateTime.Now:HHmmssff}", "", "", x, y, width, height);
                // AddField has just made the new image the selected field, which is why
                // _selectedField can be set here.
                _selectedField.ImagePath = DefaultLogoPath;
                ShowFieldProperties(_selectedField);
                RefreshPreview();
            }
            else if (tag == "QrCode")
            {
                AddField(LabelFieldType.QrCode, "QrCode", "QrCode", "", x, y, width, height);
            }
            else if (tag == "Barcode")
            {
                AddField(LabelFieldType.Barcode, "Barcode", "Barcode", "", x, y, width, height);
            }
            else if (tag == "Rectangle")
            {
                AddField(LabelFieldType.Rectangle, $"Rect_{System.DateTime.Now:HHmmss}", "", "", x, y, width, height);
            }
            else if (tag == "Ellipse")
            {
                AddField(LabelFieldType.Ellipse, $"Ellipse_{System.DateTime.Now:HHmmss}", "", "", x, y, width, height);
            }
        }

        private void Toolbox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click adds the selected tool's field at (5,5) with the default size of the
            // six-argument AddField overload, without entering drawing mode.
            if (ToolboxTree.SelectedItem is System.Windows.Controls.TreeViewItem item)
            {
                if (item.Tag is string tag)
                {
                    if (tag.StartsWith("Data:"))
                    {
                        var binding = tag.Substring(5);
                        AddField(LabelFieldType.DataField, $"{binding}_{System.DateTime.Now:HHmmss}", binding, "", 5, 5);
                    }
                    else if (tag == "StaticText")
                    {
                        AddField(LabelFieldType.StaticText, $"Text_{System.DateTime.Now:HHmmss}", "", LanguageManager.Instance.GetString("Tpl_DefaultText"), 5, 5);
                    }
                    else if (tag == "Line")
                    {
                        AddField(LabelFieldType.Line, $"Line_{System.DateTime.Now:HHmmss}", "", "", 5, 5);
                    }
                    else if (tag == "Image")
                    {
                        AddImage(sender, e);
                    }
                    else if (tag == "QrCode")
                    {
                        AddField(LabelFieldType.QrCode, "QrCode", "QrCode", "", 5, 5);
                    }
                    else if (tag == "Barcode")
                    {
                        AddField(LabelFieldType.Barcode, "Barcode", "Barcode", "", 5, 5);
                    }
                    else if (tag == "Rectangle")
                    {
                        AddField(LabelFieldType.Rectangle, $"Rect_{System.DateTime.Now:HHmmss}", "", "", 5, 5);
                    }
                    else if (tag == "Ellipse")
                    {
                        AddField(LabelFieldType.Ellipse, $"Ellipse_{System.DateTime.Now:HHmmss}", "", "", 5, 5);
                    }
                }
            }
        }

        private SteelPipeWeighingSystem.Models.SteelPipeRecord CreateSampleRecord()
        {
            // Fixed sample values for the preview and for auto-sizing. Batch and serial numbers
            // come from CodeGeneratorService on each call.
            var record = new SteelPipeRecord
                      {
                          ProductName = LanguageManager.Instance.GetString("Spec_LowPressureGalvanized"),
                          Specification = "DN150/OD165.1×4.25×6000mm",
                          SteelGrade = "Q235B",
                          BatchNo = CodeGeneratorService.GenerateBatchNo(),
                          SerialNo = CodeGeneratorService.GenerateSerialNo(),
                          Quantity = 1,
                          Weight = 128.5m,
                          Unit = "kg",
                          ProductionDate = System.DateTime.Today,
                          Team = LanguageManager.Instance.GetString("Tpl_DefaultTeam"),
                          Inspector = LanguageManager.Instance.GetString("Tpl_DefaultInspector"),
                          ExecStandard = "GB/T 3091-2015",
                          Remark = ""
                      };
            // The QR content is generated after the other fields because it is built from the
            // filled record.
            record.QrCode = CodeGeneratorService.GenerateQrCode(_settings, record, App.QrLangCode());
            record.Barcode = CodeGeneratorService.GenerateBarcode();
            return record;
        }

        private void RefreshPreview()
        {
            try
            {
                // Renders the whole label with PrintService at Scale, so the bitmap matches the
                // canvas pixel size. The drawing bitmap is disposed once ToBitmapSource has
                // returned.
                var record = CreateSampleRecord();
                var printService = new PrintService(_template, record, _settings);
                using (var bitmap = printService.RenderLabel((float)Scale))
                {
                    PreviewImage.Source = SteelPipeWeighingSystemWpf.Converters.ImageConverters.ToBitmapSource(bitmap);
                    PreviewErrorText.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            catch (System.Exception ex)
            {
                // 预览异常（驱动/转换等）不应影响保存；记录日志并提示用户。
                try
                {
                    // Logging is itself wrapped in a try so a failing write cannot escape the
                    // preview; the error text on the page is what the user sees.
                    System.IO.File.AppendAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "preview_error.log"),
                        $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} 模板预览异常: {ex}\n\n");
                }
                catch
                {
                    // best-effort
                }
                PreviewErrorText.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Default sizes: 20 × 20 for rectangles and ellipses, 40 wide and 0 high for lines, and 40
        /// × 6 for all other types.
        /// </summary>
        private void AddField(LabelFieldType type, string name, string binding = "", string text = "", float x = 5f, float y = 5f)
        {
            var isShape = type is LabelFieldType.Rectangle or LabelFieldType.Ellipse;
            var isLine = type == LabelFieldType.Line;
            PushUndo();
            var field = new LabelField
                      {
                          Name = name,
                          FieldType = type,
                          DataBinding = binding,
                          Text = text,
                          X = x,
                          Y = y,
                          Width = isShape ? 20 : 40,
                          Height = isShape ? 20 : (isLine ? 0 : 6),
                          FontName = "宋体",
                          FontSize = 9,
                          ShowLabel = type is LabelFieldType.StaticText or LabelFieldType.DataField,
                          StrokeWidth = isShape || isLine ? 0.4f : 0
                      };
            _template.Fields.Add(field);
            _selectedField = field;
            ShowFieldProperties(field);
            UpdatePanelVisibility();
            RebuildFieldBorders();
            RefreshPreview();
        }

        private void AddImage(object sender, RoutedEventArgs e)
        {
            // Creates an image field with the defaults and points it at the default logo. The
            // preview is rendered again because AddField rendered it before ImagePath was set.
            AddField(LabelFieldType.Image, $"Image_{System.DateTime.Now:HHmmssff}", "", "");
            _selectedField.ImagePath = DefaultLogoPath;
            ShowFieldProperties(_selectedField);
            RefreshPreview();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedField == null && _multiSelection.Count == 0)
            {
                System.Windows.MessageBox.Show(LanguageManager.Instance.GetString("Msg_SelectFieldDel"), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DeleteSelection(false);
        }

        private void DeleteSelection(bool confirm)
        {
            var targets = new List<LabelField>();
            // The multi-selection takes priority over _selectedField. With confirm true the user
            // must answer Yes first, and one undo entry covers the whole deletion.
            if (_multiSelection.Count > 0) targets.AddRange(_multiSelection);
            else if (_selectedField != null) targets.Add(_selectedField);
            if (targets.Count == 0) return;

            if (confirm)
            {
                var res = System.Windows.MessageBox.Show(targets.Count > 1 ? LanguageManager.Instance.F("Fmt_DelMultiConfirm", targets.Count) : LanguageManager.Instance.F("Fmt_DelFieldConfirm", targets[0].Name), LanguageManager.Instance.GetString("Msg_DeleteConfirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (res != MessageBoxResult.Yes) return;
            }

            PushUndo();
            foreach (var field in targets)
            {
                _template.Fields.Remove(field);
            }

            _multiSelection.Clear();
            _selectedField = null;
            RebuildFieldBorders();
            RefreshPreview();
            UpdatePanelVisibility();
        }

        private void ShowFieldProperties(LabelField field)
        {
            // Every property control is filled under _loading, so the change events this triggers
            // neither run ApplyProperties nor push undo entries.
            _loading = true;
            HelpText.Text = GetFieldTypeName(field.FieldType);
            TxtFieldName.Text = field.Name;
            TxtFieldLabel.Text = field.Label;
            // The content combo shows the binding name for data fields and the literal text for
            // all other types; ApplyProperties writes it back to the same property.
            CmbContent.Text = field.FieldType == LabelFieldType.DataField ? field.DataBinding : field.Text;
            TxtX.Text = field.X.ToString("0.#");
            TxtY.Text = field.Y.ToString("0.#");
            TxtWidth.Text = field.Width.ToString("0.#");
            TxtHeight.Text = field.Height.ToString("0.#");

            if (WidthRow != null) WidthRow.Visibility = System.Windows.Visibility.Visible;
            if (HeightRow != null) HeightRow.Visibility = System.Windows.Visibility.Visible;
            if (ChkWidthAuto != null) ChkWidthAuto.IsChecked = field.WidthAuto;
            if (ChkHeightAuto != null) ChkHeightAuto.IsChecked = field.HeightAuto;

            // The auto-size row is offered only for types whose size can be measured from content.
            var canAutoSize = field.FieldType is LabelFieldType.StaticText or LabelFieldType.DataField or LabelFieldType.QrCode or LabelFieldType.Barcode or LabelFieldType.Image;
            if (AutoSizeRow != null) AutoSizeRow.Visibility = canAutoSize ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            TxtFontSize.Text = field.FontSize.ToString("0.#");
            // A font name not found in the list falls back to the first entry.
            CmbFont.SelectedIndex = System.Math.Max(0, FindComboItemIndex(CmbFont, field.FontName));
            CmbAlignment.SelectedIndex = System.Math.Clamp(field.Alignment, 0, 2);
            // The clamp keeps the index within the six presets that IndexToColor maps back.
            CmbTextColor.SelectedIndex = System.Math.Clamp(ColorToIndex(field.TextColor), 0, 5);
            ChkShowLabel.IsChecked = field.ShowLabel;
            ChkBold.IsChecked = field.Bold;
            ChkVisible.IsChecked = field.Visible;
            ChkPreprinted.IsChecked = field.IsPreprinted;
            TxtImagePath.Text = field.ImagePath;

            var isText = field.FieldType is LabelFieldType.StaticText or LabelFieldType.DataField;
            var isImage = field.FieldType == LabelFieldType.Image;
            var isShape = field.FieldType is LabelFieldType.Line or LabelFieldType.Rectangle or LabelFieldType.Ellipse;
            TextStylePanel.Visibility = isText ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ImagePanel.Visibility = isImage ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ShapePanel.Visibility = isShape ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // Both stroke boxes show StrokeWidth; ApplyProperties reads back only the one whose
            // panel is visible.
            TxtImageStroke.Text = field.StrokeWidth.ToString("0.#");
            ChkBackTransparent.IsChecked = field.BackTransparent;
            TxtShapeStroke.Text = field.StrokeWidth.ToString("0.#");
            CmbStrokeDash.SelectedIndex = System.Math.Clamp(field.StrokeDash, 0, 2);
            ChkFilled.IsChecked = field.Filled;
            _loading = false;
            PropertyScroll?.ScrollToTop();
        }

        private void BrowseImage_Click(object sender, RoutedEventArgs e)
        {
            // Only image fields can browse for a file; for any other selection, or none, the click
            // does nothing.
            if (_selectedField?.FieldType != LabelFieldType.Image) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
                      {
                          Title = LanguageManager.Instance.GetString("Tpl_PickImage"),
                          Filter = LanguageManager.Instance.GetString("Img_Filter"),
                          InitialDirectory = AppDomain.CurrentDomain.BaseDirectory
                      };
            if (dlg.ShowDialog() != true) return;

            var path = dlg.FileName;
            // Paths under the application base directory are stored relative to it, so
            // <base>\Images\a.png becomes Images\a.png; other paths stay absolute. The test is a
            // case-insensitive prefix match.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            if (path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(baseDir.Length).TrimStart('\\', '/');
            }

            _selectedField.ImagePath = path;
            TxtImagePath.Text = path;
            RefreshPreview();
        }

        private static string GetFieldTypeName(LabelFieldType type)
        {
            // Types without a localized name fall back to the enum name.
            return type switch
            {
                LabelFieldType.StaticText => LanguageManager.Instance.GetString("Tpl_FieldStatic"),
                LabelFieldType.DataField => LanguageManager.Instance.GetString("Tpl_FieldData"),
                LabelFieldType.QrCode => LanguageManager.Instance.GetString("Tpl_FieldQr"),
                LabelFieldType.Barcode => LanguageManager.Instance.GetString("Tpl_FieldBarcode"),
                LabelFieldType.Image => LanguageManager.Instance.GetString("Tpl_FieldImage"),
                LabelFieldType.Line => LanguageManager.Instance.GetString("Tpl_FieldLine"),
                LabelFieldType.Rectangle => LanguageManager.Instance.GetString("Tpl_FieldRect"),
                LabelFieldType.Ellipse => LanguageManager.Instance.GetString("Tpl_FieldEllipse"),
                _ => type.ToString()
            };
        }

        private static int FindComboItemIndex(System.Windows.Controls.ComboBox combo, string text)
        {
            // Returns the index of the first ComboBoxItem whose content text equals the name, or 0
            // when none matches.
            for (var i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is System.Windows.Controls.ComboBoxItem item)
                {
                    if (item.Content?.ToString() == text) return i;
                }
            }

            return 0;
        }

        private static int ColorToIndex(int argb)
        {
            // Maps a stored ARGB colour to one of IndexToColor's six presets by testing the
            // channels in order; alpha is ignored. The first rule that matches wins, and a colour
            // outside all rules gives 0, the same as pure black.
            var color = System.Drawing.Color.FromArgb(argb);
            if (color.R == 0 && color.G == 0 && color.B == 0) return 0;
            if (color.R > 200 && color.G < 60 && color.B < 60) return 1;
            if (color.B > 200 && color.R < 60) return 2;
            if (color.G >= 128 && color.R < 100) return 3;
            if (color.R > 200 && color.G > 120 && color.B < 60) return 4;
            if (color.R > 240 && color.G > 240 && color.B > 240) return 5;
            return 0;
        }

        private void UpdatePanelVisibility()
        {
            // Template-level settings show when nothing is selected; the field panels replace them
            // while a field is selected.
            if (TemplatePanel == null) return;
            var hasSelection = _selectedField != null;
            TemplatePanel.Visibility = hasSelection ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            PositionPanel.Visibility = hasSelection ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            StylePanel.Visibility = hasSelection ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            DataPanel.Visibility = hasSelection ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            HelpText.Visibility = hasSelection ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void LabelSize_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading || _template == null) return;
            // Sizes below 10 or text that does not parse leave the stored size unchanged. Example:
            // typing 12 passes through 1, which is ignored, before 12 is applied; neither change
            // records an undo step.
            if (float.TryParse(TxtLabelWidth.Text, out var width) && width >= 10) _template.LabelWidth = width;
            if (float.TryParse(TxtLabelHeight.Text, out var height) && height >= 10) _template.LabelHeight = height;
            _loading = false;
            UpdateCanvasSize();
            RebuildFieldBorders();
            RefreshPreview();
        }

        private void OverlayMode_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading || _template == null) return;
            // Overlay mode only affects rendering, so no borders are rebuilt.
            _template.OverlayMode = ChkOverlayMode.IsChecked == true;
            RefreshPreview();
        }

        private void Property_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text, selection and check events all route to ApplyProperties, which rereads every
            // control.
            ApplyProperties();
        }

        private void Property_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyProperties();
        }

        private void Property_CheckChanged(object sender, RoutedEventArgs e)
        {
            ApplyProperties();
        }

        /// <summary>下拉框离开焦点时提交变更（可编辑内容不会触发 SelectionChanged）。</summary>
        private void Content_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyProperties();
        }

        /// <summary>把属性面板当前编辑值写回选中组件。</summary>
        private void ApplyProperties()
        {
            // All controls are written back at once, not just the one that changed. Values that do
            // not parse leave the field's current value.
            if (_loading || _selectedField == null) return;
            // Pushed before writing. PushUndo merges rapid edits to the same field, so typing
            // several characters usually makes one undo step.
            PushUndo();

            _selectedField.Name = TxtFieldName.Text.Trim();
            _selectedField.Label = TxtFieldLabel.Text.Trim();
            if (_selectedField.FieldType == LabelFieldType.DataField) _selectedField.DataBinding = CmbContent.Text.Trim();
            else _selectedField.Text = CmbContent.Text.Trim();
            if (float.TryParse(TxtX.Text, out var x)) _selectedField.X = x;
            if (float.TryParse(TxtY.Text, out var y)) _selectedField.Y = y;
            if (float.TryParse(TxtWidth.Text, out var width)) _selectedField.Width = width;
            if (float.TryParse(TxtHeight.Text, out var height)) _selectedField.Height = height;
            // Font sizes below 4 are raised to 4.
            if (float.TryParse(TxtFontSize.Text, out var fontSize)) _selectedField.FontSize = System.Math.Max(4, fontSize);
            if (CmbFont.SelectedItem is System.Windows.Controls.ComboBoxItem fontItem) _selectedField.FontName = fontItem.Content?.ToString() ?? "宋体";
            _selectedField.Alignment = CmbAlignment.SelectedIndex;
            // TextColor is rewritten from the preset index, so a colour that ColorToIndex could
            // not match exactly is replaced by its preset.
            _selectedField.TextColor = IndexToColor(CmbTextColor.SelectedIndex).ToArgb();
            _selectedField.ShowLabel = ChkShowLabel.IsChecked == true;
            _selectedField.Bold = ChkBold.IsChecked == true;
            _selectedField.Visible = ChkVisible.IsChecked == true;
            _selectedField.IsPreprinted = ChkPreprinted.IsChecked == true;
            // Image and shape settings are read only from the panel currently shown for this field
            // type.
            if (ImagePanel.Visibility == System.Windows.Visibility.Visible)
            {
                if (float.TryParse(TxtImageStroke.Text, out var imageStroke)) _selectedField.StrokeWidth = imageStroke;
                _selectedField.BackTransparent = ChkBackTransparent.IsChecked == true;
                _selectedField.ImagePath = TxtImagePath.Text.Trim();
            }
            if (ShapePanel.Visibility == System.Windows.Visibility.Visible)
            {
                if (float.TryParse(TxtShapeStroke.Text, out var shapeStroke)) _selectedField.StrokeWidth = shapeStroke;
                _selectedField.StrokeDash = System.Math.Clamp(CmbStrokeDash.SelectedIndex, 0, 2);
                _selectedField.Filled = ChkFilled.IsChecked == true;
            }
            if (_template.Fields.Contains(_selectedField) && !_fieldBorders.Any(IsSelectedBorder))
            {
                UpdateFieldBorders();
            }
            // The measured size overrides any typed width or height. The boxes are then rewritten
            // under _loading so this does not run ApplyProperties again.
            if (_selectedField.WidthAuto || _selectedField.HeightAuto)
            {
                MeasureSelectedField(); /* 自动尺寸：按内容实测更新 Width/Height */
                _loading = true;
                TxtWidth.Text = _selectedField.Width.ToString("0.#");
                TxtHeight.Text = _selectedField.Height.ToString("0.#");
                _loading = false;
            }

            UpdateFieldBorders();
            RefreshPreview();
        }

        private bool IsSelectedBorder(Border border)
        {
            return border.Tag == _selectedField;
        }

        /// <summary>实测所有设为"自动"的字段内容并写回宽高。</summary>
        private void MeasureAutoFields()
        {
            try
            {
                // A 1 × 1 bitmap only supplies a Graphics for measuring. AutoMeasure's result is
                // snapped to half units with a floor of 0.5 and written only when it differs from
                // the current value by more than 0.05; no undo entry is recorded.
                var record = CreateSampleRecord();
                var printService = new PrintService(_template, record, _settings);
                using (var bitmap = new System.Drawing.Bitmap(1, 1))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                    {
                        bool changed = false;
                        foreach (var field in _template.Fields)
                        {
                            if (!field.WidthAuto && !field.HeightAuto) continue;
                            var (wMm, hMm) = printService.AutoMeasure(graphics, field, (float)Scale);
                            float newWidth = (float)System.Math.Max(0.5, System.Math.Round(wMm * 2) / 2d);
                            float newHeight = (float)System.Math.Max(0.5, System.Math.Round(hMm * 2) / 2d);
                            if (System.Math.Abs(field.Width - newWidth) > 0.05) { field.Width = newWidth; changed = true; }
                            if (System.Math.Abs(field.Height - newHeight) > 0.05) { field.Height = newHeight; changed = true; }
                        }
                        if (changed) { UpdateFieldBorders(); RefreshPreview(); }
                    }
                }
            }
            catch
            {
                // 实测异常不影响预览
            }
        }

        /// <summary>实测当前选中字段并写回宽高。</summary>
        private void MeasureSelectedField()
        {
            if (_selectedField == null) return;
            try
            {
                // Measures the selected field the same way and writes both width and height,
                // whichever auto flag is set.
                var record = CreateSampleRecord();
                var printService = new PrintService(_template, record, _settings);
                using (var bitmap = new System.Drawing.Bitmap(1, 1))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                    {
                        var (wMm, hMm) = printService.AutoMeasure(graphics, _selectedField, (float)Scale);
                        _selectedField.Width = (float)System.Math.Max(0.5, System.Math.Round(wMm * 2) / 2d);
                        _selectedField.Height = (float)System.Math.Max(0.5, System.Math.Round(hMm * 2) / 2d);
                    }
                }
            }
            catch
            {
                // 实测异常不影响编辑
            }
        }

        private void AutoSize_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading || _selectedField == null) return;
            // The undo entry is taken before the flags change, so undoing restores both the flags
            // and the previous size.
            PushUndo();
            _selectedField.WidthAuto = ChkWidthAuto.IsChecked == true;
            _selectedField.HeightAuto = ChkHeightAuto.IsChecked == true;
            if (_selectedField.WidthAuto || _selectedField.HeightAuto) MeasureSelectedField();
            _loading = true;
            TxtWidth.Text = _selectedField.Width.ToString("0.#");
            TxtHeight.Text = _selectedField.Height.ToString("0.#");
            _loading = false;
            UpdateFieldBorders();
            RefreshPreview();
        }

        private static System.Drawing.Color IndexToColor(int index)
        {
            // Indices 1 to 5 pick preset colours; 0 and any other value give black.
            return index switch
            {
                1 => System.Drawing.Color.Red,
                2 => System.Drawing.Color.Blue,
                3 => System.Drawing.Color.Green,
                4 => System.Drawing.Color.Orange,
                5 => System.Drawing.Color.White,
                _ => System.Drawing.Color.Black
            };
        }

        /// <summary>深拷贝当前模板字段列表（用于撤销/重做快照）。</summary>
        private static List<LabelField> SnapshotFields(IEnumerable<LabelField> fields)
        {
            // A System.Text.Json round trip yields independent LabelField objects, so later edits
            // to the live fields cannot alter a snapshot. Only members that System.Text.Json
            // serializes survive the trip.
            var json = System.Text.Json.JsonSerializer.Serialize(fields);
            return System.Text.Json.JsonSerializer.Deserialize<List<LabelField>>(json) ?? new List<LabelField>();
        }

        /// <summary>在修改前保存当前字段快照到撤销栈（新操作会清空重做栈；同一组件连续改动合并为一步）。</summary>
        private void PushUndo()
        {
            // Skipped while controls are being filled. A second call within 600 ms for the same
            // selected field adds nothing, and the window is timed from the last recorded entry,
            // so continuous typing still records a new step about every 600 ms.
            if (_loading || _template == null) return;
            if (_lastUndoField != null && _lastUndoField == _selectedField && (System.DateTime.Now - _lastUndoTime).TotalMilliseconds < 600) return;
            // Recording a new step empties the redo stack, because redo entries no longer follow
            // from the current state.
            _undoStack.Insert(0, SnapshotFields(_template.Fields));
            TrimUndoStack();
            _redoStack.Clear();
            _lastUndoTime = System.DateTime.Now;
            _lastUndoField = _selectedField;
        }

        /// <summary>
        /// Drops the oldest entries from the end of the list until at most 30 remain.
        /// </summary>
        private void TrimUndoStack()
        {
            while (_undoStack.Count > 30) _undoStack.RemoveAt(_undoStack.Count - 1);
        }

        /// <summary>撤销上一步修改；把当前状态压入重做栈。</summary>
        private void Undo()
        {
            if (_undoStack.Count == 0) return;
            // The current list goes onto the redo stack before the newest undo snapshot replaces
            // it; Redo mirrors this in the other direction.
            _redoStack.Insert(0, SnapshotFields(_template.Fields));
            var snapshot = _undoStack[0];
            _undoStack.RemoveAt(0);
            ApplySnapshot(snapshot);
        }

        /// <summary>重做上一步撤销。</summary>
        private void Redo()
        {
            if (_redoStack.Count == 0) return;
            _undoStack.Insert(0, SnapshotFields(_template.Fields));
            var snapshot = _redoStack[0];
            _redoStack.RemoveAt(0);
            ApplySnapshot(snapshot);
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            Undo();
        }

        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            Redo();
        }

        /// <summary>把某快照应用回模板字段（重新渲染并刷新选中状态）。</summary>
        private void ApplySnapshot(List<LabelField> snapshot)
        {
            // The snapshot list itself becomes Fields, so the selection is cleared: the old field
            // objects are no longer in the template. Borders are rebuilt to pair with the new
            // objects.
            _template.Fields = snapshot;
            _selectedField = null;
            _multiSelection.Clear();
            RebuildFieldBorders();
            UpdateFieldBorders();
            UpdatePanelVisibility();
            RefreshPreview();
        }

        private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shortcuts are ignored while a text box, combo box or check box has focus, so Delete
            // and Ctrl+C, X, V, Z and Y keep their usual meaning there.
            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.ComboBox or System.Windows.Controls.CheckBox) return;
            var ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
            switch (e.Key)
            {
                case System.Windows.Input.Key.Escape:
                    if (_activeToolType.HasValue)
                    {
                        DeactivateTool();
                        e.Handled = true;
                    }
                    break;

                case System.Windows.Input.Key.Delete:
                    // Delete acts only when _selectedField is set; DeleteSelection then removes
                    // the whole multi-selection if there is one.
                    if (_selectedField != null)
                    {
                        DeleteSelection(false);
                        e.Handled = true;
                    }

                    break;

                case System.Windows.Input.Key.C:
                    if (ctrl)
                    {
                        Copy_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                    }

                    break;

                case System.Windows.Input.Key.X:
                    if (ctrl)
                    {
                        Cut_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                    }

                    break;

                case System.Windows.Input.Key.V:
                    if (ctrl)
                    {
                        Paste_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                    }

                    break;

                case System.Windows.Input.Key.Z:
                    if (ctrl)
                    {
                        Undo();
                        e.Handled = true;
                    }
                    break;

                case System.Windows.Input.Key.Y:
                    if (!ctrl) break;
                    Redo();
                    e.Handled = true;
                    break;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // An unnamed template goes through Save As so that a file name can be chosen.
            if (string.IsNullOrEmpty(_template.Name)) { SaveAs_Click(sender, e); return; }
            SaveTemplate(_template.Name);
        }

        /// <summary>另存为：弹出保存对话框，以所选文件名作为模板名保存。</summary>
        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            System.IO.Directory.CreateDirectory(TemplatesDir);
            var dlg = new Microsoft.Win32.SaveFileDialog
                      {
                          Title = LanguageManager.Instance.GetString("Template_SaveAs"),
                          InitialDirectory = TemplatesDir,
                          FileName = SafeFileName(_template.Name) + ".json",
                          DefaultExt = ".json",
                          Filter = LanguageManager.Instance.GetString("Template_FileFilter") + " (*.json)|*.json"
                      };
            if (dlg.ShowDialog() != true) return;

            // The chosen file name without its extension becomes the template name. The folder
            // part of the chosen path is not used, since SaveTemplate writes into TemplatesDir.
            var name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName).Trim();
            if (string.IsNullOrEmpty(name))
            {
                System.Windows.MessageBox.Show(LanguageManager.Instance.GetString("Msg_TplNameReq"), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            SaveTemplate(name);
        }

        private void SaveTemplate(string name)
        {
            // Order: rename, serialize, store in the database, log, mirror all stored templates,
            // write this template's file again, then make it the current template in settings and
            // notify TemplateSaved listeners.
            _template.Name = name;
            var json = TemplateSerializer.Serialize(_template);
            _db.SaveTemplate(name, json);
            LogService.Log("模板", "保存标签模板: " + name, "成功");
            // 保存后将模板落地为磁盘 Templates\{名称}.json
            MirrorTemplatesToDisk();
            try
            {
                System.IO.Directory.CreateDirectory(TemplatesDir);
                // Written again with the JSON just serialized, so this file matches the save even
                // if the mirror step stopped early.
                System.IO.File.WriteAllText(System.IO.Path.Combine(TemplatesDir, SafeFileName(name) + ".json"), json);
            }
            catch
            {
                // best-effort 交付镜像；不影响 DB 保存结果
            }
            // Recording the saved name as current lets TemplateSaved listeners rebuild printing
            // from this template.
            _settings.CurrentTemplate = name;
            _settingsManager.Save(_settings);
            StatusText.Text = LanguageManager.Instance.GetString("St_TplSaved");
            TemplateSaved?.Invoke(_template);
        }
    }
}
