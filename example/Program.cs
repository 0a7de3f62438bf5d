/* Plays the host's part: it creates the pages, hands them a DataSource for the current identified
 * user and shows the Password Bank page in a window. WPF runs on Windows only. */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PasswordBankAsm;

namespace PasswordBankExample
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application app = new Application();
            // the page's tree items are based on this style of the host's
            app.Resources.Add("QlEnhTreeViewItemStyle", new Style(typeof(TreeViewItem)));

            ControlCenter.DataSource ds = new ControlCenter.DataSource(QlClr.BioFrame.GetBioFrame().CurrentIdentifiedUser);
            ds.AddPage(new PasswordBank());
            ds.AddPage(new PasswordBankRegistration());

            ContentControl view = new ContentControl();
            view.SetBinding(ContentControl.ContentProperty, new Binding("CurrentPage") { Source = ds });
            view.SizeChanged += ds.OnViewSizeChanged;

            Window window = new Window { Title = "Control Center", Width = 800, Height = 600, Content = view };
            app.MainWindow = window;
            window.Loaded += (sender, e) => ds.CurrentPage = ds.GetPage("PbManage");
            app.Run(window);
        }
    }
}
