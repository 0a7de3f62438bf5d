/* Stand-in for the controls of the "Control Center" host application (assembly ctlcntrv) that the
 * pages' XAML and code use. Plain WPF controls with only the members the pages call. */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ControlCenter
{
    /* the page's title bar */
    public class TitleHeader : StackPanel
    {
        readonly TextBlock _title = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
        readonly TextBlock _description = new TextBlock { Foreground = Brushes.White };

        public TitleHeader()
        {
            Background = Brushes.SteelBlue;
            Children.Add(_title);
            Children.Add(_description);
        }
        public string Title
        {
            get { return _title.Text; }
            set { _title.Text = value; }
        }
        public string Description
        {
            get { return _description.Text; }
            set { _description.Text = value; }
        }
        /* the page refreshes itself on F5 and Ctrl+R; the stand-in draws no refresh button */
        public bool HasRefresh { get; set; }
    }

    public class BigButton : Button
    {
    }

    public class Footer : Border
    {
        public Footer()
        {
            Background = Brushes.SteelBlue;
        }
    }

    /* a tree whose items can be dragged onto each other; the page decides whether a drop moves anything */
    public class EnhancedTree : TreeView
    {
        public class DropStuffMovementEventArgs : EventArgs
        {
            public Stuff MovedStuff { get; set; }
            /* the folder the item moves into, at TargetIndex among its MoreStuff */
            public Stuff TargetStuff { get; set; }
            public int TargetIndex { get; set; }
            public bool MovementHandled { get; set; }
        }
        public delegate void DropStuffMovementEventHandler(object sender, DropStuffMovementEventArgs e);
        public event DropStuffMovementEventHandler DropStuffMovement;

        Point _dragStart;
        Stuff _dragged;

        public EnhancedTree()
        {
            AllowDrop = true;
        }
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            _dragStart = e.GetPosition(this);
            // text being edited in place is selected with the mouse, not dragged
            _dragged = FindAncestor<TextBox>(e.OriginalSource) == null ? StuffAt(e.OriginalSource) : null;
        }
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            // the root never moves
            if (e.LeftButton != MouseButtonState.Pressed || _dragged == null || _dragged.Parent == null)
                return;
            Vector distance = e.GetPosition(this) - _dragStart;
            if (Math.Abs(distance.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(distance.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            Stuff dragged = _dragged;
            _dragged = null;
            DragDrop.DoDragDrop(this, new DataObject(typeof(Stuff), dragged), DragDropEffects.Move);
        }
        protected override void OnDragOver(DragEventArgs e)
        {
            e.Effects = OfferedMovement(e) != null ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }
        protected override void OnDrop(DragEventArgs e)
        {
            DropStuffMovementEventArgs movement = OfferedMovement(e);
            if (movement != null && DropStuffMovement != null)
            {
                DropStuffMovement(this, movement);
            }
            e.Effects = movement != null && movement.MovementHandled ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }
        /* onto a folder: into it, at its end; onto a registration: into its parent, at its place;
         * a folder only among its sibling folders */
        DropStuffMovementEventArgs OfferedMovement(DragEventArgs e)
        {
            Stuff moved = e.Data.GetData(typeof(Stuff)) as Stuff;
            Stuff target = StuffAt(e.OriginalSource);
            if (moved == null || target == null)
                return null;
            for (Stuff below = target; below != null; below = below.Parent)
            {
                // never into the item itself or its own subtree
                if (below == moved)
                    return null;
            }
            DropStuffMovementEventArgs movement = new DropStuffMovementEventArgs { MovedStuff = moved };
            if (moved.IsContainer)
            {
                if (!target.IsContainer || target.Parent != moved.Parent)
                    return null;
                movement.TargetStuff = target.Parent;
                movement.TargetIndex = target.Parent.MoreStuff.IndexOf(target);
            }
            else if (target.IsContainer)
            {
                movement.TargetStuff = target;
                movement.TargetIndex = target.MoreStuff.Count;
            }
            else
            {
                movement.TargetStuff = target.Parent;
                movement.TargetIndex = target.Parent.MoreStuff.IndexOf(target);
            }
            return movement;
        }
        static Stuff StuffAt(object source)
        {
            TreeViewItem item = FindAncestor<TreeViewItem>(source);
            return item == null ? null : item.DataContext as Stuff;
        }
        internal static T FindAncestor<T>(object source) where T : DependencyObject
        {
            DependencyObject element = source as DependencyObject;
            while (element != null && !(element is T))
            {
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return (T) element;
        }
    }

    /* asks for a password; for a new one it is asked twice and both must match */
    public class PasswordDlg : Window
    {
        readonly PasswordBox _password = new PasswordBox { Margin = new Thickness(0, 5, 0, 5) };
        readonly PasswordBox _repeat = new PasswordBox { Margin = new Thickness(0, 5, 0, 5) };
        readonly Button _ok = new Button { Content = "OK", IsDefault = true, IsEnabled = false, Width = 75 };

        public PasswordDlg(bool isNewPassword, string prompt)
        {
            Title = InfraTools.GetString("Caption");
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            StackPanel panel = new StackPanel { Margin = new Thickness(10), Width = 300 };
            panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(_password);
            if (isNewPassword)
            {
                panel.Children.Add(new TextBlock { Text = "Type it again:" });
                panel.Children.Add(_repeat);
            }
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(_ok);
            buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, Width = 75, Margin = new Thickness(5, 0, 0, 0) });
            panel.Children.Add(buttons);
            Content = panel;

            RoutedEventHandler passwordChanged = (sender, e) =>
                _ok.IsEnabled = Password.Length > 0 && (!isNewPassword || _repeat.Password == Password);
            _password.PasswordChanged += passwordChanged;
            _repeat.PasswordChanged += passwordChanged;
            _ok.Click += (sender, e) => DialogResult = true;
            Loaded += (sender, e) => _password.Focus();
        }
        public string Password
        {
            get { return _password.Password; }
        }
    }
}

