/*
 * Checks that the language link replaces the window with one in the other language that keeps the
 * same report, using Program.Next to build each replacement.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ElneLix.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Invokes the non-public OnLinkClicked through reflection with the first link and the left
        /// button.
        /// </summary>
        static void ClickLink(LinkLabel link)
        {
            // LinkLabel has no PerformClick; this is what a left click on it raises.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0], MouseButtons.Left) });
        }

        [Fact]
        public void LanguageLinkReopensTheWindowInTheOtherLanguageWithTheSameReport() => Ui.Run(() =>
        {
            L.En = true;
            var report = new ScanReport { Agent = "test", Cpu = new CpuInfo { Name = "Test CPU 9000" } };
            // The report is passed in ready-made, and port 9 only fills in the address.
            var form = new MainForm(new Api("http://127.0.0.1:9"), report);
            form.Show();
            ClickLink(Ui.Find<LinkLabel>(form, "Tiếng Việt"));
            // Clicking marks the switch and hides the window rather than leaving it shown.
            Assert.True(form.SwitchLang);
            Assert.False(form.Visible);

            var vi = Program.Next(form, "http://127.0.0.1:9");
            Assert.False(L.En);
            Assert.Equal("jalrarix — Quét cấu hình máy", vi.Text);
            vi.Show();
            // The same report is shown, not a new scan of this machine.
            Ui.Until(() => Ui.All(vi).Any(c => c.Text == "Test CPU 9000"));
            Assert.Same(report, vi.Report);

            ClickLink(Ui.Find<LinkLabel>(vi, "English"));
            var en = Program.Next(vi, "http://127.0.0.1:9");
            Assert.True(L.En);
            Assert.Same(report, en.Report);
            en.Dispose();
            // en was disposed without a language click, and Next then returns null.
            Assert.Null(Program.Next(en, "http://127.0.0.1:9"));
        });
    }
}
