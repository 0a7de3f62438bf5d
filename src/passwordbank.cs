/*
 * Shows one user's password-bank registrations as a tree of PbStuff nodes under a single root
 * built by MakeStuff from PbClr's root folder, and edits them in place. Each edit (rename, delete,
 * move, new folder, import) is first made in the library through PbClr, then mirrored by hand in
 * the node collections, and then IsDirty is set. Apply writes the pending changes and Revert
 * cancels them. IsChangePossible makes the user choose one of these before leaving the page.
 * Routed commands are bound to this control and enabled from the current selection and from
 * whether an in-place edit box is active. Export writes PbClr's byte vector or plain XML, and
 * import reads either back into a RegistrationFolder that is copied under the root with names
 * adjusted.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.IO;
using PasswordBankClr;

namespace PasswordBankAsm
{
	/// <summary>
	/// Interaction logic for PasswordBank.xaml
	/// </summary>

	public partial class PasswordBank: UserControl, ControlCenter.IPage, INotifyPropertyChanged
	{
        /* interface to the unmanaged code of the PasswordBank */
        PbClr _pbclr;

        /* <Stuff> for populating the treeview */
        System.Collections.ObjectModel.ObservableCollection<ControlCenter.Stuff> _stuff;

        /* The root folder of the tree */
        PbStuff _root;

        /* was the previously selected stuff item: needed to restore the selection
         * when the page is reactivated.
         */
        PbStuff _wasSelected;

        /* custom routed commands */
        public static readonly ICommand RefreshCmd = new RoutedCommand("Refresh", typeof(PasswordBank));
        /// <summary>
        /// Like RefreshCmd, each of these is only a routed identity. RegisterCommands attaches the
        /// handlers to this control, so a command only acts when it is raised from an element
        /// inside the page.
        /// </summary>
        public static readonly ICommand ReplayCmd = new RoutedCommand("Replay", typeof(PasswordBank));
        public static readonly ICommand EditCmd = new RoutedCommand("Edit", typeof(PasswordBank));
        public static readonly ICommand RenameCmd = new RoutedCommand("Rename", typeof(PasswordBank));
        public static readonly ICommand DeleteCmd = new RoutedCommand("Delete", typeof(PasswordBank));
        public static readonly ICommand MoveUpCmd = new RoutedCommand("MoveUp", typeof(PasswordBank));
        public static readonly ICommand MoveDownCmd = new RoutedCommand("MoveDown", typeof(PasswordBank));
        public static readonly ICommand NewFolderCmd = new RoutedCommand("NewFolder", typeof(PasswordBank));
        public static readonly ICommand ExportCmd = new RoutedCommand("Export", typeof(PasswordBank));
        public static readonly ICommand ExportAllCmd = new RoutedCommand("ExportAll", typeof(PasswordBank));
        public static readonly ICommand ImportCmd = new RoutedCommand("Import", typeof(PasswordBank));
        public static readonly ICommand ApplyCmd = new RoutedCommand("Apply", typeof(PasswordBank));
        public static readonly ICommand RevertCmd = new RoutedCommand("Revert", typeof(PasswordBank));

        /* is the content of the list dirty: i.e. were there stuff modifications made since it was generated */
        bool _dirty;
        /// <summary>
        /// The setter raises PropertyChanged even when the value does not change. CanApply and
        /// CanRevert read this flag, and OnRefresh and IsChangePossible use it to decide whether to
        /// prompt before the tree is rebuilt or the page is left.
        /// </summary>
        public bool IsDirty
        {
            get { return _dirty;}
            set { _dirty = value; OnPropertyChanged("IsDirty");}
        }

        /* may folders be nested inside other folders */
        bool _allowNestedFolders;
        /// <summary>
        /// OnNewFolder reads this and creates folders only under the root while it is false.
        /// MoveStuff and MoveStuffToTarget read it to keep folders among their siblings. The
        /// constructor sets it to false.
        /// </summary>
        public bool AllowNestedFolders
        {
            get { return _allowNestedFolders;}
            set { _allowNestedFolders = value; OnPropertyChanged("AllowNestedFolders");}
        }

        /// <summary>
        /// The assignment to PbStuff._pbclr goes through the type name, so that field is shared by
        /// every PbStuff, and the page constructed last supplies its PbClr.
        /// </summary>
        public PasswordBank()
        {
            /* create the interface to the unmanaged PasswordBank */
            _pbclr = new PbClrImpl();
            /* this is so a PbStuff can check whether its verified property has changed or not */
            PbStuff._pbclr = _pbclr;

            // The skin path is read once, here. WebRegIcon, DlgRegIcon and FolderIcon have no
            // setter and raise no change notification, so these fields are filled before
            // InitializeComponent creates the markup that may bind to them.
            _webRegIcon = new BitmapImage(new Uri(ControlCenter.Skin.GetSkinPath() + "/Web.ico"));
            _dlgRegIcon = new BitmapImage(new Uri(ControlCenter.Skin.GetSkinPath() + "/Dialog.ico"));
            _folderIcon = VistaBridge.UI.StockIcons.Folder;

            AllowNestedFolders = false;
            InitializeComponent();

            // The bindings are added after InitializeComponent, because the handlers use treeView
            // and other named elements that the markup creates.
            RegisterCommands();
        }
        /// <summary>
        /// Opens the page's topic from the help file named by HelpProvider.HelpNamespace. A null
        /// parent gives the help window no owner control.
        /// </summary>
        private void OnHowto(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Help.ShowHelp(null, ControlCenter.HelpProvider.HelpNamespace, "passwordBank.html");
        }
        /// <summary>
        /// NewFolder, Import and Refresh get no CanExecute handler, so WPF treats them as always
        /// executable once bound. The other commands are enabled by their Can* handlers below.
        /// </summary>
        private void RegisterCommands()
        {
            this.CommandBindings.Add(new CommandBinding(ReplayCmd, OnReplay, CanReplay));
            this.CommandBindings.Add(new CommandBinding(EditCmd, OnEdit, CanEdit));
            this.CommandBindings.Add(new CommandBinding(RenameCmd, OnRename, CanRename));
            this.CommandBindings.Add(new CommandBinding(DeleteCmd, OnDelete, CanDelete));
            this.CommandBindings.Add(new CommandBinding(MoveUpCmd, OnMoveUp, CanMoveUp));
            this.CommandBindings.Add(new CommandBinding(MoveDownCmd, OnMoveDown, CanMoveDown));
            this.CommandBindings.Add(new CommandBinding(NewFolderCmd, OnNewFolder));
            this.CommandBindings.Add(new CommandBinding(ImportCmd, OnImport));
            this.CommandBindings.Add(new CommandBinding(ExportCmd, OnExport, CanExport));
            this.CommandBindings.Add(new CommandBinding(ExportAllCmd, OnExportAll, CanExportAll));
            this.CommandBindings.Add(new CommandBinding(ApplyCmd, OnApply, CanApply));
            this.CommandBindings.Add(new CommandBinding(RevertCmd, OnRevert, CanRevert));
            this.CommandBindings.Add(new CommandBinding(RefreshCmd, OnRefresh));
            // Refresh is reachable from F5 and Ctrl+R. These gestures belong to this control's
            // input bindings, so they only fire while keyboard focus is inside the page.
            this.InputBindings.Add(new InputBinding(RefreshCmd, new KeyGesture(Key.F5)));
            this.InputBindings.Add(new InputBinding(RefreshCmd, new KeyGesture(Key.R, ModifierKeys.Control)));

        }
        /// <summary>
        /// Finds the in-place edit box named registrationName inside the selected item's container
        /// and reports whether it is in edit mode. A null result counts as not editing. Most
        /// CanExecute handlers and OnKeyUp use this, so commands and keys stay inactive while a
        /// name is being typed.
        /// </summary>
        private bool IsSelectedBeingEdited()
        {
            ControlCenter.Controls.InPlaceEditBox ipe = ControlCenter.Controls.InPlaceEditBox.FindInTreeView(treeView, treeView.SelectedValue as PbStuff, "registrationName");
            return ipe != null && ipe.IsEditing;
        }
        /// <summary>
        /// If there are pending changes, only a Yes answer applies them. No and Cancel both leave
        /// IsDirty set, so the tree is rebuilt only when nothing was pending or the apply went
        /// through. Unlike IsChangePossible, No does not revert anything here. MakeStuff(true) also
        /// sets the passport again.
        /// </summary>
        private void OnRefresh(object sender, RoutedEventArgs e)
        {
            if (IsDirty && MessageBox.Show(Application.Current.MainWindow,
                ControlCenter.InfraTools.GetString("SavePageConirm"),
                ControlCenter.InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel) == MessageBoxResult.Yes)
            {
                Apply();
            }
            if (!IsDirty)
            {
                MakeStuff(true);
            }
        }
        /// <summary>
        /// The cast assumes a PbStuff is selected. CanReplay checks that, and OnDoubleClick reaches
        /// this handler through the same routed command.
        /// </summary>
        private void OnReplay(object sender, RoutedEventArgs e)
        {
            PbStuff stuff = (PbStuff) treeView.SelectedItem;
            _pbclr.LaunchRegistration(stuff._registration, 0);
        }
        /// <summary>
        /// Only a web registration can be replayed, so folders and dialog registrations leave the
        /// command disabled. Any exception while probing leaves CanExecute at its default, false,
        /// which disables the command.
        /// </summary>
        private void CanReplay(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                PbStuff stuff = treeView.SelectedItem as PbStuff;
                e.CanExecute = (stuff != null) && stuff.IsContainer == false && (stuff._registration is WebRegistration) && IsSelectedBeingEdited() == false;
            }
            catch (System.Exception)
            {}
        }
        /// <summary>
        /// For a folder, Edit falls back to renaming it in place. For a registration,
        /// IsChangePossible is asked with this page itself as the target, so a No answer keeps the
        /// user here instead of reverting. Yes applies and continues, and Cancel stops. A policy
        /// may also require the user to be verified again before the registration page opens.
        /// </summary>
        private void OnEdit(object sender, RoutedEventArgs e)
        {
            PbStuff stuff = (PbStuff)treeView.SelectedItem;
            if (stuff.IsContainer)
            {
                OnRename(sender, e);
                return;
            }
            ControlCenter.DataSource ds = (ControlCenter.DataSource) DataContext;
            object thisPage = this;

            /* Page change test? */
            if (IsChangePossible(ref thisPage) == false)
                return;

            // always verifify user if policy so states
            if (ControlCenter.InfraTools.GetUserPolicy("VerifyUserAlways") == 1 && ControlCenter.InfraTools.VerifyUser(ds.CurrentUserId) == false)
                return;

            // RegistrationStuff is assigned before CurrentPage switches, so the registration page
            // already holds the selected node when the switch happens.
            PasswordBankRegistration registrationPage = (PasswordBankRegistration) ds.GetPage("PasswordBankRegistration");
            registrationPage.RegistrationStuff = stuff;
            ds.CurrentPage = registrationPage;
        }
        /// <summary>
        /// Requiring a parent excludes the root node, which MakeStuff creates without one.
        /// CanRename and CanDelete use the same test.
        /// </summary>
        private void CanEdit(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                PbStuff stuff = treeView.SelectedItem as PbStuff;
                e.CanExecute = stuff != null && stuff.Parent != null && IsSelectedBeingEdited() == false;
            }
            catch (System.Exception)
            {}
        }
        /// <summary>
        /// Only starts the in-place edit of the selected node. The rename itself is done in
        /// OnRegistrationRenamed when the edit box's text changes. OnEdit and OnNewFolder also call
        /// this, relying on the node being selected already.
        /// </summary>
        private void OnRename(object sender, RoutedEventArgs e)
        {
            PbStuff stuff = (PbStuff)treeView.SelectedValue;
            ControlCenter.Controls.InPlaceEditBox ipe = ControlCenter.Controls.InPlaceEditBox.FindInTreeView(treeView, stuff, "registrationName");
            ipe.StartInPlaceEditing();
        }
        private void CanRename(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                PbStuff stuff = treeView.SelectedItem as PbStuff;
                e.CanExecute = (stuff != null && stuff.Parent != null && IsSelectedBeingEdited() == false);
            }
            catch (System.Exception)
            {}
        }
        /// <summary>
        /// Removes the node from the library first, then from the visible tree. Its library
        /// position is its index among the parent's subfolders or registrations, found by guid. A
        /// false result throws before the tree is touched, so the tree and the library do not drift
        /// apart on failure. The parent is selected afterwards.
        /// </summary>
        private void OnDelete(object sender, RoutedEventArgs e)
        {
            PbStuff stuff = (PbStuff)treeView.SelectedValue;
            PbStuff parentStuff = (PbStuff) stuff.Parent;
            bool success;

            if (stuff.IsContainer)
            {
                success = _pbclr.DeleteSubfolder(parentStuff._folder.mGuid, GetSubfolderIndex(parentStuff._folder, stuff._folder));
            }
            else
            {
                success = _pbclr.DeleteRegistration(parentStuff._folder.mGuid, GetRegistrationIndex(parentStuff._folder, stuff._registration));
            }
            if (!success)
                throw new Exception("del-failed-pbclr");

            // The node collections are kept in step by hand. The tree is only rebuilt from the
            // library when MakeStuff runs again.
            parentStuff.MoreStuff.Remove(stuff);

            IsDirty = true;

            // let the setting of the selected item happen after expanding or it won't work
            ExpandRecursively(treeView, true);
            SelectStuffWorker(_root, treeView, parentStuff);

            // Gives keyboard focus back to the tree, where the Delete and F2 key handling and the
            // refresh gestures act.
            ControlCenter.FocusHelper.Focus(treeView);
        }
        private void CanDelete(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                PbStuff stuff = treeView.SelectedItem as PbStuff;
                e.CanExecute = stuff != null && stuff.Parent != null && IsSelectedBeingEdited() == false;
            }
            catch (System.Exception)
            {}
        }
        /// <summary>
        /// Performs the move that CanMoveUp simulated with the same arguments. The node is then
        /// selected again, because FinalMoveStuff removes it from one collection and inserts it
        /// into another.
        /// </summary>
        private void OnMoveUp(object sender, RoutedEventArgs e)
        {
            PbStuff stuff = treeView.SelectedValue as PbStuff;
            MoveStuff(stuff, true /* moveUp */, false /* actual move*/);
            SelectStuff(stuff);
        }
        private void CanMoveUp(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // MoveStuff with simulation set runs the whole target search but skips
                // FinalMoveStuff. The button is therefore enabled when a real move would find a
                // destination.
                e.CanExecute = MoveStuff(treeView.SelectedItem as PbStuff, true /* moveUp */, true /* simulation */) && IsSelectedBeingEdited() == false;
            }
            catch (System.Exception)
            {}
        }
        private void OnMoveDown(object sender, RoutedEventArgs e)
        {
            PbStuff stuff = treeView.SelectedValue as PbStuff;
            MoveStuff(stuff, false /* moveUp */, false /* actual move */);
            SelectStuff(stuff);
        }
        private void CanMoveDown(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = MoveStuff(treeView.SelectedItem as PbStuff, false /* moveUp */, true /* simulation */) && IsSelectedBeingEdited() == false;
            }
            catch (System.Exception)
            {}
        }
        /// <summary>
        /// Chooses the parent for the new folder. This is the root when nothing is selected or
        /// nesting is off, the selected folder when nesting is on, or the folder that holds a
        /// selected registration. The folder gets a name made valid by PbClr, is created in the
        /// library and is added to the tree. Selection and an in-place rename follow.
        /// </summary>
        private void OnNewFolder(object sender, RoutedEventArgs e)
        {
            PbStuff stuff = treeView.SelectedValue as PbStuff;

            if (stuff == null || AllowNestedFolders == false)
            {
                stuff = _root;
            }
            if (!stuff.IsContainer)
            {
                stuff = (PbStuff) stuff.Parent;
            }

            // The index is the subfolder count, read before CreateSubfolder. MoreStuff lists
            // subfolders before registrations, so the new folder lands after the existing folders.
            // For example, a folder with 2 subfolders and 3 registrations gets it at index 2,
            // ahead of the registrations.
            int index = stuff._folder.mSubfolders.Count;
            string name = ControlCenter.InfraTools.GetString("PbNewFolder");

            // The name may be rewritten in place. The empty second argument marks that no existing
            // folder is being renamed; ForceAddFolder passes the current name in that position
            // only when it replaces a folder.
            _pbclr.GetValidSubfolderName(stuff._folder.mGuid, "", ref name);
            PbStuff newStuff = new PbStuff(_pbclr.CreateSubfolder(stuff._folder.mGuid, name));
            stuff.MoreStuff.Insert(index, newStuff);

            IsDirty = true;
            // The new folder must be selected before OnRename, which finds its edit box through
            // the selected value.
            SelectStuff(newStuff);
            OnRename(sender, e);
        }
        /// <summary>
        /// A selected registration exports its whole containing folder, not only itself.
        /// </summary>
        private void OnExport(object sender, RoutedEventArgs e)
        {
            PbStuff stuff = treeView.SelectedValue as PbStuff;
            if (!stuff.IsContainer)
            {
                stuff = (PbStuff) stuff.Parent;
            }

            DoExportTask(stuff);
        }
        /// <summary>
        /// Proposes the identified user's name as the file name, with each dot turned into an
        /// underscore (x.y becomes x_y). Filter index 1 writes the raw export and index 2 the XML
        /// export, so the entry order in the PbExportFilter string must match. Any other index
        /// writes nothing.
        /// </summary>
        private void DoExportTask(PbStuff exportRoot)
        {
            /* destination */
            ControlCenter.DataSource ds = (ControlCenter.DataSource) DataContext;
            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.FileName = ds.IdentifiedUser.UserIdentity.UserName.Replace('.', '_');
            dlg.Filter = ControlCenter.InfraTools.GetString("PbExportFilter");
            dlg.ValidateNames = true;
            dlg.FilterIndex = 1;

            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            if (dlg.FilterIndex == 1)
            {
                DoRawExport(dlg.FileName, exportRoot);
            }
            else if (dlg.FilterIndex == 2)
            {
                DoXmlExport(dlg.FileName, exportRoot);
            }
        }
        /// <summary>
        /// Asks for the export password, then writes the byte vector returned by
        /// ExportRegistrations as the entire file. FileMode.Create truncates an existing file of
        /// that name. Cancelling the password dialog writes nothing.
        /// </summary>
        private void DoRawExport(string fileName, PbStuff exportRoot)
        {
            /* perform the export */
            ControlCenter.PasswordDlg dlg = new ControlCenter.PasswordDlg(true, ControlCenter.InfraTools.GetString("PbExportPassword"));
            dlg.Owner = Application.Current.MainWindow;
            if (dlg.ShowDialog() != true)
                return;

            byte[] vector = _pbclr.ExportRegistrations(exportRoot._folder, dlg.Password, 0);

            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                BinaryWriter bw = new BinaryWriter(fs);
                bw.Write(vector);
            }
        }
        /// <summary>
        /// After the user accepts the warning, builds a document whose root element is
        /// PasswordBankRegistrations and lets the export root write itself into it. DoXmlImport
        /// later reads the first child of that element back as the top folder.
        /// </summary>
        private void DoXmlExport(string fileName, PbStuff exportRoot)
        {
            /* warn the user about the lack of security */
            if (MessageBox.Show(ControlCenter.InfraTools.GetString("PbExportWarning"), ControlCenter.InfraTools.GetString("DefaultCaption"), MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                return;

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + "<PasswordBankRegistrations></PasswordBankRegistrations>");
            exportRoot.XmlExport(doc, doc.DocumentElement);
            doc.Save(fileName);
        }
        /// <summary>
        /// A registration can be exported (its folder is what gets written), but a folder needs at
        /// least one child node.
        /// </summary>
        private void CanExport(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                PbStuff stuff = treeView.SelectedItem as PbStuff;
                e.CanExecute = stuff != null && IsSelectedBeingEdited() == false && (stuff.IsContainer == false || stuff.MoreStuff.Count > 0);
            }
            catch (System.Exception)
            {}
        }
        private void CanExportAll(object sender, CanExecuteRoutedEventArgs e)
        {
            // Export all needs at least one item under the root. The root is null until the
            // page's first activation builds the tree; until then there is nothing to export.
            e.CanExecute = _root != null && _root.MoreStuff.Count > 0;
        }
        private void OnExportAll(object sender, RoutedEventArgs e)
        {
            DoExportTask(_root);
        }

        /* Limit the count of each registration type, removing any that are exceeded */
        private void LimitFolderRegistrations(RegistrationFolder folder, int maxWebRegistrations, int maxDlgRegistrations)
        {
            /* at this level */
            ArrayList removals = new ArrayList();
            // Keeps the first maxWebRegistrations web and the first maxDlgRegistrations dialog
            // registrations in list order, and collects all the others for removal. Removal
            // happens after the loop because an ArrayList cannot change while it is enumerated.
            // For example, limits 1 and 0 on [web, dlg, web] keep the first web registration and
            // remove the other two.
            foreach (Registration r in folder.mRegistrations)
            {
                if (maxWebRegistrations > 0 && r is WebRegistration)
                {
                    maxWebRegistrations--;
                }
                else if (maxDlgRegistrations > 0 && r is DlgRegistration)
                {
                    maxDlgRegistrations--;
                }
                else
                {
                    removals.Add(r);
                }
            }
            foreach (Registration r in removals)
            {
                folder.mRegistrations.Remove(r);
            }

            /* and in subfolders */
            removals.Clear();
            // The quotas left after this level are ints passed by value, so each subfolder starts
            // from that same remainder. Sibling subfolders do not draw on a shared count. A
            // subfolder left with no registrations of its own is dropped, together with any
            // subfolders it holds.
            foreach (RegistrationFolder subfolder in folder.mSubfolders)
            {
                LimitFolderRegistrations(subfolder, maxWebRegistrations, maxDlgRegistrations);
                /* keep track of now empty folders to remove */
                if (subfolder.mRegistrations.Count == 0)
                {
                    removals.Add(subfolder);
                }
            }
            foreach (RegistrationFolder subfolder in removals)
            {
                folder.mSubfolders.Remove(subfolder);
            }
        }
        /* Recursively count the number of registrations of the selected types in the folder and its subfolders */
        private int CountRegistrations(RegistrationFolder folder, bool countWeb, bool countDlg)
        {
            int count = 0;
            // A null folder counts as zero. Registrations of a type not asked for, or of neither
            // type, add nothing.
            if (folder == null)
            {
                return count;
            }
            foreach (Registration r in folder.mRegistrations)
            {
                if (r is WebRegistration && countWeb)
                {
                    count++;
                }
                else if (r is DlgRegistration && countDlg)
                {
                    count++;
                }
            }
            foreach (RegistrationFolder subfolder in folder.mSubfolders)
            {
                count += CountRegistrations(subfolder, countWeb, countDlg);
            }

            return count;
        }
        /// <summary>
        /// Picks a file, then asks whether to keep the current items when any exist, and reads the
        /// file by the chosen format. It may empty the root, trims the import for an unlicensed
        /// identity, and copies everything under the root through the ForceAdd helpers so that
        /// clashing names are adjusted. Last, it rebuilds the tree without setting the passport
        /// again.
        /// </summary>
        private void OnImport(object sender, RoutedEventArgs e)
        {
            /* source */
            ControlCenter.DataSource ds = (ControlCenter.DataSource) DataContext;
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.FileName = ds.IdentifiedUser.UserIdentity.UserName.Replace('.', '_');
            dlg.Filter = ControlCenter.InfraTools.GetString("PbImportFilter");
            dlg.ValidateNames = true;
            dlg.FilterIndex = 1;

            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            /* replace the current registrations ? */
            MessageBoxResult replaceCurrent;
            // With an empty bank there is nothing to keep, so Yes is assumed. Only a No answer
            // leads to deleting the current top-level items below. Yes keeps them and adds the
            // import beside them.
            if (_root._folder.mSubfolders.Count > 0 || _root._folder.mRegistrations.Count > 0)
            {
                replaceCurrent = MessageBox.Show(ControlCenter.InfraTools.GetString("PbKeepRegistrations"), ControlCenter.InfraTools.GetString("DefaultCaption"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
            }
            else
            {
                replaceCurrent = MessageBoxResult.Yes;
            }
            if (replaceCurrent == MessageBoxResult.Cancel)
                return;

            RegistrationFolder srcFolder = null;
            try
            {
                // Filter index 3 decides by extension. A name ending in .xml, compared
                // case-sensitively, is read as XML, and anything else as the raw format.
                if (dlg.FilterIndex == 1)
                {
                    srcFolder = DoRawImport(dlg.FileName);
                }
                else if (dlg.FilterIndex == 2)
                {
                    srcFolder = DoXmlImport(dlg.FileName);
                }
                else if (dlg.FilterIndex == 3)
                {
                    if (dlg.FileName.EndsWith(".xml"))
                    {
                        srcFolder = DoXmlImport(dlg.FileName);
                    }
                    else
                    {
                        srcFolder = DoRawImport(dlg.FileName);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from reading or parsing ends here, for example a missing
                // attribute, a bad number or enum name, or an unknown class. srcFolder then stays
                // null and nothing in the bank is changed.
                MessageBox.Show(ControlCenter.InfraTools.GetString("PbImportFailed"), ControlCenter.InfraTools.GetString("DefaultCaption"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            if (srcFolder == null)
                return;

            if (replaceCurrent == MessageBoxResult.No)
            {
                // Each top-level node is deleted in the library by its index in the root folder.
                // After each deletion the root is refreshed from the library's root folder, before
                // the next index lookup. MakeStuff rebuilds the node tree afterwards.
                foreach (PbStuff currentStuff in _root.MoreStuff)
                {
                    PbStuff parentStuff = (PbStuff) currentStuff.Parent;
                    if (currentStuff.IsContainer)
                    {
                        _pbclr.DeleteSubfolder(parentStuff._folder.mGuid, GetSubfolderIndex(parentStuff._folder, currentStuff._folder));
                    }
                    else
                    {
                        _pbclr.DeleteRegistration(parentStuff._folder.mGuid, GetRegistrationIndex(parentStuff._folder, currentStuff._registration));
                    }
                    _root.RefreshPbClr(_pbclr.GetRootFolder());
                }
            }

            /* handle identity without license */
            if (!ds.IsValidLicense)
            {
                // For an identity without a valid license, web registrations are capped at what is
                // left of 3 after counting the web registrations already in the bank, and every
                // imported dialog registration is dropped. For example, 2 existing web
                // registrations leave room for 1, and 5 existing ones give Math.Max's floor of 0.
                LimitFolderRegistrations(srcFolder, Math.Max(0, 3 - CountRegistrations(_root._folder, true, false)), 0);
            }

            // Copied into the root folder's data rather than into the nodes. The nodes are then
            // rebuilt from the library by MakeStuff, with the passport left as it is.
            CopyImportedRegistrations(srcFolder, _root._folder);
            MakeStuff(false);
            SelectStuff(_root);

            IsDirty = true;
        }
        /// <summary>
        /// The reader skips comments, processing instructions and whitespace. Without that,
        /// ChildNodes[0] below could be an indentation text node instead of the top Folder element.
        /// A null XmlResolver keeps the reader from fetching external entities or DTDs named in the
        /// file.
        /// </summary>
        private RegistrationFolder DoXmlImport(string fileName)
        {
            /* don't resolve any external resources */
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            settings.IgnoreWhitespace = true;
            settings.XmlResolver = null;

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument(); 
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(fs, settings))
            {
                doc.Load(xmlReader);
            }

            // root node
            return XmlImportFolder(doc, doc.DocumentElement.ChildNodes[0]);
        }
        /// <summary>
        /// Builds a RegistrationFolder from a Folder element. The Name attribute is required. Child
        /// Folder and Registration elements are read recursively, and other children are ignored.
        /// </summary>
        public RegistrationFolder XmlImportFolder(System.Xml.XmlDocument doc, System.Xml.XmlNode node)
        {
            RegistrationFolder folder = new RegistrationFolder();

            folder.mName = node.Attributes["Name"].Value;
            // A fresh guid means ForceAddFolder finds no existing subfolder with it and adds the
            // folder instead of treating it as a replacement.
            folder.mGuid = Guid.NewGuid().ToString();
            folder.mSubfolders = new ArrayList();
            folder.mRegistrations = new ArrayList();

            foreach (System.Xml.XmlNode subNode in node.ChildNodes)
            {
                if (subNode.Name == "Folder")
                {
                    folder.mSubfolders.Add(XmlImportFolder(doc, subNode));
                }
                else if (subNode.Name == "Registration")
                {
                    folder.mRegistrations.Add(XmlImportRegistration(doc, subNode));
                }
            }
            return folder;
        }
        /// <summary>
        /// The Class attribute picks the concrete registration type and its required data element.
        /// Any value other than the two known class strings throws, which OnImport reports as a
        /// failed import. A missing attribute gives null from Attributes[...], so reading .Value
        /// throws; a malformed number, bool or enum name throws from its parse call.
        /// </summary>
        public Registration XmlImportRegistration(System.Xml.XmlDocument doc, System.Xml.XmlNode node)
        {
            string className = node.Attributes["Class"].Value;
            Registration registration;

            // registration class representative
            if (className == "CID_PwdBank::WebRegistration")
            {
                WebRegistration webRegistration = new WebRegistration();
                System.Xml.XmlNode subnode = GetSubnode(node, "WebRegistrationData");
                webRegistration.mFormName = subnode.Attributes["FormName"].Value;
                webRegistration.mFrameUrl = subnode.Attributes["FrameURL"].Value;
                webRegistration.mFrameSetUrl = subnode.Attributes["FrameSetURL"].Value;
                webRegistration.mFrameNumber = uint.Parse(subnode.Attributes["FrameNumber"].Value);
                webRegistration.mUrl = (FrameUsage)Enum.Parse(typeof (FrameUsage), subnode.Attributes["FrameUsage"].Value);
                webRegistration.mBrowser = subnode.Attributes["Browser"].Value;
                registration = webRegistration;
                registration.mType = RegType.WebRegistration;
            }
            else if (className == "CID_PwdBank::DlgRegistration")
            {
                DlgRegistration dlgRegistration = new DlgRegistration();
                System.Xml.XmlNode subnode = GetSubnode(node, "DialogRegistrationData");
                dlgRegistration.mCaption = subnode.Attributes["Caption"].Value;
                dlgRegistration.mStyle = uint.Parse(subnode.Attributes["Style"].Value);
                dlgRegistration.mExStyle = uint.Parse(subnode.Attributes["StyleEx"].Value);
                dlgRegistration.mWidth = uint.Parse(subnode.Attributes["Width"].Value);
                dlgRegistration.mHeight = uint.Parse(subnode.Attributes["Height"].Value);
                registration = dlgRegistration;
                registration.mType = RegType.DlgRegistration;
            }
            else
            {
                throw new System.Exception("bad-class");
            }

            /* common informative attributes */
            registration.mName = node.Attributes["Name"].Value;
            // A fresh guid makes ForceAddRegistration add the registration rather than update an
            // existing one.
            registration.mGuid = Guid.NewGuid().ToString();
            registration.mClass = className;
            registration.mAutoSubmit = (AutoSubmitType)Enum.Parse(typeof(AutoSubmitType), node.Attributes["AutoSubmit"].Value);
            registration.mIsLaunchable = bool.Parse(node.Attributes["IsLaunchable"].Value);
            registration.mIsVisible = bool.Parse(node.Attributes["IsInBiomenu"].Value);
            registration.mFlags = uint.Parse(node.Attributes["Flags"].Value);
            registration.mSubmitElementId = node.Attributes["SubmitElementId"].Value;
            registration.mSubmitX = uint.Parse(node.Attributes["SubmitX"].Value);
            registration.mSubmitY = uint.Parse(node.Attributes["SubmitY"].Value);

            /* the reg' fields */
            System.Xml.XmlNode fieldsSubnode = GetSubnode(node, "Fields");
            registration.mFields = new ArrayList();
            // Each child of Fields is one field element. Its data subelement follows the
            // registration's type and is required, while Options or SelectedItems is optional and
            // leaves an empty list when absent.
            foreach (System.Xml.XmlNode fieldNode in fieldsSubnode.ChildNodes)
            {
                RegistrationField regField = null;

                if (registration is WebRegistration)
                {
                    WebField webRegField = new WebField();
                    System.Xml.XmlNode subNode = GetSubnode(fieldNode, "WebFieldData");
                    webRegField.mOptions = new ArrayList();
                    System.Xml.XmlNode optionsNode = TryGetSubnode(subNode, "Options");
                    if (optionsNode != null)
                    {
                        foreach (System.Xml.XmlNode optionNode in optionsNode.ChildNodes)
                        {
                            WebOptionElement option = new WebOptionElement();
                            option.mName = optionNode.Attributes["Name"].Value;
                            option.mText = optionNode.Attributes["Text"].Value;
                            option.mSelected = bool.Parse(optionNode.Attributes["IsSelected"].Value);
                            webRegField.mOptions.Add(option);
                        }
                    }
                    regField = webRegField;
                }
                else if (registration is DlgRegistration)
                {
                    DlgField dlgRegField = new DlgField();
                    System.Xml.XmlNode subNode = GetSubnode(fieldNode, "DialogFieldData");
                    dlgRegField.mDlgCode = uint.Parse(subNode.Attributes["DlgCode"].Value);
                    System.Xml.XmlNode rectNode = GetSubnode(subNode, "Rect");
                    dlgRegField.mRect = new System.Drawing.Rectangle(int.Parse(rectNode.Attributes["Left"].Value), int.Parse(rectNode.Attributes["Top"].Value),
                        int.Parse(rectNode.Attributes["Width"].Value), int.Parse(rectNode.Attributes["Height"].Value));
                    dlgRegField.mSelectedItems = new ArrayList();
                    System.Xml.XmlNode selectedItemsNode = TryGetSubnode(subNode, "SelectedItems");
                    if (selectedItemsNode != null)
                    {
                        foreach (System.Xml.XmlNode selectedItemNode in selectedItemsNode.ChildNodes)
                        {
                            dlgRegField.mSelectedItems.Add(uint.Parse(selectedItemNode.Attributes["Index"].Value));
                        }
                    }
                    regField = dlgRegField;
                }
                // regField is never null here, because a registration that is neither web nor
                // dialog has already thrown above.
                regField.mFieldName = fieldNode.Attributes["Name"].Value;
                regField.mFieldText = fieldNode.Attributes["Text"].Value;
                regField.mChecked = (CheckBoxState)Enum.Parse(typeof(CheckBoxState), fieldNode.Attributes["Checked"].Value);
                regField.mFieldType = (FieldType)Enum.Parse(typeof(FieldType), fieldNode.Attributes["FieldType"].Value);
                // Parsed as uint, so a negative value fails the whole import. The mapping below
                // keeps 0 and 1 as they are and turns, for example, 7 into 0.
                uint cFieldId = uint.Parse(fieldNode.Attributes["CustomFieldId"].Value);
                // unknown custom field ids fall back to the default
                regField.mCustomFieldId = (CustomFieldType) (cFieldId < 2 ? cFieldId : 0);
                regField.mFillType = (FillType)Enum.Parse(typeof(FillType), fieldNode.Attributes["FillType"].Value);
                registration.mFields.Add(regField);
            }

            return registration;
        }

        /// <summary>
        /// Throws when the child element is missing, which turns an incomplete file into a failed
        /// import. Optional parts use TryGetSubnode instead.
        /// </summary>
        private static System.Xml.XmlNode GetSubnode(System.Xml.XmlNode node, string name)
        {
            System.Xml.XmlNode subnode = TryGetSubnode(node, name);
            if (subnode == null)
            {
                throw new System.Exception("node-not-found: " + name);
            }
            return subnode;
        }

        /// <summary>
        /// Searches only the direct children and returns the first one whose name matches, or null
        /// when none does.
        /// </summary>
        private static System.Xml.XmlNode TryGetSubnode(System.Xml.XmlNode node, string name)
        {
            foreach (System.Xml.XmlNode subnode in node.ChildNodes)
            {
                if (subnode.Name == name)
                    return subnode;
            }
            return null;
        }

        /// <summary>
        /// Reads the whole file into memory before asking for the password. A cancelled dialog
        /// returns null, and so does a failing ImportRegistrations, after showing the failure
        /// message here. OnImport's own catch therefore only sees exceptions from reading the file.
        /// </summary>
        private RegistrationFolder DoRawImport(string fileName)
        {
            byte[] vector;
            using (FileStream fs = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Read))
            {
                BinaryReader br = new BinaryReader(fs);
                vector = br.ReadBytes((int)fs.Length);
            }

            ControlCenter.PasswordDlg dlg = new ControlCenter.PasswordDlg(false, ControlCenter.InfraTools.GetString("PbImportPassword"));
            dlg.Owner = Application.Current.MainWindow;
            dlg.ShowDialog();
            
            // user cancelled
            if (dlg.DialogResult != true)
                return null;

            RegistrationFolder folder;
            try
            {
                // The password is checked only through this call. Any exception from it is treated
                // as a failed import.
                folder = _pbclr.ImportRegistrations(vector, dlg.Password);
            }
            catch (System.Exception)
            {
                MessageBox.Show(ControlCenter.InfraTools.GetString("PbImportFailed"), ControlCenter.InfraTools.GetString("DefaultCaption"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return null;
            }
            return folder;
        }
        /// <summary>
        /// Only the top level is handled item by item: registrations go through
        /// ForceAddRegistration and subfolders through ForceAddFolder. Index -1 appends. Only
        /// top-level names are checked and adjusted; subfolders are passed whole, with their
        /// contents.
        /// </summary>
        private void CopyImportedRegistrations(RegistrationFolder srcFolder, RegistrationFolder dstFolder)
        {
            foreach (Registration sourceRegistration in srcFolder.mRegistrations)
            {
                ForceAddRegistration(_pbclr, dstFolder, sourceRegistration, -1);
            }
            foreach (RegistrationFolder sourceFolder in srcFolder.mSubfolders)
            {
                ForceAddFolder(_pbclr, dstFolder, sourceFolder, -1);
            }
        }
        /// <summary>
        /// Writes the pending library changes, then runs the main window's automatic user export
        /// when that command allows it. Afterwards it clears IsDirty and selects the root. It
        /// returns true, which IsChangePossible passes on as permission to leave.
        /// </summary>
        private bool Apply()
        {
            _pbclr.WriteChanges();
            if (ControlCenter.MainWindow.AutoExportUser.CanExecute(null))
            {
                ControlCenter.MainWindow.AutoExportUser.Execute(null);
            }
            IsDirty = false;

            // let the setting of the selected item happen after expanding or it won't work
            ExpandRecursively(treeView, true);
            SelectStuffWorker(_root, treeView, _root);

            return true;
        }
        private void OnApply(object sender, RoutedEventArgs e)
        {
            Apply();
            ControlCenter.FocusHelper.Focus(treeView);
        }
        private void CanApply(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = IsDirty;
            }
            catch (System.Exception)
            {}
        }
        /// <summary>
        /// Discards the library changes but leaves the node tree as it is. OnRevert rebuilds the
        /// tree straight away, while after IsChangePossible the rebuild waits for the next
        /// activation through OnActivated.
        /// </summary>
        private bool Revert()
        {
            _pbclr.CancelChanges();
            IsDirty = false;
            return true;
        }
        /// <summary>
        /// The tree is rebuilt with the passport set again, because the nodes still show the
        /// discarded edits.
        /// </summary>
        private void OnRevert(object sender, RoutedEventArgs e)
        {
            Revert();
            MakeStuff(true);
        }
        private void CanRevert(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = IsDirty;
            }
            catch (System.Exception)
            {}
        }

        /* implementation of IPage */

		#region IPage Members
		public void LinkFired(byte number)
		{
		}

		/// <summary>
		/// Asked before the page is left, and by OnEdit with this page itself as the target.
		/// Without pending changes the change is allowed. Otherwise Yes applies and allows it, No
		/// reverts and allows it, and Cancel refuses. The page argument is only compared, never
		/// reassigned.
		/// </summary>
		public bool IsChangePossible(ref object page)
		{
            if (IsDirty)
            {
                switch (MessageBox.Show(Application.Current.MainWindow,
                    ControlCenter.InfraTools.GetString("SavePageConirm"),
                    ControlCenter.InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel))
                {
                    case MessageBoxResult.No:
                        // when the change request comes from this page itself, stay on it
                        if (page == this)
                            return false;
                        return Revert();
                    case MessageBoxResult.Yes:
                        return Apply();
                    case MessageBoxResult.Cancel:
                        return false;
                    default:
                        return false; // not reachable
                }
            }

            return true;
		}

        public virtual double GetMaxHeight()
        {
            /* GetMaxHeight is used to set the MaxHeight of the ViewFrame. The control is measured with unlimited space
             * so that it reports the maximum height it wants to be. */
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

            return DesiredSize.Height;
        }
        public virtual double GetMaxWidth()
        {
            /* GetMaxWidth is used to set the MaxWidth of the ViewFrame. The control is measured with unlimited space
             * so that it reports the maximum width it wants to be. */
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Width;
        }
        public virtual string GetId()
        {
            return "PbManage";
        }
        /// <summary>
        /// Builds the link text: each entry looks like /name|page id/ and entries are separated by
        /// \r, with two separators after the start page. The Applications entry appears only when
        /// that page will activate. Errors while building links are ignored. The tree is then
        /// rebuilt with the passport set again and fully expanded.
        /// </summary>
        public virtual void OnActivated(ControlCenter.IPage lastPage)
        {
            ControlCenter.DataSource ds = (ControlCenter.DataSource) DataContext;
            try
            {
                ds.Instructions = string.Empty;
                ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r\r/" + ds.GetPage("Identity").GetName() + "|Identity/\r/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r/" : "") + ds.GetPage("Settings").GetName() + "|Settings/\r/" + ds.GetPage("Help").GetName() + "|Help/";
            }
            catch (System.Exception)
            {}
            MakeStuff(true);
            ExpandRecursively(treeView, true);
        }
        public virtual Boolean WillActivate()
        {
            return true;
        }
        public virtual void CustomAction(string param)
        {
        }

        public virtual bool IsAvailable()
        {
            return true;
        }

        /// <summary>
        /// Each call creates a new presenter that hosts this same control.
        /// </summary>
        public ControlCenter.PagePresenter GetPresenter()
        {
            ControlCenter.PagePresenter pagePresenter = new ControlCenter.PagePresenter();
            pagePresenter.ChildPage = this;
            return pagePresenter;
        }

        /// <summary>
        /// Loads a new BitmapImage from the skin folder on every call. BeginInit and EndInit
        /// enclose the UriSource assignment, as BitmapImage requires.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource GetIcon()
        {
            BitmapImage imageSource = new BitmapImage();
            imageSource.BeginInit();
            imageSource.UriSource = new Uri(ControlCenter.Skin.GetSkinPath() + @"/capwdbam.png", UriKind.RelativeOrAbsolute);
            imageSource.EndInit();
            return imageSource;
        }

        public string GetName()
        {
            return ControlCenter.InfraTools.GetString("PbManageName");
        }

        public string GetDescription()
        {
            return ControlCenter.InfraTools.GetString("PbManageDescription");
        }

        /// <summary>
        /// Returns an array of ten null strings.
        /// </summary>
        public Array GetLinks()
        {
            return new string[10];
        }

        /// <summary>
        /// Must run before the page is used. DataContext supplies the DataSource that the handlers
        /// cast to, and the size subscription keeps MaxViewHeight current.
        /// </summary>
        public void Initialize(ControlCenter.DataSource ds)
        {
            DataContext = ds;
            ds.ViewSizeChanged += OnViewSizeChanged;
        }

        #endregion
        /* public properties */

        public System.Collections.ObjectModel.ObservableCollection<ControlCenter.Stuff> Stuff
        {
            // MakeStuff replaces the whole collection and raises PropertyChanged for this
            // property. Bindings must therefore read it through this property instead of keeping
            // the old collection.
            get
            {
                return _stuff;
            }
        }
        public BitmapSource FolderIcon
        {
            get
            {
                return _folderIcon;
            }
        }
        BitmapSource _webRegIcon;
        public BitmapSource WebRegIcon
        {
            get 
            {
                return _webRegIcon;
            }
        }
        BitmapSource _dlgRegIcon;
        public BitmapSource DlgRegIcon
        {
            get
            {
                return _dlgRegIcon;
            }
        }
        BitmapSource _folderIcon;

        /// <summary>
        /// Height left for the tree: the view height minus LayoutRoot's fixed rows and the legend's
        /// actual height. For example, a view of 600 with 120 fixed and a legend of 30 gives 450.
        /// It is only recomputed when OnLoaded or OnViewSizeChanged raises its change notification.
        /// </summary>
        public double MaxViewHeight
        {
            get
            {
                ControlCenter.DataSource ds = (ControlCenter.DataSource) DataContext;
                /* we return infinity instead of NaN if there's an error since the MaxHeight
                 * property chokes on NaN and only accepts Infinity */
                if (ds == null)
                    return Double.PositiveInfinity;

                return (ds.ViewSize.Height - ControlCenter.InfraTools.GetFixedGridHeight(LayoutRoot) - legend.ActualHeight);
            }
        }


        #region Event handlers for control events.
        /// <summary>
        /// The routed command runs without an explicit target, so WPF uses the element with
        /// keyboard focus and the call reaches this control's binding from inside the tree.
        /// </summary>
        private void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ReplayCmd.Execute(null);
        }
        /// <summary>
        /// Keys are ignored while a name is being edited, so Delete and F2 reach the edit box
        /// instead of deleting the node or restarting the rename. The Apps key only records that
        /// the next context menu comes from the keyboard.
        /// </summary>
        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (IsSelectedBeingEdited())
            {
                return;
            }
            if (e.Key == Key.Delete)
            {
                DeleteCmd.Execute(null);
            }
            else if (e.Key == Key.F2)
            {
                RenameCmd.Execute(null);
            }
            else if (e.Key == Key.Apps)
            {
                /* so we don't force a reselection of the selected stuff item */
                _cmInitiatedByKey = true;
            }
        }
        /// <summary>
        /// During an in-place edit, the numeric keypad + and - are handed to the edit box as text
        /// and marked handled. Otherwise a TreeViewItem would take them as expand and collapse
        /// before the box sees them.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Subtract || e.Key == Key.Add)
            {
                ControlCenter.Controls.InPlaceEditBox ipe = ControlCenter.Controls.InPlaceEditBox.FindInTreeView(treeView, treeView.SelectedValue as PbStuff, "registrationName");
                if (ipe != null && ipe.IsEditing)
                {
                    string text = "";
                    if (e.Key == Key.Add)
                    {
                        text = "+";
                    }
                    else if (e.Key == Key.Subtract)
                    {
                        text = "-";
                    }
                    ipe.ExtraInput(text);
                    e.Handled = true;
                }
            }
        }
        /// <summary>
        /// Set to true by the Apps key and back to false by a right-click. OnCmOpening uses it to
        /// choose between the selected item and the item under the mouse.
        /// </summary>
        bool _cmInitiatedByKey;
        private void OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _cmInitiatedByKey = false;
        }
        /// <summary>
        /// A keyboard-opened menu uses the selected item's container. A mouse-opened menu hit-tests
        /// the mouse position and walks up to the nearest TreeViewItem. When no item is found the
        /// menu is cancelled; otherwise that item is selected, so the menu's commands act on it.
        /// </summary>
        private void OnCmOpening(object sender, ContextMenuEventArgs e)
        {
            TreeViewItem clickedItem = null;
            if (_cmInitiatedByKey)
            {
                clickedItem = treeView.ItemContainerGenerator.ContainerFromItem(treeView.SelectedItem) as TreeViewItem;
            }
            else
            {
                Point p = Mouse.GetPosition(treeView);
                DependencyObject hitObject = treeView.InputHitTest(p) as DependencyObject;
                clickedItem = GetDependencyObjectFromVisualTree(hitObject, typeof(TreeViewItem)) as TreeViewItem;
            }
            if (clickedItem == null)
            {
                e.Handled = true;
                return;
            }
            clickedItem.IsSelected = true;
        }
        /// <summary>
        /// Runs on each text change of an edit box and returns early while the text still equals
        /// the node's name. The library proposes a valid name, and a changed proposal must be
        /// accepted in ProcessValidationResult, otherwise editing restarts. A folder is renamed by
        /// its index. A registration gets the new name on its object and is then updated as a
        /// whole.
        /// </summary>
        private void OnRegistrationRenamed(object sender, TextChangedEventArgs e)
        {
            ControlCenter.Controls.InPlaceEditBox ipe = sender as ControlCenter.Controls.InPlaceEditBox;
            PbStuff stuff = (PbStuff)ipe.FindItemInContainer();
            if (stuff.Name == ipe.Text)
                return;
            PbStuff parentStuff = (PbStuff)stuff.Parent;

            string newName = ipe.Text;

            if (stuff.IsContainer)
            {
                /* "adjust" desired name if necessary */
                PasswordBankClr.ValidationResult validation = _pbclr.GetValidSubfolderName(parentStuff._folder.mGuid, stuff.Name, ref newName);
                if (!ProcessValidationResult(validation, ipe, stuff.Name, newName))
                {
                    ipe.StartInPlaceEditing();
                    return;
                }

                /* Rename the folder inside the library */
                if (_pbclr.RenameSubfolder(parentStuff._folder.mGuid, GetSubfolderIndex(parentStuff._folder, stuff._folder), newName) == false)
                {
                    throw new Exception("ren-failed-pbclr");
                }
            }
            else
            {
                /* "adjust" desired name if necessary */
                PasswordBankClr.ValidationResult validation = _pbclr.GetValidRegistrationName(parentStuff._folder.mGuid, stuff._registration.mName, ref newName);
                if (!ProcessValidationResult(validation, ipe, stuff.Name, newName))
                {
                    ipe.StartInPlaceEditing();
                    return;
                }
                stuff._registration.mName = newName;

                /* Rename the registration inside the library */
                _pbclr.UpdateRegistration(parentStuff._folder.mGuid, GetRegistrationIndex(parentStuff._folder, stuff._registration), stuff._registration);
            }
            // The node's name is set before ipe.Text, so the TextChanged raised by that assignment
            // stops at the early equality check above.
            stuff.Name = newName;
            ipe.Text = newName;

            IsDirty = true;
        }

        /// <summary>
        /// NoChange means the wanted name was valid, so it is accepted without a message. Otherwise
        /// the user sees the reason and the proposed newName. Yes accepts it, while Cancel sets the
        /// box's RevertChange and No its CancelChange, and both of those return false. With a null
        /// box only the answer matters.
        /// </summary>
        public static bool ProcessValidationResult(PasswordBankClr.ValidationResult result, ControlCenter.Controls.InPlaceEditBox ipe, string oldName, string newName)
        {
            if (result == PasswordBankClr.ValidationResult.NoChange)
                return true;

            string text = ControlCenter.InfraTools.GetString("PbValidationFailed") + " ";
            switch (result)
            {
                case PasswordBankClr.ValidationResult.EmptyName:
                    text += ControlCenter.InfraTools.GetString("PbVfEmptyName");
                    break;
                case PasswordBankClr.ValidationResult.AlreadyExists:
                    text += String.Format(ControlCenter.InfraTools.GetString("PbVfAlreadyExists"), oldName);
                    break;
                case PasswordBankClr.ValidationResult.InvalidChars:
                    text += ControlCenter.InfraTools.GetString("PbVfBadChars");
                    break;
            }
            text = text + "\r\n" + String.Format(ControlCenter.InfraTools.GetString("PbVfAcceptProposed"), newName);

            MessageBoxResult answer = MessageBox.Show(text,
                                                      ControlCenter.InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel,
                                                      MessageBoxImage.Hand);

            /* if the user called us from inside an inPlaceEditBox control then set its "cancel change" flag */
            if (ipe != null)
            {
                if (answer == MessageBoxResult.Cancel)
                {
                    ipe.RevertChange = true;
                }
                else if (answer == MessageBoxResult.No)
                {
                    ipe.CancelChange = true;
                }
            }
            return answer == MessageBoxResult.Yes;
        }
        /// <summary>
        /// Drag and drop supplies the new parent and index directly, so MoveStuff's target search
        /// is skipped, and the event is marked as handled.
        /// </summary>
        private void OnDropStuffMovement(object sender, ControlCenter.EnhancedTree.DropStuffMovementEventArgs e)
        {
            FinalMoveStuff((PbStuff)e.MovedStuff, (PbStuff)e.TargetStuff, e.TargetIndex);
            e.MovementHandled = true;
        }
        /// <summary>
        /// Tracks every selection so that MakeStuff can restore it by name after a rebuild.
        /// </summary>
        private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            _wasSelected = treeView.SelectedItem as PbStuff;
        }
        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            ControlCenter.FocusHelper.Focus(treeView);
        }
        /// <summary>
        /// MaxViewHeight depends on the legend's ActualHeight, which is known once the control has
        /// loaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            OnPropertyChanged("MaxViewHeight");
        }
        private void OnViewSizeChanged(Object sender, SizeChangedEventArgs e)
        {
            OnPropertyChanged("MaxViewHeight");
        }
        #endregion

        #region -- Additional Class Methods ----


        /* return an index to a registration inside a folder */
        static public uint GetRegistrationIndex(RegistrationFolder folder, Registration registration)
        {
            // Compares guids, not references, so a different object with the same guid matches.
            // The result is the position that PbClr's index-based calls expect. Throws when no
            // registration has that guid.
            uint index = 0;
            foreach (Registration r in folder.mRegistrations)
            {
                if (r.mGuid == registration.mGuid)
                    return index;
                index++;
            }
            throw new System.Exception("reg-not-found");
        }

        static public uint GetSubfolderIndex(RegistrationFolder folder, RegistrationFolder subfolder)
        {
            // Same guid-based lookup as GetRegistrationIndex, over the subfolders. Throws when the
            // guid is absent.
            uint index = 0;
            foreach (RegistrationFolder f in folder.mSubfolders)
            {
                if (f.mGuid == subfolder.mGuid)
                    return index;
                index++;
            }
            throw new System.Exception("subf-not-found");
        }

        /* an add operation that doesn't fail because a name already exists */
        static public string ForceAddRegistration(PbClr pbclr, RegistrationFolder folder, Registration registration, int index)
        {
            /* does a registration with this guid belong to this folder? */
            bool replaceRegistration = false;
            // If the folder already holds a registration with this guid, it is updated in place;
            // otherwise it is added at the end. In both cases the name is first made valid, and
            // the current name is passed only on update. The possibly adjusted name is written
            // back to the object and returned.
            foreach (Registration r in folder.mRegistrations)
            {
                if (r.mGuid == registration.mGuid)
                {
                    replaceRegistration = true;
                    break;
                }
            }

            /* "adjust" desired name if necessary */
            string newName = registration.mName;
            pbclr.GetValidRegistrationName(folder.mGuid, replaceRegistration ? registration.mName : "", ref newName);
            registration.mName = newName;

            /* Add/Replace the registration inside the library */
            bool success;
            // from is the registration's current position, or the count read before
            // AddRegistration for a new one, so MoveRegistration can carry it to index. For
            // example, adding to a folder with 3 registrations with index 0 moves it from 3 to 0.
            // Index -1 skips the move.
            uint from;
            if (replaceRegistration)
            {
                from = GetRegistrationIndex(folder, registration);
                success = pbclr.UpdateRegistration(folder.mGuid, from, registration);
            }
            else
            {
                from = (uint)folder.mRegistrations.Count;
                success = pbclr.AddRegistration(folder.mGuid, registration);
            }
            if (!success)
            {
                throw new System.Exception("cant-add-reg");
            }

            /* move to the desired index, if any */
            if (index != -1)
            {
                if (!pbclr.MoveRegistration(folder.mGuid, from, (uint)index))
                {
                    throw new System.Exception("cant-mov-reg");
                }
            }

            return newName;
        }

        /* a move operation that doesn't fail because a name already exists in the destination folder */
        static public string ForceMoveRegistration(PbClr pbclr, RegistrationFolder srcFolder, Registration registration, RegistrationFolder dstFolder, int dstIndex)
        {
            /* remove from the source folder */
            if (srcFolder.mGuid != dstFolder.mGuid)
            {
                // Within one folder nothing is deleted: the guid is still present, so
                // ForceAddRegistration updates the registration and moves it to dstIndex. Across
                // folders it is deleted from the source first.
                if (!pbclr.DeleteRegistration(srcFolder.mGuid, GetRegistrationIndex(srcFolder, registration)))
                {
                    throw new System.Exception("cant-del-reg");
                }
            }

            /* add our way */
            return ForceAddRegistration(pbclr, dstFolder, registration, dstIndex);
        }

        /* an add operation that doesn't fail because a name already exists */
        static public string ForceAddFolder(PbClr pbclr, RegistrationFolder parentFolder, RegistrationFolder folder, int index)
        {
            /* does a subfolder with this guid exist in the parent folder */
            bool replaceSubfolder = false;
            // Mirrors ForceAddRegistration for subfolders, except that an existing subfolder is
            // not written to the library. Only its name is checked, the adjusted name is set on
            // the object, and the optional move follows.
            foreach (RegistrationFolder f in parentFolder.mSubfolders)
            {
                if (f.mGuid == folder.mGuid)
                {
                    replaceSubfolder = true;
                    break;
                }
            }

            /* "adjust" desired name if necessary */
            string newName = folder.mName;
            pbclr.GetValidSubfolderName(parentFolder.mGuid, replaceSubfolder ? folder.mName : "", ref newName);
            folder.mName = newName;

            /* Add the subfolder inside the library */
            uint from;
            bool success;
            // For a new subfolder, from is the count before AddSubfolder, the append position that
            // MoveSubfolder starts from.
            if (replaceSubfolder)
            {
                from = GetSubfolderIndex(parentFolder, folder);
                success = true;/* nothing to do here -- we were just checking for the name */
            }
            else
            {
                from = (uint)parentFolder.mSubfolders.Count;
                success = pbclr.AddSubfolder(parentFolder.mGuid, folder);
            }
            if (!success)
            {
                throw new System.Exception("cant-add-fold");
            }

            /* move to the desired index, if any */
            if (index != -1)
            {
                if (!pbclr.MoveSubfolder(parentFolder.mGuid, from, (uint)index))
                {
                    throw new System.Exception("cant-mov-fold");
                }
            }

            return newName;
        }
        /// <summary>
        /// Walks up the visual tree from startObject until it meets an instance of type. A null
        /// start, or reaching the top without a match, returns null.
        /// </summary>
        private DependencyObject GetDependencyObjectFromVisualTree(DependencyObject startObject, Type type)
        {
            DependencyObject parent = startObject;
            while (parent != null)
            {
                if (type.IsInstanceOfType(parent))
                {
                    break;
                }
                else
                {
                    parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                }
            }
            return parent;
        }

        /// <summary>
        /// Item containers exist only for expanded, laid-out items, so the tree is expanded before
        /// the search.
        /// </summary>
        private void SelectStuff(PbStuff stuffToSelect)
        {
            ExpandRecursively(treeView, true);
            SelectStuffWorker(_root, treeView, stuffToSelect);
        }
        /// <summary>
        /// Walks the node tree and the container tree in step. level is the ItemsControl holding
        /// startNode's container, and that container becomes the level for startNode's children. A
        /// null level ends the branch. A match returns true even if its container is missing, which
        /// ends the whole search.
        /// </summary>
        private static bool SelectStuffWorker(PbStuff startNode, ItemsControl level, PbStuff stuffToSelect)
        {
            if (level == null)
                return false;
            TreeViewItem item = level.ItemContainerGenerator.ContainerFromItem(startNode) as TreeViewItem;

            if (startNode == stuffToSelect)
            {
                if (item != null)
                    item.IsSelected = true;
                return true;
            }
            foreach (PbStuff currentItem in startNode.MoreStuff)
            {
                if (SelectStuffWorker(currentItem, item, stuffToSelect))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Depth-first, starting with the node itself. It returns the first node whose Name
        /// matches, so with equal names in different folders the first in tree order wins.
        /// </summary>
        private static PbStuff FindNameWorker(PbStuff stuff, string name)
        {
            if (stuff == null)
                return null;
            if (stuff.Name == name)
                return stuff;
            foreach (PbStuff child in stuff.MoreStuff)
            {
                PbStuff found = FindNameWorker(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /* expand or collapse the whole tree; done twice so newly generated containers are handled too */
        private static void ExpandRecursively(ItemsControl itemsControl, bool expand)
        {
            for (int loop=0; loop < 2; loop++)
            {
                ItemContainerGenerator generator = itemsControl.ItemContainerGenerator;
                // children first, from last to first
                for (int i = itemsControl.Items.Count - 1; i >= 0; i--)
                {
                    ItemsControl child = generator.ContainerFromIndex(i) as ItemsControl;
                    if (child != null)
                    {
                        ExpandRecursively(child, expand);
                    }
                }
                TreeViewItem item = itemsControl as TreeViewItem;
                if (item != null)
                {
                    item.IsExpanded = expand;
                }
                // UpdateLayout makes the generators create containers for items that have just
                // been expanded, so the second pass can reach them.
                itemsControl.UpdateLayout();
            }
        }


        /// <summary>
        /// Rebuilds the node tree from scratch from PbClr's root folder and publishes it as Stuff.
        /// With setPassport, PbClr is first told whose bank to show: zero for the user the bio
        /// frame currently identifies, otherwise that user's passport. The previous selection is
        /// restored by name, falling back to the root.
        /// </summary>
        private void MakeStuff(bool setPassport)
        {
            /* we want to keep track of the selected node */
            string wasSelected = _wasSelected != null ? _wasSelected.Name : null;

            ControlCenter.DataSource ds = (ControlCenter.DataSource) DataContext;
 
            /* tell the PbClr whose registrations are to be shown */
            QlClr.BioFrame bioframe = QlClr.BioFrame.GetBioFrame();
            if (setPassport == true)
            {
                /* the current identified user needs no passport of its own */
                if (bioframe.CurrentIdentifiedUser != null && bioframe.CurrentIdentifiedUser.UserIdentity == ds.IdentifiedUser.UserIdentity)
                {
                    _pbclr.SetPassport(IntPtr.Zero);
                }
                else
                {
                    _pbclr.SetPassport(ds.IdentifiedUser.GetPassport());
                }
            }

            _stuff = new System.Collections.ObjectModel.ObservableCollection<ControlCenter.Stuff>();

            /* make the tree 'from scratch' */
            _root = new PbStuff(_pbclr.GetRootFolder());
            _root.Name = ControlCenter.InfraTools.GetString("PbRootFolder");

            _stuff.Add(_root);

            OnPropertyChanged("Stuff");

            // UpdateLayout generates the root's container, so the edit box and the selection below
            // can be found in it.
            treeView.UpdateLayout();

            /* the root folder is not renamed by clicking it */
            ControlCenter.Controls.InPlaceEditBox ipe = ControlCenter.Controls.InPlaceEditBox.FindInTreeView(treeView, _root, "registrationName");
            if (ipe != null)
            {
                ipe.ShouldEditOnSecondClick = false;
            }

            if (wasSelected != null)
            {
                // The rebuilt tree holds new PbStuff objects, so the old selection can only be
                // matched by name.
                PbStuff selectNode = FindNameWorker(_root, wasSelected);
                if (selectNode != null)
                {
                    _wasSelected = selectNode;
                }
            }

            SelectStuffWorker(_root, treeView, _wasSelected ?? _root);
        }

        /// <summary>
        /// Steps through the list returned by _root.GetLinearizedTree(stuff). Up targets the
        /// previous entry and down the next one. The root at index 0 can neither move nor be
        /// passed, and a target equal to stuff's own parent is skipped one step further up. With
        /// simulation set, the answer is returned without changing anything.
        /// </summary>
        private bool MoveStuff(PbStuff stuff, bool up, bool simulation)
        {
            if (stuff == null || _root == null)
                return false;

            /* move along the linearized tree */
            ArrayList linStuffs = _root.GetLinearizedTree(stuff);
            int stuffIndex = linStuffs.IndexOf(stuff);
            if (stuffIndex <= 0)
            {
                /* stuff may not move if
                 * 1. it's not in the tree
                 * 2. it is the root */
                return false;
            }

            int count = linStuffs.Count;
            int nextIndex = up ? stuffIndex - 1 : stuffIndex + 1;
            if (nextIndex == 0)
            {
                /* 1. upper brother is the root */
                return false;
            }
            // Past the end, stuff leaves the last entry's folder for the grandparent, right after
            // that folder. For example, with the list [root, A, A/x] and A/x moving down,
            // nextIndex 3 equals the count, so A/x goes into root at A's index + 1. A last entry
            // whose parent is the root cannot go further.
            if (nextIndex == count)
            {
                PbStuff last = (PbStuff) linStuffs[count - 1];
                if (last.Parent == null)
                {
                    return false;
                }
                if (last.Parent.Parent == null)
                {
                    return false;
                }
                /* past the end: move out of the last folder into its parent */
                if (!simulation)
                {
                    PbStuff newParent = (PbStuff) last.Parent.Parent;
                    FinalMoveStuff(stuff, newParent, newParent.MoreStuff.IndexOf(last.Parent) + 1);
                }
                return true;
            }
            
            /* skip the own parent */
            PbStuff target = (PbStuff) linStuffs[nextIndex];
            // Only moving up can reach the parent this way. If the parent is at index 1, nothing
            // lies above it but the root, so the move is refused.
            if (target == stuff.Parent)
            {
                if (--nextIndex == 0)
                {
                    return false;
                }
                target = (PbStuff) linStuffs[nextIndex];
            }

            /* without nested folders a folder may only pass its siblings */
            while (!AllowNestedFolders && stuff.IsContainer && stuff.Parent != target.Parent)
            {
                if (up)
                    nextIndex--;
                else
                    nextIndex++;

                if (nextIndex == 0 || nextIndex == count)
                {
                    return false;
                }
                target = (PbStuff) linStuffs[nextIndex];
            }

            return MoveStuffToTarget(stuff, target, up, simulation);
        }

        /* move stuff next to or into the target; in a simulation only check whether the move may succeed */
        private bool MoveStuffToTarget(PbStuff stuff, PbStuff target, bool up, bool simulation)
        {
            // Three cases. A folder never lands on a registration. A target folder receives a
            // registration, or a folder when nesting is allowed, at the very end when moving up
            // and right after its subfolders when moving down. Otherwise stuff goes into the
            // target's parent, next to the target.
            int targetIndex;

            /* moving into the own parent changes nothing */
            if (target == stuff.Parent)
            {
                return false;
            }

            /* our homebrew drop&drop method... it only allows these (wanted) operations */
            if (stuff.IsContainer && target.IsContainer == false)
            {
                return false;
            }
            else if (target.IsContainer && (stuff.IsContainer == false || AllowNestedFolders == true))
            {
                // For example, a registration moving down into a folder with 2 subfolders and 1
                // registration gets index 2, first among that folder's registrations.
                targetIndex = up ? target.MoreStuff.Count : target._folder.mSubfolders.Count;
            }
            else
            {
                PbStuff newParent = (PbStuff) target.Parent;
                // Within the same parent, stuff takes the target's index moving up and one past it
                // moving down. Coming from another folder, it takes the end of the list when
                // moving up and the target's own index when moving down.
                targetIndex = (newParent == stuff.Parent) ? newParent.MoreStuff.IndexOf(target) : (up ? newParent.MoreStuff.Count : newParent.MoreStuff.IndexOf(target));
                target = newParent;
                if (!up && newParent == stuff.Parent)
                {
                    targetIndex++;
                }
            }

            /* it's almost certain the stuff will move now */
            if (!simulation)
                FinalMoveStuff(stuff, target, targetIndex);
            
            return true;
        }
        private void FinalMoveStuff(PbStuff stuff, PbStuff target, int targetIndex)
        {
            // targetIndex counts positions in the target's list before stuff is removed. Within
            // the same parent, an index past stuff's own position drops by one because removing
            // stuff shifts the later items. For example, moving item 1 to index 3 in one list ends
            // at index 2.
            PbStuff srcParent = (PbStuff)stuff.Parent;
            int srcIndex = srcParent.MoreStuff.IndexOf(stuff);
            if (srcParent == target && srcIndex < targetIndex)
            {
                targetIndex--;
            }

            if (stuff.IsContainer)
            {
                _pbclr.MoveSubfolder(srcParent._folder.mGuid, GetSubfolderIndex(srcParent._folder, stuff._folder), (uint)targetIndex);
            }
            else
            {
                // MoreStuff lists subfolders before registrations, so the registration index is
                // the node index minus the subfolder count. For example, a target with 2 folders
                // and targetIndex 3 gives registration index 1.
                int newTargetIndex = targetIndex - target._folder.mSubfolders.Count;
                ForceMoveRegistration(_pbclr, srcParent._folder, stuff._registration, target._folder, newTargetIndex);
            }

            srcParent.MoreStuff.Remove(stuff);
            target.MoreStuff.Insert(targetIndex, stuff);

            /* the name may have been adjusted while moving */
            stuff.Name = stuff.IsContainer ? stuff._folder.mName : stuff._registration.mName;

            IsDirty = true;
        }
        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies nothing and raises PropertyChanged for the given name. The null check skips
        /// raising when no handler is attached.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
