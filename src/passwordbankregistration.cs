/*
 * Page that edits the texts of one registration's fields. OnActivated rebuilds a two-column grid
 * with one row per field and keeps each field's edit box in _fieldBoxes in field order. OnApply
 * copies the boxes' texts back into the registration by index and hands the registration to the
 * shared PbClr, identified by its parent folder's guid and its index there. It then writes the
 * changes and goes back to the PbManage page. RegistrationStuff must be set before the page is
 * activated, because OnActivated reads it at once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PasswordBankClr;

namespace PasswordBankAsm
{
    /// <summary>
    /// Interaction logic for PasswordBankRegistration.xaml: the texts of a registration's fields
    /// </summary>
    public partial class PasswordBankRegistration: UserControl, ControlCenter.IPage
    {
        /* the registration being edited, set by the PasswordBank page before it shows this one */
        PbStuff _registrationStuff;
        public PbStuff RegistrationStuff
        {
            get { return _registrationStuff; }
            set { _registrationStuff = value; }
        }

        /* the edit box of each field, in the order of the registration's fields */
        List<Control> _fieldBoxes = new List<Control>();

        public PasswordBankRegistration()
        {
            InitializeComponent();
        }
        /// <summary>
        /// This depends on box i belonging to mFields[i], which holds only while the registration's
        /// fields are unchanged since OnActivated. UpdateRegistration is called before
        /// WriteChanges.
        /// </summary>
        private void OnApply(object sender, RoutedEventArgs e)
        {
            Registration registration = _registrationStuff._registration;
            for (int i = 0; i < _fieldBoxes.Count; i++)
            {
                // Each box is either the PasswordBox or the TextBox that OnActivated created, so a
                // failed as-cast means a TextBox.
                PasswordBox passwordBox = _fieldBoxes[i] as PasswordBox;
                ((RegistrationField) registration.mFields[i]).mFieldText = passwordBox != null ? passwordBox.Password : ((TextBox) _fieldBoxes[i]).Text;
            }
            // The registration's parent item is a folder item, whose _folder supplies both the
            // guid and the list in which the index is looked up.
            PbStuff parentStuff = (PbStuff) _registrationStuff.Parent;
            PbStuff._pbclr.UpdateRegistration(parentStuff._folder.mGuid, PasswordBank.GetRegistrationIndex(parentStuff._folder, registration), registration);
            PbStuff._pbclr.WriteChanges();
            GoBack();
        }
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            GoBack();
        }
        /// <summary>
        /// Uses the DataSource stored as DataContext by Initialize, so Initialize must have run
        /// before Apply or Cancel is clicked.
        /// </summary>
        private void GoBack()
        {
            ControlCenter.DataSource ds = (ControlCenter.DataSource) DataContext;
            ds.CurrentPage = ds.GetPage("PbManage");
        }

        #region IPage Members
        public void LinkFired(byte number)
        {
        }

        public bool IsChangePossible(ref object page)
        {
            // nothing is kept here between Apply and Cancel
            return true;
        }

        public virtual double GetMaxHeight()
        {
            // Measuring with unlimited space makes DesiredSize the size the content wants with no
            // constraint. Each call measures again.
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Height;
        }
        public virtual double GetMaxWidth()
        {
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Width;
        }
        public virtual string GetId()
        {
            return "PasswordBankRegistration";
        }
        public virtual void OnActivated(ControlCenter.IPage lastPage)
        {
            registrationName.Text = _registrationStuff.Name;
            // Clearing the rows, controls and boxes first means every activation rebuilds the grid
            // from the registration's current fields instead of adding to the previous ones.
            fields.Children.Clear();
            fields.RowDefinitions.Clear();
            _fieldBoxes.Clear();
            foreach (RegistrationField field in _registrationStuff._registration.mFields)
            {
                fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TextBlock name = new TextBlock { Text = field.mFieldName, Margin = new Thickness(0, 2, 10, 2), VerticalAlignment = VerticalAlignment.Center };
                // a password field's text is not shown
                Control box = field.mFieldType == FieldType.Password ? (Control) new PasswordBox { Password = field.mFieldText } : new TextBox { Text = field.mFieldText };
                box.Margin = new Thickness(0, 2, 0, 2);
                // The row is the number of boxes added so far, so the third field goes into row 2.
                // Names stay in the default column 0 and boxes go into column 1.
                Grid.SetRow(name, _fieldBoxes.Count);
                Grid.SetRow(box, _fieldBoxes.Count);
                Grid.SetColumn(box, 1);
                fields.Children.Add(name);
                fields.Children.Add(box);
                _fieldBoxes.Add(box);
            }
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

        public ControlCenter.PagePresenter GetPresenter()
        {
            ControlCenter.PagePresenter pagePresenter = new ControlCenter.PagePresenter();
            pagePresenter.ChildPage = this;
            return pagePresenter;
        }

        public BitmapSource GetIcon()
        {
            // A new BitmapImage is created on every call.
            return new BitmapImage(new Uri(ControlCenter.Skin.GetSkinPath() + @"/capwdbam.png", UriKind.RelativeOrAbsolute));
        }

        public string GetName()
        {
            return ControlCenter.InfraTools.GetString("PbRegistrationName");
        }

        public string GetDescription()
        {
            return ControlCenter.InfraTools.GetString("PbRegistrationDescription");
        }

        public Array GetLinks()
        {
            // A ten-element array whose entries are all null.
            return new string[10];
        }

        public void Initialize(ControlCenter.DataSource ds)
        {
            // GoBack later casts DataContext back to a DataSource.
            DataContext = ds;
        }
        #endregion
    }
}
