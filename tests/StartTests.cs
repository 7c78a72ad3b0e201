using System.Linq;
using System.Xml.Linq;
using DRAVEVIO.Robotics.Tps.Controls;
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
                Assert.Equal(2, s.View.MainPanel.Controls.OfType<TpsLabel>().Count());
                Assert.Equal(Session.Strings.GetString("VIEWBR_TXT_TITLE"), s.View.Text);
                Assert.Null(s.View.Menu);
            }
        }
    }
}