namespace ControlCenter.Controls
{
    /* shows a text that the user can edit in place */
    public class InPlaceEditBox : Grid
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(InPlaceEditBox),
            new PropertyMetadata("", (d, e) => ((InPlaceEditBox) d)._label.Text = (string) e.NewValue));

        readonly TextBlock _label = new TextBlock();
        readonly TextBox _box = new TextBox { Visibility = Visibility.Collapsed };
        DispatcherTimer _secondClick;

        public InPlaceEditBox()
        {
            ShouldEditOnSecondClick = true;
            Children.Add(_label);
            Children.Add(_box);
            _box.LostKeyboardFocus += (sender, e) => EndEditing();
            _box.KeyDown += OnBoxKeyDown;
        }

        /* set as the current value, so that a binding on Text stays in place */
        public string Text
        {
            get { return (string) GetValue(TextProperty); }
            set { SetCurrentValue(TextProperty, value); }
        }
        public bool ShouldEditOnSecondClick { get; set; }
        public bool IsEditing
        {
            get { return _box.Visibility == Visibility.Visible; }
        }
        /* set by a TextChanging handler: put the old text back and stop editing */
        public bool RevertChange { get; set; }
        /* set by a TextChanging handler: leave the typed text for the user to change */
        public bool CancelChange { get; set; }
        public event TextChangedEventHandler TextChanging;

        public void StartInPlaceEditing()
        {
            _box.Text = Text;
            _box.Visibility = Visibility.Visible;
            _label.Visibility = Visibility.Hidden;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                _box.Focus();
                _box.SelectAll();
            }));
        }
        public void ExtraInput(string text)
        {
            int caret = _box.CaretIndex;
            _box.Text = _box.Text.Insert(caret, text);
            _box.CaretIndex = caret + text.Length;
        }
        public object FindItemInContainer()
        {
            return DataContext;
        }
        /* the element of that name shown for the item, wherever the item is in the tree */
        public static InPlaceEditBox FindInTreeView(ItemsControl treeView, object item, string name)
        {
            TreeViewItem container = item == null ? null : FindContainer(treeView, item);
            return container == null ? null : FindNamed(container, name) as InPlaceEditBox;
        }

        void StopEditing()
        {
            _box.Visibility = Visibility.Collapsed;
            _label.Visibility = Visibility.Visible;
        }
        void EndEditing()
        {
            if (!IsEditing)
                return;
            string oldText = Text;
            StopEditing();
            Text = _box.Text;
            RevertChange = false;
            CancelChange = false;
            if (TextChanging != null)
            {
                TextChanging(this, new TextChangedEventArgs(TextBoxBase.TextChangedEvent, UndoAction.None));
            }
            if (RevertChange)
            {
                Text = oldText;
                StopEditing();
            }
            else if (CancelChange && !IsEditing)
            {
                StartInPlaceEditing();
            }
        }
        void OnBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                EndEditing();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Text still holds the old text
                StopEditing();
                e.Handled = true;
            }
        }
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            TreeViewItem item = EnhancedTree.FindAncestor<TreeViewItem>(this);
            if (_secondClick != null)
            {
                // a double click is not a second click
                _secondClick.Stop();
                _secondClick = null;
            }
            else if (ShouldEditOnSecondClick && !IsEditing && e.ClickCount == 1 && item != null && item.IsSelected)
            {
                _secondClick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime) };
                _secondClick.Tick += (sender, args) =>
                {
                    _secondClick.Stop();
                    _secondClick = null;
                    if (item.IsSelected)
                        StartInPlaceEditing();
                };
                _secondClick.Start();
            }
        }

        static TreeViewItem FindContainer(ItemsControl level, object item)
        {
            TreeViewItem container = level.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
            foreach (object child in level.Items)
            {
                if (container != null)
                    break;
                ItemsControl childLevel = level.ItemContainerGenerator.ContainerFromItem(child) as ItemsControl;
                if (childLevel != null)
                    container = FindContainer(childLevel, item);
            }
            return container;
        }
        static FrameworkElement FindNamed(DependencyObject parent, string name)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                // the items below have elements of that name of their own
                if (child is TreeViewItem)
                    continue;
                FrameworkElement element = child as FrameworkElement;
                if (element == null || element.Name != name)
                    element = FindNamed(child, name);
                if (element != null)
                    return element;
            }
            return null;
        }
    }
}
