// Stand-in for the pendant's UI frame and controls: the master dialog with its title line and
// command bar, the command bar's menu items, and the pendant's buttons, picture buttons and labels.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Tps.Resources;
using DRAVEVIO.Robotics.Tps.Windows;

namespace DRAVEVIO.Robotics.Tps.Windows.Forms
{
    public class Button : System.Windows.Forms.Button
    {
    }

    public class CheckBox : System.Windows.Forms.CheckBox
    {
    }

    /// <summary>An item of the command bar.</summary>
    public class MenuItem : Component
    {
        string _text = string.Empty;
        bool _enabled = true;
        int _width = 120;

        public event EventHandler Click;

        internal event EventHandler Changed;

        public string Text
        {
            get { return _text; }
            set { _text = value ?? string.Empty; OnChanged(); }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; OnChanged(); }
        }

        public int Width
        {
            get { return _width; }
            set { _width = value; OnChanged(); }
        }

        /// <summary>What a press of its command bar button does: Click, when enabled.</summary>
        public void PerformClick()
        {
            if (_enabled && Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }

        void OnChanged()
        {
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }
    }

    public class MenuItemCollection : Collection<MenuItem>
    {
        internal event EventHandler Changed;

        protected override void InsertItem(int index, MenuItem item)
        {
            base.InsertItem(index, item);
            OnChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            OnChanged();
        }

        void OnChanged()
        {
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }
    }

    public class MainMenu : Component
    {
        readonly MenuItemCollection _items = new MenuItemCollection();

        public MenuItemCollection MenuItems
        {
            get { return _items; }
        }
    }

    /// <summary>The pendant's view frame: title line, MainPanel and a command bar with the Menu items, ActionItem and CancelItem.</summary>
    public class GTPUMasterDialog : Panel
    {
        readonly Panel _title = new Panel();
        readonly Panel _mainPanel = new Panel();
        readonly CommandBar _bar = new CommandBar();
        Image _icon;

        public GTPUMasterDialog()
        {
            BackColor = Color.White;
            _mainPanel.Dock = DockStyle.Fill;
            _title.Dock = DockStyle.Top;
            _title.Height = 32;
            _title.BackColor = Color.Gainsboro;
            _title.Paint += DrawTitle;
            Controls.Add(_mainPanel);
            Controls.Add(_title);
            Controls.Add(_bar);
            _bar.ActionItem.Click += (s, e) => ActionItem_Click(s, e);
            _bar.CancelItem.Click += (s, e) => CancelItem_Click(s, e);
        }

        public Panel MainPanel
        {
            get { return _mainPanel; }
        }

        public MenuItem ActionItem
        {
            get { return _bar.ActionItem; }
        }

        public MenuItem CancelItem
        {
            get { return _bar.CancelItem; }
        }

        public bool ActionItemEnabled
        {
            get { return ActionItem.Enabled; }
            set { ActionItem.Enabled = value; }
        }

        public bool CancelItemEnabled
        {
            get { return CancelItem.Enabled; }
            set { CancelItem.Enabled = value; }
        }

        /// <summary>The items shown on the command bar beside ActionItem and CancelItem.</summary>
        public MainMenu Menu
        {
            get { return _bar.Menu; }
            set { _bar.Menu = value; }
        }

        public Image Icon
        {
            get { return _icon; }
            set { _icon = value; _title.Invalidate(); }
        }

        protected virtual void ActionItem_Click(object sender, EventArgs e)
        {
        }

        protected virtual void CancelItem_Click(object sender, EventArgs e)
        {
        }

        /// <summary>Closes the view in its host.</summary>
        public void CloseMe()
        {
            Form host = FindForm();
            if (host != null)
            {
                host.Close();
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            _title.Invalidate();
        }

        void DrawTitle(object sender, PaintEventArgs e)
        {
            if (_icon != null)
            {
                e.Graphics.DrawImage(_icon, 4, 4, 24, 24);
            }
            e.Graphics.DrawString(Text, TpsFont.Font12b, Brushes.Black, 34, 6);
        }
    }
}

namespace DRAVEVIO.Robotics.Tps.Windows
{
    using DRAVEVIO.Robotics.Tps.Windows.Forms;

    /// <summary>The master dialog's command bar: with a Menu, a button for each item with a text; without one, none.</summary>
    public class CommandBar : Panel
    {
        readonly MenuItem _action = new MenuItem();
        readonly MenuItem _cancel = new MenuItem { Text = "Cancel" };
        readonly List<MenuItem> _watched = new List<MenuItem>();
        MainMenu _menu;
        bool _pending;

        public CommandBar()
        {
            Dock = DockStyle.Bottom;
            Height = 44;
            BackColor = Color.LightGray;
            Rebuild();
        }

        public MenuItem ActionItem
        {
            get { return _action; }
        }

        public MenuItem CancelItem
        {
            get { return _cancel; }
        }

        public MainMenu Menu
        {
            get { return _menu; }
            set
            {
                if (_menu != null)
                {
                    _menu.MenuItems.Changed -= Schedule;
                }
                _menu = value;
                if (_menu != null)
                {
                    _menu.MenuItems.Changed += Schedule;
                }
                Schedule(this, EventArgs.Empty);
            }
        }

        /// <summary>Rebuilds after the handler that changed an item has returned.</summary>
        void Schedule(object sender, EventArgs e)
        {
            if (!IsHandleCreated)
            {
                Rebuild();
            }
            else if (!_pending)
            {
                _pending = true;
                BeginInvoke(new MethodInvoker(Rebuild));
            }
        }

        void Rebuild()
        {
            _pending = false;
            foreach (MenuItem item in _watched)
            {
                item.Changed -= Schedule;
            }
            _watched.Clear();
            while (Controls.Count > 0)
            {
                Controls[0].Dispose();
            }
            List<MenuItem> items = new List<MenuItem>();
            if (_menu != null)
            {
                items.AddRange(_menu.MenuItems);
                items.Add(_action);
                items.Add(_cancel);
            }
            int x = 4;
            foreach (MenuItem item in items)
            {
                item.Changed += Schedule;
                _watched.Add(item);
                if (item.Text.Length == 0)
                {
                    continue;
                }
                MenuItem target = item;
                System.Windows.Forms.Button button = new System.Windows.Forms.Button();
                button.Text = item.Text;
                button.Enabled = item.Enabled;
                button.Bounds = new Rectangle(x, 4, item.Width, Height - 8);
                button.Click += (s, e) => target.PerformClick();
                Controls.Add(button);
                x += item.Width + 4;
            }
        }
    }
}

namespace DRAVEVIO.Robotics.Tps.Controls
{
    /// <summary>The pendant's picture button: the image above its text.</summary>
    public class TpsCtrlPicButtonEx : System.Windows.Forms.Button
    {
        public enum TpsCtrlPicButtonExTextPos { BOTTOM }

        public enum TpsCtrlPicButtonExConnectionLinePos { NO_LINE }

        public TpsCtrlPicButtonEx()
        {
            Size = new Size(100, 100);
            TextImageRelation = TextImageRelation.ImageAboveText;
        }

        public TpsCtrlPicButtonExTextPos TextPos { get; set; }

        public TpsCtrlPicButtonExConnectionLinePos ConnectionLinePos { get; set; }

        public Image UpImage
        {
            get { return Image; }
            set { Image = value; }
        }

        public Image DownImage { get; set; }
    }

    public class TpsLabel : Label
    {
        public bool WordWrap { get; set; }

        public ContentAlignment TextAlignment
        {
            get { return TextAlign; }
            set { TextAlign = value; }
        }
    }
}
