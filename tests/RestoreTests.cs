/*
 * Drives the backup-and-restore view through its restore path and checks what ends up on disk and
 * in controller.xml. The helpers build a backup inside a Session's virtual controller folder, open
 * the Restore page on a chosen folder, optionally tick the controller-settings option under
 * Advanced, and confirm the final restart prompt. Tests keep that order: build the backup, open
 * the page, press the action item, then answer each message box in turn, since Session.Answer
 * waits for a box whose text matches the given key. Every successful restore ends in AwaitRestart,
 * which checks that the host and view are disposed and that HOME was replaced.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.GTPU.Windows.Forms;
using Xunit;
using CheckBox = DRAVEVIO.Robotics.Tps.Windows.Forms.CheckBox;

namespace Tests
{
    public class RestoreTests
    {
        /// <summary>A backup folder "Saved" in BACKUP: HOME holds Restored.mod, its backup_name is "FromBackup".</summary>
        static void MakeBackup(Session s, string systemId = "4711-0815-0001")
        {
            // The folder is named Saved because that is the entry OpenRestorePage picks by default
            // and the name the USB test moves.
            string backup = Path.Combine(s.Backup, "Saved");
            Directory.CreateDirectory(Path.Combine(backup, "BACKINFO"));
            Directory.CreateDirectory(Path.Combine(backup, "HOME"));
            // The system ID goes into BACKINFO/backinfo.txt; tests that keep the default ID get no
            // mismatch question, while SystemIdMismatchAsksAgainAndRestoresOnYes passes a
            // different one to trigger it.
            File.WriteAllText(Path.Combine(backup, "BACKINFO", "backinfo.txt"), "SystemName=VC_Robot\nSystemID=" + systemId + "\n");
            File.WriteAllText(Path.Combine(backup, "HOME", "Restored.mod"), "MODULE Restored\nENDMODULE\n");
            // The backup's controller.xml is the live one with only backup_name changed to
            // FromBackup, so a restore that includes controller settings shows up as that
            // attribute in the live file.
            XElement settings = XElement.Load(Path.Combine(s.Folder, "controller.xml"));
            settings.Descendants("Backup").Single().SetAttributeValue("backup_name", "FromBackup");
            settings.Save(Path.Combine(backup, "controller.xml"));
            // Lib.dll goes into the live HOME, not the backup; the restore tests expect to find it
            // in TEMP once the restore is confirmed.
            File.WriteAllText(Path.Combine(s.Home, "Lib.dll"), "library");
        }

        static void OpenRestorePage(Session s, string folder = "Saved")
        {
            s.Click(s.Named("BacResResBtn"));
            // The path box starts on the BACKUP folder with the trailing slash that Session.Backup
            // adds.
            Assert.Equal(s.Backup, s.Field<TextBox>("_pathTextBox").Text);
            s.ChooseFolder(folder);
        }

        /// <summary>Advanced… on the Restore page, then a click on the controller-settings checkbox it shows.</summary>
        static CheckBox TickControllerSettings(Session s)
        {
            // Advanced is taken to be the only item of the view's menu; Pump lets the page add the
            // checkbox before it is looked up.
            s.View.Menu.MenuItems.Single().PerformClick();
            s.Pump();
            CheckBox include = s.Field<CheckBox>("_cbIncludeCS");
            Assert.True(s.Shows(include));
            s.Click(include);
            return include;
        }

        static void AwaitRestart(Session s)
        {
            // OK on the restart prompt must close both host and view, and HOME must now hold the
            // backup's Restored.mod in place of the MainModule.mod that was there before.
            s.Answer("VIEWBR_TXT_VCRESTARTMSG", DialogResult.OK);
            Assert.True(s.Host.IsDisposed);
            Assert.True(s.View.IsDisposed);
            Assert.True(File.Exists(Path.Combine(s.Home, "Restored.mod")));
            Assert.False(File.Exists(Path.Combine(s.Home, "MainModule.mod")));
        }

        [Fact]
        public void RestoresBackupThenControllerRestartsAndViewCloses()
        {
            using (Session s = new Session())
            {
                MakeBackup(s);
                OpenRestorePage(s);
                // On the Restore page the action item starts the restore, and its first result is
                // the warning box.
                s.View.ActionItem.PerformClick();
                GTPUMessageBox box = s.Box("VIEWBR_TXT_RWARNING");
                // Without controller settings the caption is the plain warning;
                // ControllerSettingsChosenInAdvancedAreRestored expects the extended caption
                // instead.
                Assert.Equal(Session.Strings.GetString("VIEWBR_TXT_RHWARNING"), box.Caption);
                s.Press(box, DialogResult.Yes);
                Assert.Equal("library", File.ReadAllText(Path.Combine(s.Folder, "TEMP", "Lib.dll")));
                // Rapid mastership is requested from a second Controller after the confirmation,
                // and the test still expects the restore to reach the restart.
                new Controller().RequestMaster(MastershipResource.Rapid);
                // backup_name is expected empty, not FromBackup, because controller settings were
                // not included.
                Assert.Equal("", s.Config("backup_name"));
                AwaitRestart(s);
            }
        }

        [Fact]
        public void RestoresBackupFromUsbMemory()
        {
            using (Session s = new Session())
            {
                MakeBackup(s);
                // The backup is moved under USB/USB1 in the controller folder, which the folder
                // browser lists as /USB1.
                Directory.Move(Path.Combine(s.Backup, "Saved"), Path.Combine(s.Folder, "USB", "USB1", "Saved"));
                s.Click(s.Named("BacResResBtn"));
                s.ChooseFolder("/USB1", "Saved");
                // The path box shows the device-style path with a trailing slash, not the file
                // system path.
                Assert.Equal("/USB1/Saved/", s.Field<TextBox>("_pathTextBox").Text);
                s.View.ActionItem.PerformClick();
                s.Answer("VIEWBR_TXT_RWARNING", DialogResult.Yes);
                Assert.Equal("library", File.ReadAllText(Path.Combine(s.Folder, "TEMP", "Lib.dll")));
                AwaitRestart(s);
            }
        }

        [Fact]
        public void NoIsBackOnRestorePageWithNothingRestored()
        {
            using (Session s = new Session())
            {
                MakeBackup(s);
                OpenRestorePage(s);
                s.View.ActionItem.PerformClick();
                // No leaves the view on the Restore page and HOME unchanged.
                s.Answer("VIEWBR_TXT_RWARNING", DialogResult.No);
                Assert.Equal("Restore", s.Mode);
                Assert.True(File.Exists(Path.Combine(s.Home, "MainModule.mod")));
            }
        }

        [Fact]
        public void FolderWithoutBackinfoIsRefused()
        {
            using (Session s = new Session())
            {
                // The folder has no BACKINFO, so the view refuses it with the no-folder message
                // and stays on Restore.
                Directory.CreateDirectory(Path.Combine(s.Backup, "Empty"));
                OpenRestorePage(s, "Empty");
                s.View.ActionItem.PerformClick();
                s.Answer("VIEWBR_TXT_RWARNING_NOFOLDER", DialogResult.OK);
                Assert.Equal("Restore", s.Mode);
            }
        }

        [Fact]
        public void SystemIdMismatchAsksAgainAndRestoresOnYes()
        {
            using (Session s = new Session())
            {
                MakeBackup(s, "9999-0000-0002");
                OpenRestorePage(s);
                s.View.ActionItem.PerformClick();
                s.Answer("VIEWBR_TXT_RWARNING", DialogResult.Yes);
                // No to the mismatch question keeps the Restore page, so the action item can be
                // pressed again.
                s.Answer("VIEWBR_TXT_RESTORESYSTEMIDMISMATCH", DialogResult.No);
                Assert.Equal("Restore", s.Mode);
                // Another controller takes Rapid mastership and releases it when the using block
                // disposes it; the second attempt must still go through.
                using (Controller other = new Controller())
                {
                    other.RequestMaster(MastershipResource.Rapid);
                }
                s.View.ActionItem.PerformClick();
                s.Answer("VIEWBR_TXT_RWARNING", DialogResult.Yes);
                s.Answer("VIEWBR_TXT_RESTORESYSTEMIDMISMATCH", DialogResult.Yes);
                AwaitRestart(s);
            }
        }

        [Fact]
        public void MastershipHeldElsewhereRefusesRestore()
        {
            // masterHeldBy on the controller root makes mastership held elsewhere; after Yes the
            // view reports the resource held, HOME stays as it was and the view remains open.
            using (Session s = new Session(c => c.SetAttributeValue("masterHeldBy", "Remote PC")))
            {
                MakeBackup(s);
                OpenRestorePage(s);
                s.View.ActionItem.PerformClick();
                s.Answer("VIEWBR_TXT_RWARNING", DialogResult.Yes);
                s.Answer("VIEWBR_TXT_EXTENDED_RESTORE_SYS_CTRL_E_RESOURCE_HELD", DialogResult.OK);
                Assert.True(File.Exists(Path.Combine(s.Home, "MainModule.mod")));
                Assert.False(s.View.IsDisposed);
            }
        }

        [Fact]
        public void ControllerSettingsChosenInAdvancedAreRestored()
        {
            using (Session s = new Session())
            {
                MakeBackup(s);
                OpenRestorePage(s);
                CheckBox include = TickControllerSettings(s);
                // With controller settings ticked, the first press does not restore: it switches
                // the action item to the extended warning text, and only the second press opens
                // the warning box.
                s.View.ActionItem.PerformClick();
                Assert.Equal(Session.Strings.GetString("VIEWBR_TXT_EXTENDED_RESTORE_RHWARNING"), s.View.ActionItem.Text);
                s.View.ActionItem.PerformClick();
                GTPUMessageBox box = s.Box("VIEWBR_TXT_RWARNING");
                Assert.Equal(Session.Strings.GetString("VIEWBR_TXT_EXTENDED_RESTORE_RHWARNING"), box.Caption);
                s.Press(box, DialogResult.Yes);
                // Read from the live controller.xml, FromBackup proves the backup's settings were
                // copied in.
                Assert.Equal("FromBackup", s.Config("backup_name"));
                AwaitRestart(s);
            }
        }

        [Fact]
        public void CancelInAdvancedRollsBackTheChoice()
        {
            using (Session s = new Session())
            {
                // No backup is made here; this test only checks the Advanced choice and never
                // starts a restore.
                OpenRestorePage(s, "..");
                CheckBox include = TickControllerSettings(s);
                // Cancel inside Advanced unticks the box, puts back the plain restore command text
                // and stays on Restore.
                s.View.CancelItem.PerformClick();
                Assert.False(include.Checked);
                Assert.Equal(Session.Strings.GetString("VIEWBR_TXT_CMDRES"), s.View.ActionItem.Text);
                Assert.Equal("Restore", s.Mode);
            }
        }

        [Fact]
        public void CancelOnRestorePageClearsChoicesAndReturnsToWelcome()
        {
            using (Session s = new Session())
            {
                // An empty Saved folder is enough because no restore is started.
                Directory.CreateDirectory(Path.Combine(s.Backup, "Saved"));
                OpenRestorePage(s);
                CheckBox include = TickControllerSettings(s);
                // As in the Advanced restore test, this press only switches to the extended
                // warning; Cancel after it must then leave the Restore page for Welcome, unlike
                // Cancel inside Advanced.
                s.View.ActionItem.PerformClick();
                s.View.CancelItem.PerformClick();
                Assert.Equal("Welcome", s.Mode);
                Assert.False(include.Checked);
                Assert.Equal(s.Backup, s.Field<TextBox>("_pathTextBox").Text);
            }
        }
    }
}
