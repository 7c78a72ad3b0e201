/*
 * Checks how the view opens under different controller and pendant states and that closing the
 * host tears it down. The first test also follows the command bar from empty on Welcome, to the
 * backup command and Cancel after the backup button, and back to empty after Cancel.
 */
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using DRAVEVIO.Robotics.Tps.Controls;
using DRAVEVIO.Robotics.Tps.Windows;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void OpensOnWelcomeWithBothPictureButtons()
        {
            using (Session s = new Session())
            {
                Assert.True(s.Named("BacResBacBtn").Visible);
                Assert.True(s.Named("BacResResBtn").Visible);
                // Welcome shows exactly two labels next to the two picture buttons.
                Assert.Equal(2, s.View.MainPanel.Controls.OfType<TpsLabel>().Count());
                Assert.Equal(Session.Strings.GetString("VIEWBR_TXT_TITLE"), s.View.Text);
                Assert.Null(s.View.Menu);
                CommandBar bar = s.View.Controls.OfType<CommandBar>().Single();
                Assert.Empty(bar.Controls);
                s.Click(s.Named("BacResBacBtn"));
                // The backup command comes first and Cancel second; Cancel is compared as literal
                // text, not as a resource string.
                Assert.Equal(new[] { Session.Strings.GetString("VIEWBR_TXT_CMDBACKUP"), "Cancel" }, bar.Controls.Cast<Control>().Select(b => b.Text));
                s.View.CancelItem.PerformClick();
                s.Pump();
                Assert.Equal("Welcome", s.Mode);
                Assert.Empty(bar.Controls);
            }
        }

        [Fact]
        public void ControllerInRestoreStateOpensOnRestorePage()
        {
            // A state of Restore on the controller root opens straight on the Restore page with
            // Cancel disabled, and the Welcome backup button is absent.
            using (Session s = new Session(c => c.SetAttributeValue("state", "Restore")))
            {
                Assert.Equal("Restore", s.Mode);
                Assert.True(s.Shows(s.Field<System.Windows.Forms.TextBox>("_pathTextBox")));
                Assert.False(s.View.CancelItem.Enabled);
                Assert.Null(s.Named("BacResBacBtn"));
            }
        }

        [Fact]
        public void ViewLevelWithoutRightsShowsNoButtons()
        {
            using (Session s = new Session(c => c.Elements("Grant").Remove(), p => p.Element("UASViewLevel").SetAttributeValue("level", "View")))
            {
                Assert.Equal("Welcome", s.Mode);
                // At view level View and with no Grants, Welcome shows no picture buttons at all.
                Assert.Empty(s.View.MainPanel.Controls.OfType<TpsCtrlPicButtonEx>());
            }
        }

        [Fact]
        public void ClosingHostWindowUninstallsAndDisposesView()
        {
            // No using block here because the host is closed by hand; Dispose then skips Close,
            // since the host is already disposed.
            Session s = new Session();
            s.Host.Close();
            Assert.True(s.View.IsDisposed);
            // After close, the view's controller field is expected to be cleared to null.
            Assert.Null(s.Field<object>("_dclController"));
            s.Dispose();
        }
    }
}
