// Stand-in for the pendant's non-blocking dialogs: the message box, the ABC keypad and the folder
// browser, each shown over its owner until one of its buttons is pressed.
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Tps.Base;
using DRAVEVIO.Robotics.Tps.Resources;

namespace DRAVEVIO.Robotics.GTPU.Windows.Forms
{
    public delegate void MessageBoxEventHandler(object sender, MessageBoxEventArgs e);

    public class MessageBoxEventArgs : EventArgs
    {
        public MessageBoxEventArgs(DialogResult dialogResult, object state)
        {
            DialogResult = dialogResult;
            State = state;
        }

        public DialogResult DialogResult { get; private set; }

        public object State { get; private set; }
    }

    /// <summary>Base of the dialogs: a framed panel over its owner with a title line and a row of buttons.</summary>
    public abstract class PendantDialog : Panel
    {
        protected PendantDialog(Size size, params DialogResult[] buttons)
        {
            Size = size;
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = Color.WhiteSmoke;
            for (int i = 0; i < buttons.Length; i++)
            {
                System.Windows.Forms.Button button = new System.Windows.Forms.Button();
                button.Text = buttons[i].ToString();
                button.DialogResult = buttons[i];
                button.Bounds = new Rectangle(size.Width - (buttons.Length - i) * 94, size.Height - 40, 88, 32);
                button.Click += (s, e) => Press(((System.Windows.Forms.Button)s).DialogResult);
                Controls.Add(button);
            }
        }

        public DialogResult DialogResult { get; protected set; }

        /// <summary>The title line's text.</summary>
        public string Caption { get; protected set; }

        public void ShowMe(Control owner)
        {
            Location = new Point(Math.Max(0, (owner.Width - Width) / 2), Math.Max(0, (owner.Height - Height) / 2));
            owner.Controls.Add(this);
            BringToFront();
        }

        protected virtual void Press(DialogResult result)
        {
            DialogResult = result;
            if (Parent != null)
            {
                Parent.Controls.Remove(this);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(Caption, TpsFont.Font12b, Brushes.Black, 8, 8);
        }
    }

    public class GTPUMessageBox : PendantDialog
    {
        readonly MessageBoxEventHandler _handler;
        readonly object _state;

        GTPUMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxEventHandler handler, object state)
            : base(new Size(460, 210), Results(buttons))
        {
            Text = text;
            Caption = caption;
            _handler = handler;
            _state = state;
            Controls.Add(new Label { Text = text, Bounds = new Rectangle(8, 40, 440, 120), Font = TpsFont.Font10b });
        }

        /// <summary>Shows the box over its owner (OK where no buttons are given) and returns at once.</summary>
        public static void Show(Control owner, MessageBoxEventHandler handler, string text, string caption, MessageBoxIcon icon, MessageBoxButtons? buttons, object state = null)
        {
            new GTPUMessageBox(text, caption, buttons ?? MessageBoxButtons.OK, handler, state).ShowMe(owner);
        }

        public static void Show(Control owner, MessageBoxEventHandler handler, string text, MessageBoxIcon icon, MessageBoxButtons buttons)
        {
            Show(owner, handler, text, string.Empty, icon, buttons);
        }

        static DialogResult[] Results(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                default: return new[] { DialogResult.OK };
            }
        }

        /// <summary>Closes the box, then hands the pressed button and the state to the handler.</summary>
        protected override void Press(DialogResult result)
        {
            base.Press(result);
            if (_handler != null)
            {
                _handler(this, new MessageBoxEventArgs(result, _state));
            }
        }
    }

    /// <summary>The ABC keypad: edits SelectedText; Closing may keep it open, then Closed.</summary>
    public class AlphaPad : PendantDialog
    {
        readonly TextBox _box = new TextBox();

        public AlphaPad() : base(new Size(420, 130), DialogResult.OK, DialogResult.Cancel)
        {
            _box.Bounds = new Rectangle(8, 40, 400, 30);
            Controls.Add(_box);
        }

        public event CancelEventHandler Closing;

        public event EventHandler Closed;

        public string SelectedText
        {
            get { return _box.Text; }
            set { _box.Text = value; }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Caption = Text;
        }

        protected override void Press(DialogResult result)
        {
            CancelEventArgs closing = new CancelEventArgs();
            DialogResult = result;
            if (Closing != null)
            {
                Closing(this, closing);
            }
            if (!closing.Cancel)
            {
                base.Press(result);
                if (Closed != null)
                {
                    Closed(this, EventArgs.Empty);
                }
            }
        }
    }

    /// <summary>The folder browser: lists the folders of SelectedPath and the USB memories; picking one opens it.</summary>
    public class GTPUFolderBrowserDialog : PendantDialog
    {
        readonly ListBox _list = new ListBox();

        public GTPUFolderBrowserDialog() : base(new Size(460, 300), DialogResult.OK, DialogResult.Cancel)
        {
            _list.Bounds = new Rectangle(8, 40, 440, 210);
            _list.SelectedIndexChanged += (s, e) =>
            {
                if (_list.SelectedItem != null)
                {
                    Open((string)_list.SelectedItem);
                }
            };
            Controls.Add(_list);
        }

        public event EventHandler Closed;

        public string InitialDirectory { get; set; }

        public string SelectedPath { get; set; }

        public string Title
        {
            get { return Caption; }
            set { Caption = value; }
        }

        public new void ShowMe(Control owner)
        {
            Open(null);
            base.ShowMe(owner);
        }

        protected override void Press(DialogResult result)
        {
            base.Press(result);
            if (Closed != null)
            {
                Closed(this, EventArgs.Empty);
            }
        }

        /// <summary>Opens a listed entry: "..", a subfolder or a USB memory; null lists SelectedPath.</summary>
        void Open(string entry)
        {
            string path = SelectedPath ?? InitialDirectory ?? string.Empty;
            if (!path.EndsWith("/"))
            {
                path += "/";
            }
            if (entry == "..")
            {
                string parent = Path.GetDirectoryName(path.TrimEnd('/').Substring(path.StartsWith("ctrl:") ? 5 : 0));
                path = parent == null ? path : (path.StartsWith("ctrl:") ? "ctrl:" : string.Empty) + parent.TrimEnd('/') + "/";
            }
            else if (entry != null)
            {
                path = entry.StartsWith("/USB") ? entry + "/" : path + entry + "/";
            }
            SelectedPath = path;
            string folder = VirtualController.Resolve(path);
            string usb = PendantSettings.UsbFolder;
            _list.BeginUpdate();
            _list.Items.Clear();
            _list.Items.Add("..");
            if (Directory.Exists(folder))
            {
                _list.Items.AddRange(Directory.GetDirectories(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray<object>());
            }
            if (Directory.Exists(usb))
            {
                _list.Items.AddRange(Directory.GetDirectories(usb, "USB*").Select(d => "/" + Path.GetFileName(d)).OrderBy(n => n).ToArray<object>());
            }
            _list.EndUpdate();
        }
    }
}
