/* Stand-in for the "Control Center" host application (assembly ctlcntrv), which loads the pages
 * and is not here. It holds only what the pages and the example call, doing just enough of the
 * host's work for the pages' jobs to run through it. */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ControlCenter
{
    /* what the host asks of each page it shows */
    public interface IPage
    {
        void LinkFired(byte number);
        bool IsChangePossible(ref object page);
        double GetMaxHeight();
        double GetMaxWidth();
        string GetId();
        void OnActivated(IPage lastPage);
        bool WillActivate();
        void CustomAction(string param);
        bool IsAvailable();
        PagePresenter GetPresenter();
        BitmapSource GetIcon();
        string GetName();
        string GetDescription();
        Array GetLinks();
        void Initialize(DataSource ds);
    }

    /* an item of a page's tree; it has no WPF base so that it loads without WPF */
    public class Stuff : INotifyPropertyChanged
    {
        string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }

        public bool IsContainer { get; private set; }
        public Stuff Parent { get; private set; }
        public ObservableCollection<Stuff> MoreStuff { get; private set; }

        public Stuff(bool isContainer)
        {
            IsContainer = isContainer;
            MoreStuff = new ObservableCollection<Stuff>();
            // whatever is put into MoreStuff now belongs to this item
            MoreStuff.CollectionChanged += (sender, e) =>
            {
                if (e.NewItems != null)
                {
                    foreach (Stuff item in e.NewItems)
                    {
                        item.Parent = this;
                    }
                }
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }

    /* what the host shares with its pages: the identified user, the view and the pages themselves */
    public class DataSource : INotifyPropertyChanged
    {
        readonly List<IPage> _pages = new List<IPage>();

        public DataSource(QlClr.IdentifiedUser user)
        {
            IdentifiedUser = user;
        }

        public QlClr.IdentifiedUser IdentifiedUser { get; private set; }
        public string CurrentUserId
        {
            get { return IdentifiedUser.UserIdentity.UserName; }
        }

        /* the host does not license this identity: imports keep the unlicensed limit */
        public bool IsValidLicense
        {
            get { return false; }
        }

        string _instructions;
        public string Instructions
        {
            get { return _instructions; }
            set { _instructions = value; OnPropertyChanged("Instructions"); }
        }
        string _links;
        public string Links
        {
            get { return _links; }
            set { _links = value; OnPropertyChanged("Links"); }
        }

        /* the size of the area the pages are shown in, fed from the host window */
        public Size ViewSize { get; private set; }
        public event SizeChangedEventHandler ViewSizeChanged;
        public void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ViewSize = e.NewSize;
            if (ViewSizeChanged != null)
                ViewSizeChanged(sender, e);
        }

        public void AddPage(IPage page)
        {
            _pages.Add(page);
            page.Initialize(this);
        }
        public IPage GetPage(string id)
        {
            return _pages.Find(page => page.GetId() == id);
        }

        IPage _currentPage;
        public IPage CurrentPage
        {
            get { return _currentPage; }
            set
            {
                object page = value;
                // the page being left may keep the user on it
                if (_currentPage != null && !_currentPage.IsChangePossible(ref page))
                    return;
                IPage lastPage = _currentPage;
                _currentPage = value;
                // shown first, so that the page lays out its tree when it is activated
                OnPropertyChanged("CurrentPage");
                value.OnActivated(lastPage);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }

    public static class InfraTools
    {
        static readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            { "Caption", "Control Center" },
            { "DefaultCaption", "Control Center" },
            { "SavePageConirm", "Do you want to save your changes?" },
            { "PbManageName", "Password Bank" },
            { "PbManageDescription", "Manage your web and dialog registrations." },
            { "PbRegistrationName", "Registration" },
            { "PbRegistrationDescription", "Edit the fields of a registration." },
            { "PbRootFolder", "Registrations" },
            { "PbNewFolder", "New folder" },
            // export: 1 raw, 2 XML; import: 1 raw, 2 XML, 3 either
            { "PbExportFilter", "Password Bank files (*.pbk)|*.pbk|XML files (*.xml)|*.xml" },
            { "PbImportFilter", "Password Bank files (*.pbk)|*.pbk|XML files (*.xml)|*.xml|All registration files (*.pbk;*.xml)|*.pbk;*.xml" },
            { "PbExportPassword", "Choose a password for the exported file:" },
            { "PbImportPassword", "Enter the password of the file:" },
            { "PbExportWarning", "An XML file is not encrypted: anyone who can read it sees your passwords. Continue?" },
            { "PbKeepRegistrations", "Keep your current registrations? Yes adds the imported ones, No replaces them." },
            { "PbImportFailed", "The file could not be imported." },
            { "PbValidationFailed", "The name cannot be used." },
            { "PbVfEmptyName", "It is empty." },
            { "PbVfAlreadyExists", "An item with that name already exists (renaming \"{0}\")." },
            { "PbVfBadChars", "It contains one of \\ / : * ? \" < > |." },
            { "PbVfAcceptProposed", "Use \"{0}\" instead?" },
        };

        public static string GetString(string key)
        {
            return _strings[key];
        }
        /* the stand-in host sets no user policies */
        public static int GetUserPolicy(string name)
        {
            return 0;
        }
        /* there is no biometric device here, so no user can be verified */
        public static bool VerifyUser(string userId)
        {
            return false;
        }
        /* the height taken by the grid's rows that are not star-sized */
        public static double GetFixedGridHeight(Grid grid)
        {
            double height = 0;
            foreach (RowDefinition row in grid.RowDefinitions)
            {
                if (!row.Height.IsStar)
                    height += row.ActualHeight;
            }
            return height;
        }
    }

    public static class Skin
    {
        /* the folder of the host's images, beside ctlcntrv.dll */
        public static string GetSkinPath()
        {
            return Path.Combine(Path.GetDirectoryName(typeof(Skin).Assembly.Location), "Skin");
        }
    }

    public static class HelpProvider
    {
        public static string HelpNamespace
        {
            get { return Path.Combine(Skin.GetSkinPath(), "help.html"); }
        }
    }

    public static class FocusHelper
    {
        /* focus once the element can take it: it may only just have been shown */
        public static void Focus(UIElement element)
        {
            element.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => element.Focus()));
        }
    }

    public class PagePresenter : ContentControl
    {
        public IPage ChildPage
        {
            get { return (IPage) Content; }
            set { Content = value; }
        }
    }

    public static class MainWindow
    {
        /* nothing in the stand-in binds this command, so it can never execute */
        public static readonly ICommand AutoExportUser = new RoutedCommand("AutoExportUser", typeof(MainWindow));
    }
}
