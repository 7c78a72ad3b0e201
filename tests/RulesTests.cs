/*
 * Checks the view's refusals and how it follows controller and pendant changes while it runs. Most
 * tests edit controller.xml or pendant.xml through the Session constructor, so the view sees that
 * state when it starts. SetTask and Session.Edit rewrite a file while the view is open, and
 * WaitFor polls until the view reacts. StoredDefault reads pendant.xml straight from disk to show
 * what UpdateBackupSettings left there.
 */
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using DRAVEVIO.Robotics.Tps.Controls;
using Xunit;

namespace Tests
{
    /// <summary>Refusals, the rights change and UpdateBackupSettings.</summary>
    public class RulesTests
    {
        static void SetTask(Session s, string state)
        {
            // Only the first Task element is changed; the tests switch it between E_START and
            // E_STOP.
            s.Edit("controller.xml", c => c.Elements("Task").First().SetAttributeValue("execution", state));
        }

        [Fact]
        public void ManualFullSpeedRefusesBackup()
        {
            // operatingMode on the controller root puts the controller in manual full speed, which
            // blocks the backup button with a message and leaves Welcome showing.
            using (Session s = new Session(c => c.SetAttributeValue("operatingMode", "ManualFullSpeed")))
            {
                s.Click(s.Named("BacResBacBtn"));
                s.Answer("COMMON_TXT_INMANAULFULLSPEED", DialogResult.OK);
                Assert.Equal("Welcome", s.Mode);
            }
        }

        [Fact]
        public void BackupRunningElsewhereOpensInProgressAndRefuses()
        {
            // A backup by another client makes the view open in BackupInProgress, and a restore
            // click is refused without leaving that mode.
            using (Session s = new Session(c => c.SetAttributeValue("backupByOtherClient", "1")))
            {
                Assert.Equal("BackupInProgress", s.Mode);
                s.Click(s.Named("BacResResBtn"));
                s.Answer("VIEWBR_TXT_BACKUPING", DialogResult.OK);
                Assert.Equal("BackupInProgress", s.Mode);
            }
        }

        [Fact]
        public void MissingRightDeniesAccess()
        {
            // Removing every Grant takes away the rights; each button is refused in turn and
            // Welcome stays, so the loop can click the next button.
            using (Session s = new Session(c => c.Elements("Grant").Remove()))
            {
                foreach (string button in new[] { "BacResBacBtn", "BacResResBtn" })
                {
                    s.Click(s.Named(button));
                    s.Answer("VIEWUAS_TXT_ACCDENIEDMSG", DialogResult.OK);
                    Assert.Equal("Welcome", s.Mode);
                }
            }
        }

        [Fact]
        public void ExecutingTaskRefusesRestore()
        {
            using (Session s = new Session(c => c.Elements("Task").First().SetAttributeValue("execution", "E_START")))
            {
                s.Click(s.Named("BacResResBtn"));
                s.Answer("VIEWBR_TXT_TASKRUNNING", DialogResult.OK);
                Assert.Equal("Welcome", s.Mode);
            }
        }

        [Fact]
        public void TaskStartedOnRestorePageDisablesRestoreCommand()
        {
            using (Session s = new Session())
            {
                s.Click(s.Named("BacResResBtn"));
                // Enabled is checked first so the later wait shows a real change.
                Assert.True(s.View.ActionItem.Enabled);
                SetTask(s, "E_START");
                // The view must follow the file change without any click, so the test polls
                // instead of pumping once.
                s.WaitFor(() => !s.View.ActionItem.Enabled);
                SetTask(s, "E_STOP");
                s.WaitFor(() => s.View.ActionItem.Enabled);
            }
        }

        [Fact]
        public void ViewLevelChangeHidesAndShowsButtons()
        {
            // With all Grants gone, button visibility depends only on the pendant's UASViewLevel:
            // View hides the button and Administrator shows it again.
            using (Session s = new Session(c => c.Elements("Grant").Remove()))
            {
                TpsCtrlPicButtonEx backup = (TpsCtrlPicButtonEx)s.Named("BacResBacBtn");
                Assert.True(backup.Visible);
                s.Edit("pendant.xml", p => p.Element("UASViewLevel").SetAttributeValue("level", "View"));
                s.WaitFor(() => !backup.Visible);
                s.Edit("pendant.xml", p => p.Element("UASViewLevel").SetAttributeValue("level", "Administrator"));
                s.WaitFor(() => backup.Visible);
            }
        }

        static string StoredDefault(Session s)
        {
            return (string)XElement.Load(System.IO.Path.Combine(s.Folder, "pendant.xml")).Element("BackupRestore").Attribute("defaultPath");
        }

        [Fact]
        public void UpdateBackupSettingsMovesPendantDefaultIntoConfiguration()
        {
            using (Session s = new Session(null, p => p.Element("BackupRestore").SetAttributeValue("defaultPath", "/data/backups")))
            {
                // The pendant's defaultPath is expected to move into backup_path in controller.xml
                // and be blanked in pendant.xml.
                s.View.UpdateBackupSettings();
                Assert.Equal("/data/backups", s.Config("backup_path"));
                Assert.Equal("", StoredDefault(s));
            }
        }

        [Fact]
        public void UpdateBackupSettingsWritesNothingWithoutCfgWrite()
        {
            // The last Grant, which this test treats as the configuration-write right, is removed;
            // then nothing moves, backup_path stays empty and the pendant keeps its default.
            using (Session s = new Session(c => c.Elements("Grant").Last().Remove(), p => p.Element("BackupRestore").SetAttributeValue("defaultPath", "/data/backups")))
            {
                s.View.UpdateBackupSettings();
                Assert.Equal("", s.Config("backup_path"));
                Assert.Equal("/data/backups", StoredDefault(s));
            }
        }
    }
}
