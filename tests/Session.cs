/*
 * Sets up a throwaway virtual controller folder for each test and runs the host window and view on
 * it on the test thread. The constructor lays the template, applies optional edits, points
 * TPS_VC_DIR at the folder and only then creates the host, so the view reads the edited files from
 * the start. All interaction is synchronous: Click and Press raise events directly, and Pump and
 * WaitFor run the message loop so dialogs and file changes are processed. Private view state is
 * read by reflection. Test parallelization is off because the environment variable and the message
 * loop belong to the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DRAVEVIO.Robotics.GTPU.Windows.Forms;
using DRAVEVIO.Robotics.Tps.Resources;
using DRAVEVIO.Robotics.Tps.Views;
using TpsHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A virtual controller folder laid from the template and the view started from the host on it.</summary>
    sealed class Session : IDisposable
    {
        public static readonly TpsResourceManager Strings = new TpsResourceManager();
        /// <summary>
        /// A new GUID per session gives every test its own folder under the temp path.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "tps-test-" + Guid.NewGuid().ToString("N"));
        public HostWindow Host;
        public TpsViewBackupAndRestore View;

        public Session(Action<XElement> controller = null, Action<XElement> pendant = null)
        {
            HostWindow.LayFolder(Folder);
            Edit("controller.xml", controller);
            Edit("pendant.xml", pendant);
            Environment.SetEnvironmentVariable("TPS_VC_DIR", Folder);
            Host = new HostWindow(AppDomain.CurrentDomain.BaseDirectory);
            Host.Show();
            View = (TpsViewBackupAndRestore)Host.View;
            // The pump lets the view finish its first layout and choose its starting mode before
            // any test reads it.
            Pump();
        }

        public string Backup
        {
            // The trailing slash makes this equal to the text the path box shows.
            get { return Path.Combine(Folder, "BACKUP") + "/"; }
        }

        public string Home
        {
            get { return Path.Combine(Folder, "HOME"); }
        }

        public void Edit(string file, Action<XElement> change)
        {
            // A null change leaves the file as laid, which is what the constructor's defaults rely
            // on.
            if (change != null)
            {
                XElement root = XElement.Load(Path.Combine(Folder, file));
                change(root);
                root.Save(Path.Combine(Folder, file));
            }
        }

        public string Config(string attribute)
        {
            // Single throws unless there is exactly one Backup element; a missing attribute casts
            // to null, not to an empty string.
            return (string)XElement.Load(Path.Combine(Folder, "controller.xml")).Descendants("Backup").Single().Attribute(attribute);
        }

        public static Action<XElement> SetConfig(string attribute, string value)
        {
            return c => c.Descendants("Backup").Single().SetAttributeValue(attribute, value);
        }

        public void Pump(int ms = 100)
        {
            // The do-while always runs DoEvents at least once, even for zero ms; the default 100
            // ms gives about twenty passes with 5 ms sleeps.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            do
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            while (DateTime.Now < end);
        }

        public void WaitFor(Func<bool> condition, int ms = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // A condition that is already true returns at once; otherwise the assertion fails the
            // test once the 15 seconds are over.
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Pump(20);
            }
        }

        public T Field<T>(string name)
        {
            // Reads a private instance field of the view; a wrong name makes GetField return null
            // and the call throws.
            return (T)typeof(TpsViewBackupAndRestore).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(View);
        }

        public string Mode
        {
            // The mode is read from whatever type _modeMgr holds and compared as the string of its
            // Mode value, such as Restore or Welcome.
            get { return Field<object>("_modeMgr").GetType().GetProperty("Mode").GetValue(Field<object>("_modeMgr")).ToString(); }
        }

        public Control Named(string name)
        {
            // Returns null when no control has that name;
            // ControllerInRestoreStateOpensOnRestorePage relies on this.
            return View.MainPanel.Controls[name];
        }

        public bool Shows(Control control)
        {
            return View.MainPanel.Controls.Contains(control);
        }

        /// <summary>A click on a control, as its button press raises it.</summary>
        public void Click(Control control)
        {
            // The protected OnClick is invoked through reflection so the Click event fires without
            // real input, and then the loop is pumped.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
            Pump();
        }

        public T Dialog<T>() where T : Control
        {
            // Looks only at the view's direct child controls and returns null when none of that
            // type is open.
            return View.Controls.OfType<T>().FirstOrDefault();
        }

        /// <summary>The open message box; asserts its text when a key is given.</summary>
        public GTPUMessageBox Box(string key = null)
        {
            // Waits, up to the WaitFor timeout, for a box to appear before reading it.
            WaitFor(() => Dialog<GTPUMessageBox>() != null);
            GTPUMessageBox box = Dialog<GTPUMessageBox>();
            if (key != null)
            {
                // Without this check, a missing key that resolves to an empty string would make
                // Contains pass on any text.
                Assert.NotEmpty(Strings.GetString(key));
                Assert.Contains(Strings.GetString(key), box.Text);
            }
            return box;
        }

        public void Press(PendantDialog dialog, DialogResult result)
        {
            // Single throws unless exactly one button in the dialog carries that result.
            Click(dialog.Controls.OfType<Button>().Single(b => b.DialogResult == result));
        }

        /// <summary>Picks entries, one after another, in the folder browser that `...` opens, then OK.</summary>
        public void ChooseFolder(params string[] entries)
        {
            Click(Named("BacResFileBrwBtn"));
            GTPUFolderBrowserDialog browser = Dialog<GTPUFolderBrowserDialog>();
            ListBox list = browser.Controls.OfType<ListBox>().Single();
            foreach (string entry in entries)
            {
                // Entries are selected in the given order, so a later entry must be listed once
                // the earlier one is selected, as with /USB1 then Saved.
                list.SelectedItem = entry;
            }
            Press(browser, DialogResult.OK);
        }

        public void Answer(string key, DialogResult result)
        {
            Press(Box(key), result);
        }

        public void Dispose()
        {
            // The host may already be closed by a restart or by the test itself, so it is closed
            // only if still open.
            if (!Host.IsDisposed)
            {
                Host.Close();
            }
            // The pump lets closing finish before the folder is deleted along with everything in
            // it.
            Pump(50);
            Directory.Delete(Folder, true);
        }
    }
}
