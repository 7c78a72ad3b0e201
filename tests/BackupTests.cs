/*
 * Drives the backup page from start to finish through a Session over a virtual controller, and
 * checks both what the page shows and what is written to disk. Each test opens the page by
 * clicking the control named BacResBacBtn. Some tests first shape the controller configuration or
 * the pendant settings through the delegates they hand to the Session constructor. Pressing the
 * view's action item starts the backup, which the tests treat as asynchronous: they poll with
 * WaitFor until the mode is Welcome again. Message boxes are expected by their string-table keys
 * and answered with a DialogResult, and the page's private fields are read by their names.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DRAVEVIO.Robotics.GTPU.Windows.Forms;
using DRAVEVIO.Robotics.Tps.Windows.Forms;
using Xunit;

namespace Tests
{
    public class BackupTests
    {
        /// <summary>
        /// The name the page is expected to propose by default: the prefix followed by eight digits
        /// of year, month and day taken from the local clock.
        /// </summary>
        static string Today
        {
            get { return "VC_Robot_Backup_" + DateTime.Now.ToString("yyyyMMdd"); }
        }

        /// <summary>
        /// Every test starts here, and the mode must have switched to Backup before any field is
        /// read.
        /// </summary>
        static void OpenBackupPage(Session s)
        {
            s.Click(s.Named("BacResBacBtn"));
            Assert.Equal("Backup", s.Mode);
        }

        /// <summary>
        /// Looks a TextBox up by its field name; _createdAtTB shows the full target path, while
        /// _nameTextBox and _pathTextBox show its two parts.
        /// </summary>
        static string Text(Session s, string field)
        {
            return s.Field<TextBox>(field).Text;
        }

        [Fact]
        public void MakesBackupAndReturnsToWelcome()
        {
            using (Session s = new Session())
            {
                OpenBackupPage(s);
                // The created-at text is the folder text, then the name, then a closing slash;
                // s.Backup already ends in a separator, as the path-box check in the unique-name
                // test shows.
                Assert.Equal(s.Backup + Today + "/", Text(s, "_createdAtTB"));
                s.View.ActionItem.PerformClick();
                // The progress dialog is captured before the wait, so that the later disposal
                // check is made on this same instance; Single also requires exactly one
                // GTPUMasterDialog besides the view.
                GTPUMasterDialog progress = s.Host.Controls.OfType<GTPUMasterDialog>().Single(c => c != s.View);
                s.WaitFor(() => s.Mode == "Welcome");
                string backup = Path.Combine(s.Backup, Today);
                // The backup writes the controller's systemId attribute into backinfo.txt as a
                // SystemID= line.
                Assert.Contains("SystemID=4711-0815-0001", File.ReadAllText(Path.Combine(backup, "BACKINFO", "backinfo.txt")));
                Assert.True(File.Exists(Path.Combine(backup, "system.xml")));
                Assert.True(File.Exists(Path.Combine(backup, "controller.xml")));
                Assert.True(File.Exists(Path.Combine(backup, "HOME", "MainModule.mod")));
                Assert.True(s.Shows(s.Named("BacResBacBtn")));
                Assert.True(progress.IsDisposed);
                // A successful backup must leave no message box open.
                Assert.Null(s.Dialog<GTPUMessageBox>());
            }
        }

        [Fact]
        public void BackupPageMakesNameUniqueInBackupFolder()
        {
            using (Session s = new Session())
            {
                // An existing folder named Today is expected to make the page append a suffix, so
                // Today becomes Today_1 in the name box.
                Directory.CreateDirectory(Path.Combine(s.Backup, Today));
                OpenBackupPage(s);
                Assert.Equal(Today + "_1", Text(s, "_nameTextBox"));
                Assert.Equal(s.Backup, Text(s, "_pathTextBox"));
                Assert.True(s.Field<Control>("_cmdAlphapad").Enabled);
            }
        }

        [Fact]
        public void BackupPageTakesNameAndFolderFromConfiguration()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tps-cfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // SetConfig returns an Action on the configuration element; += chains these delegates,
            // so invoking the result applies all three settings in order.
            Action<System.Xml.Linq.XElement> config = Session.SetConfig("backup_name", "Cell");
            config += Session.SetConfig("backup_path", folder);
            config += Session.SetConfig("disable_name_change", "1");
            using (Session s = new Session(config))
            {
                OpenBackupPage(s);
                // No suffix is expected here because no folder named Cell exists yet in the fresh
                // temporary folder.
                Assert.Equal(folder + "/Cell/", Text(s, "_createdAtTB"));
                Assert.False(s.Field<Control>("_cmdAlphapad").Enabled);
                Assert.False(s.Field<Control>("_cmdFileBrowser").Enabled);
                Assert.False(s.Field<Control>("_nameTextBox").Enabled);
                Assert.False(s.Field<Control>("_pathTextBox").Enabled);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void BackupPageUsesPendantDefaultPathWhenConfigurationHasNone()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tps-def-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The null leaves the configuration unchanged; the second delegate edits the pendant
            // settings so that BackupRestore carries a defaultPath.
            using (Session s = new Session(null, p => p.Element("BackupRestore").SetAttributeValue("defaultPath", folder)))
            {
                OpenBackupPage(s);
                Assert.Equal(folder + "/", Text(s, "_pathTextBox"));
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ExistingBackupIsReplacedOnlyOnYes()
        {
            // unique_name 0 turns off the suffixing, so the second backup aims at the same folder
            // as the first.
            using (Session s = new Session(Session.SetConfig("unique_name", "0")))
            {
                OpenBackupPage(s);
                s.View.ActionItem.PerformClick();
                s.WaitFor(() => s.Mode == "Welcome");
                string module = Path.Combine(s.Backup, Today, "HOME", "MainModule.mod");
                // Deleting the module marks the first backup: after No it must still be missing,
                // and after Yes the new backup must have written it again.
                File.Delete(module);
                OpenBackupPage(s);
                s.View.ActionItem.PerformClick();
                s.Answer("VIEWBR_TXT_REPLEXISTBACKUP", DialogResult.No);
                Assert.False(File.Exists(module));
                s.View.ActionItem.PerformClick();
                s.Answer("VIEWBR_TXT_REPLEXISTBACKUP", DialogResult.Yes);
                // Both conditions are awaited because the replacing backup finishes
                // asynchronously.
                s.WaitFor(() => File.Exists(module) && s.Mode == "Welcome");
            }
        }

        [Fact]
        public void NonEmptyFolderWithoutBackupIsRefused()
        {
            using (Session s = new Session(Session.SetConfig("unique_name", "0")))
            {
                Directory.CreateDirectory(Path.Combine(s.Backup, Today));
                // A folder holding a file but no BACKINFO is not a backup, so the page must refuse
                // it rather than offer to replace it.
                File.WriteAllText(Path.Combine(s.Backup, Today, "notes.txt"), "x");
                OpenBackupPage(s);
                s.View.ActionItem.PerformClick();
                s.Answer("VIEWBR_TXT_BACKUPDIRNOTEMPTY", DialogResult.OK);
                Assert.False(Directory.Exists(Path.Combine(s.Backup, Today, "BACKINFO")));
            }
        }

        [Fact]
        public void BackupThatCannotBeWrittenShowsFailure()
        {
            using (Session s = new Session(Session.SetConfig("backup_name", "Cell")))
            {
                Directory.CreateDirectory(s.Backup);
                // A plain file where the backup folder would go makes folder creation throw; the
                // failure must then be reported, and the page must still return to Welcome.
                File.WriteAllText(Path.Combine(s.Backup, "Cell"), "a file where the backup folder would be");
                OpenBackupPage(s);
                s.View.ActionItem.PerformClick();
                s.Answer("VIEWBR_TXT_BACKUPFAILED", DialogResult.OK);
                Assert.Equal("Welcome", s.Mode);
            }
        }

        [Fact]
        public void KeypadRejectsBadNamesAndSetsGoodOne()
        {
            using (Session s = new Session())
            {
                OpenBackupPage(s);
                s.Click(s.Named("BacResAlphaPadBtn"));
                AlphaPad pad = s.Dialog<AlphaPad>();
                // One name contains a path separator and the other is empty; both must raise the
                // folder-name error and leave the same pad instance open.
                foreach (string bad in new[] { "a/b", "" })
                {
                    pad.SelectedText = bad;
                    s.Press(pad, DialogResult.OK);
                    s.Answer("COMMON_TXT_FDLGERRFOLDER", DialogResult.OK);
                    Assert.Same(pad, s.Dialog<AlphaPad>());
                }
                pad.SelectedText = "Cell 7";
                s.Press(pad, DialogResult.OK);
                Assert.Null(s.Dialog<AlphaPad>());
                Assert.Equal(s.Backup + "Cell 7/", Text(s, "_createdAtTB"));
            }
        }

        [Fact]
        public void NameStartingWithSpaceIsRefused()
        {
            // Only the leading space makes this name invalid.
            using (Session s = new Session(Session.SetConfig("backup_name", " Cell")))
            {
                OpenBackupPage(s);
                s.View.ActionItem.PerformClick();
                s.Answer("VIEWBR_TXT_BACKUPINVALIDNAME", DialogResult.OK);
                Assert.False(Directory.Exists(Path.Combine(s.Backup, " Cell")));
            }
        }

        [Fact]
        public void FolderBrowserChoiceMakesNameUniqueThere()
        {
            using (Session s = new Session())
            {
                string other = Path.Combine(s.Backup, "Line2");
                Directory.CreateDirectory(Path.Combine(other, Today));
                OpenBackupPage(s);
                // The folder chosen in the browser also holds a folder named Today, so the suffix
                // must be applied there too.
                s.ChooseFolder("Line2");
                Assert.Equal(other + "/" + Today + "_1/", Text(s, "_createdAtTB"));
            }
        }

        [Fact]
        public void BackupToUsbGoesThroughControllerTemp()
        {
            using (Session s = new Session())
            {
                OpenBackupPage(s);
                s.ChooseFolder("/USB1");
                // The /USB1 path is shown as typed; VirtualController.Resolve maps it into the
                // pendant's USB folder.
                Assert.Equal("/USB1/" + Today + "/", Text(s, "_createdAtTB"));
                s.View.ActionItem.PerformClick();
                s.WaitFor(() => s.Mode == "Welcome");
                // The backup is expected to be staged in the controller's temp/USB_BACKUP folder,
                // which keeps its files, and then to appear on the USB folder.
                Assert.True(File.Exists(Path.Combine(s.Folder, "temp", "USB_BACKUP", "system.xml")));
                Assert.True(File.Exists(Path.Combine(s.Folder, "USB", "USB1", Today, "BACKINFO", "backinfo.txt")));
            }
        }
    }
}
