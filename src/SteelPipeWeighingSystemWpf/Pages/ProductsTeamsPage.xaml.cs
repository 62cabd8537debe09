/*
 * Manages products, teams and inspectors in three grids filled from the shared DatabaseHelper. The
 * admin flag is fixed in the constructor and controls three things: whether the team and inspector
 * edit buttons are shown, whether team passwords are masked, and whether double-click editing
 * works on teams and inspectors. Each add, edit or delete handler opens a modal window or a
 * confirmation box, writes through db, logs through LogService and then calls Reload to refill all
 * three grids. The constructor loads nothing, so the grids stay empty until the owner calls
 * Reload.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;
using SteelPipeWeighingSystemWpf.Windows;

namespace SteelPipeWeighingSystemWpf.Pages
{
    public partial class ProductsTeamsPage : UserControl
    {
        private readonly DatabaseHelper db;
        /// <summary>
        /// Set once from the current user, and a null user counts as non-admin.
        /// </summary>
        private readonly bool _isAdmin;
        public ProductsTeamsPage(DatabaseHelper db, TeamInfo currentUser)
        {
            this.db = db;
            _isAdmin = currentUser != null && currentUser.IsAdmin;
            // The named buttons and text blocks only exist after InitializeComponent, so the
            // visibility changes must come after this call.
            InitializeComponent();
            // Only the team and inspector buttons are switched here, so the product buttons keep
            // whatever visibility the XAML gives them.
            if (_isAdmin)
            {
                btnAddTeam.Visibility = Visibility.Visible;
                btnEditTeam.Visibility = Visibility.Visible;
                btnDelTeam.Visibility = Visibility.Visible;
                btnAddInspector.Visibility = Visibility.Visible;
                btnEditInspector.Visibility = Visibility.Visible;
                btnDelInspector.Visibility = Visibility.Visible;
            }
            else
            {
                btnAddTeam.Visibility = Visibility.Collapsed;
                btnEditTeam.Visibility = Visibility.Collapsed;
                btnDelTeam.Visibility = Visibility.Collapsed;
                btnAddInspector.Visibility = Visibility.Collapsed;
                btnEditInspector.Visibility = Visibility.Collapsed;
                btnDelInspector.Visibility = Visibility.Collapsed;
                // Non-admins get the same view-only hint in both the team section and the
                // inspector section.
                txtTeamHint.Text = LanguageManager.Instance.GetString("Users_ViewOnlyHint");
                txtInspectorHint.Text = LanguageManager.Instance.GetString("Users_ViewOnlyHint");
            }
        }
        /// <summary>
        /// All three lists are queried again and the ItemsSource of each grid is replaced, so every
        /// successful change on this page appears after this call.
        /// </summary>
        public void Reload()
        {
            dgProducts.ItemsSource = db.GetAllProducts();
            var teams = db.GetAllTeams();
            // 非管理员查看班组时隐藏密码
            if (!_isAdmin)
            {
                // Masking overwrites Password on the TeamInfo objects from this query, and those
                // objects are the ones bound to the grid; the next Reload fetches fresh objects.
                foreach (var t in teams) t.Password = "******";
            }
            dgTeams.ItemsSource = teams;

            dgInspectors.ItemsSource = db.GetAllInspectors();
        }

        // ===== Products =====
        private ProductInfo SelProduct() => dgProducts.SelectedItem as ProductInfo;

        private void btnProdAdd_Click(object sender, RoutedEventArgs e)
        {
            // A null argument opens the window for a new item. The product is inserted only when
            // the dialog returns true and Product is non-null, so Cancel leaves the database
            // untouched.
            var w = new ProductEditWindow(null) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true && w.Product != null)
            {
                db.InsertProduct(w.Product);
                LogService.Log("产品", $"新增产品: {w.Product.ProductName}", "成功");
                Reload();
            }
        }
        private void btnProdEdit_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelProduct();
            if (sel == null) { Warn(LanguageManager.Instance.GetString("Msg_SelectProduct")); return; }
            // The selected grid object goes to the window, and whatever the window returns in
            // Product is passed to UpdateProduct.
            var w = new ProductEditWindow(sel) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true && w.Product != null)
            {
                db.UpdateProduct(w.Product);
                LogService.Log("产品", $"修改产品: {w.Product.ProductName}", "成功");
                Reload();
            }
        }
        private void btnProdDel_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelProduct();
            if (sel == null) { Warn(LanguageManager.Instance.GetString("Msg_SelectProduct")); return; }
            // The prompt text is formatted with the product name, and any answer other than Yes
            // returns before anything is deleted.
            if (MessageBox.Show(LanguageManager.Instance.F("Fmt_DelProductConfirm", sel.ProductName), LanguageManager.Instance.GetString("Msg_DeleteConfirm"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The row is deleted by Id, but sel is still the in-memory object, so its name can
            // still be logged afterwards.
            db.DeleteProduct(sel.Id);
            LogService.Log("产品", $"删除产品: {sel.ProductName}", "成功");
            Reload();
        }
        private void btnProdSpec_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelProduct();
            if (sel == null) { Warn(LanguageManager.Instance.GetString("Msg_SelectProductSpec")); return; }
            // The spec window receives db and does its own saving. The ShowDialog result is
            // ignored and no Reload follows.
            var w = new ProductSpecsWindow(db, sel) { Owner = Window.GetWindow(this) };
            w.ShowDialog();
        }
        /// <summary>
        /// Unlike the team and inspector grids, double-click editing of products is not limited to
        /// admins.
        /// </summary>
        private void dgProducts_DoubleClick(object sender, MouseButtonEventArgs e) => btnProdEdit_Click(sender, e);

        // ===== Teams =====
        private TeamInfo SelTeam() => dgTeams.SelectedItem as TeamInfo;

        private void btnTeamAdd_Click(object sender, RoutedEventArgs e)
        {
            var w = new TeamEditWindow(null) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true && w.Team != null)
            {
                db.InsertTeam(w.Team);
                LogService.Log("班组", $"新增班组: {w.Team.TeamName}", "成功");
                Reload();
            }
        }
        private void btnTeamEdit_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelTeam();
            if (sel == null) { Warn(LanguageManager.Instance.GetString("Msg_SelectTeam")); return; }
            var w = new TeamEditWindow(sel) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true && w.Team != null)
            {
                db.UpdateTeam(w.Team);
                LogService.Log("班组", $"修改班组: {w.Team.TeamName}", "成功");
                Reload();
            }
        }
        private void btnTeamDel_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelTeam();
            if (sel == null) { Warn(LanguageManager.Instance.GetString("Msg_SelectTeam")); return; }
            if (MessageBox.Show(LanguageManager.Instance.F("Fmt_DelTeamConfirm", sel.TeamName), LanguageManager.Instance.GetString("Msg_DeleteConfirm"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            db.DeleteTeam(sel.Id);
            LogService.Log("班组", $"删除班组: {sel.TeamName}", "成功");
            Reload();
        }
        /// <summary>
        /// Editing by double-click is allowed only for admins, which matches the hidden edit
        /// button.
        /// </summary>
        private void dgTeams_DoubleClick(object sender, MouseButtonEventArgs e) { if (_isAdmin) btnTeamEdit_Click(sender, e); }

        // ===== Inspectors =====
        private InspectorInfo SelInspector() => dgInspectors.SelectedItem as InspectorInfo;

        private void btnInspAdd_Click(object sender, RoutedEventArgs e)
        {
            var w = new InspectorEditWindow(null) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true && w.Inspector != null)
            {
                db.InsertInspector(w.Inspector);
                LogService.Log("检验员", $"新增检验员: {w.Inspector.Name}", "成功");
                Reload();
            }
        }
        private void btnInspEdit_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelInspector();
            if (sel == null) { Warn(LanguageManager.Instance.GetString("Msg_SelectInspector")); return; }
            var w = new InspectorEditWindow(sel) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true && w.Inspector != null)
            {
                db.UpdateInspector(w.Inspector);
                LogService.Log("检验员", $"修改检验员: {w.Inspector.Name}", "成功");
                Reload();
            }
        }
        private void btnInspDel_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelInspector();
            if (sel == null) { Warn(LanguageManager.Instance.GetString("Msg_SelectInspector")); return; }
            if (MessageBox.Show(LanguageManager.Instance.F("Fmt_DelInspectorConfirm", sel.Name), LanguageManager.Instance.GetString("Msg_DeleteConfirm"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            db.DeleteInspector(sel.Id);
            LogService.Log("检验员", $"删除检验员: {sel.Name}", "成功");
            Reload();
        }
        private void dgInspectors_DoubleClick(object sender, MouseButtonEventArgs e) { if (_isAdmin) btnInspEdit_Click(sender, e); }

        /// <summary>
        /// This is the shared information box shown when an action needs a selected row and none is
        /// selected.
        /// </summary>
        private static void Warn(string m) => MessageBox.Show(m, LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
