/*
 * Drives the main window and the Api client against a local Server to check the account-link flow
 * and how failures reach the user. The first test clicks the link button and reads the pairing
 * code the window shows. It then claims that code with an HTTP form post and waits for the window
 * to notice. The second test checks the messages Api raises when no server answers and when the
 * server rejects a report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ElneLix.Tests
{
    public class LinkTests
    {
        /// <summary>
        /// A minimal report with an agent and a CPU; the second test shows that leaving out the CPU
        /// gets it rejected.
        /// </summary>
        static ScanReport Report()
        {
            return new ScanReport { Agent = "elnelix/0.7.0", Cpu = new CpuInfo { Name = "Intel Core i5-12400F", Cores = 6, Threads = 12 } };
        }

        [Fact]
        public void LinkShowsTheCodeAndTurnsLinkedOnceTheCodeIsClaimedOnThePage() => Ui.Run(() =>
        {
            L.En = true;
            using (var server = new Server())
            using (var form = new MainForm(new Api(server.Url), Report()))
            {
                form.Show();
                var send = Ui.Find<Button>(form, "Link to jalrarix account");
                Ui.Until(() => send.Enabled);
                send.PerformClick();
                Label code = null;
                // The code is three capitals or digits, a dash and three more, such as K7Q-2ZB;
                // the first visible label of that shape is kept for the claim below.
                Ui.Until(() => (code = Ui.All(form).OfType<Label>().FirstOrDefault(l => l.Visible && Regex.IsMatch(l.Text, "^[A-Z0-9]{3}-[A-Z0-9]{3}$"))) != null);
                Assert.Contains(Ui.All(form), c => c is QrBox && c.Visible);

                using (var http = new HttpClient())
                {
                    var claim = new FormUrlEncodedContent(new Dictionary<string, string> { { "code", code.Text }, { "machineName", "Gaming PC" }, { "handle", "minh" } });
                    // The claim goes straight to the server, not through the window, so the window
                    // has to learn of it by itself; the wait after this checks that it does.
                    Assert.Contains("is linked to Gaming PC", http.PostAsync(server.Url + "/en/quet", claim).Result.Content.ReadAsStringAsync().Result);
                }
                Ui.Until(() => Ui.All(form).Any(c => c.Visible && c.Text == "Linked to Gaming PC of @minh. You can close the app."));
            }
        });

        [Fact]
        public async Task ApiErrorsGiveAMessageOrNoNonce()
        {
            L.En = true;
            // A port from Repo.FreePort is used so the send reaches no server and fails at the
            // connection.
            var nobody = new Api("http://127.0.0.1:" + Repo.FreePort());
            var e = await Assert.ThrowsAsync<ApiException>(() => nobody.SendAsync(Report()));
            Assert.Equal("Couldn’t reach the jalrarix server. Check your connection and try again.", e.Message);
            // On the same failure, BenchStartAsync gives null instead of throwing.
            Assert.Null(await nobody.BenchStartAsync());

            // A 400 shows the server's own message, in the language the x-lang header asked for.
            L.En = false;
            using (var server = new Server())
            {
                // A report with no CPU is rejected, and the server's Vietnamese text becomes the
                // exception message unchanged.
                e = await Assert.ThrowsAsync<ApiException>(() => new Api(server.Url).SendAsync(new ScanReport { Agent = "elnelix/0.7.0" }));
                Assert.Equal("Dữ liệu quét không hợp lệ.", e.Message);
                var forged = Report();
                // A nonce the server never issued is rejected with its own message, even with the
                // expected Blender version.
                forged.Bench = new BenchReport { Blender = Bench.BlenderVersion, Nonce = "made-up" };
                e = await Assert.ThrowsAsync<ApiException>(() => new Api(server.Url).SendAsync(forged));
                Assert.Equal("Mã thử thách đo hiệu năng không hợp lệ.", e.Message);
            }
        }
    }
}
