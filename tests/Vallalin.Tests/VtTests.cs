/*
 * Tests the VirusTotal features: checking and saving the API key on the form, looking up a file's
 * hash, uploading a file and waiting for its analysis, reporting service errors, and turning
 * engine results into a verdict and an ordered list. Verdict states seen here are 0 for clean, 1
 * for suspicious, 2 for malicious or error, and 3 for unknown with an upload offer. The upload and
 * lookup tests rely on unique file contents, so each hash is new to the service.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Vallalin.Tests
{
    public class VtTests
    {
        public VtTests() { Machine.Use(); }

        [Fact]
        public void KeyIsCheckedSavedAndAnUnknownFileOffersUpload()
        {
            // Random contents in a randomly named file make sure the service has never seen this
            // hash.
            string file = Path.Combine(Machine.Root, "unknown-" + System.Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, System.Guid.NewGuid().ToString());
            Machine.WithForm(delegate(MainForm f)
            {
                Machine.Call(f, "ShowPage", "vt");
                TextBox box = Machine.Get<TextBox>(f, "vtKeyBox");
                Label msg = Machine.Get<Label>(f, "vtMsg");
                // A value with a space inside is rejected as a partly copied key, and nothing is
                // saved.
                box.Text = "abc def";
                Machine.Call(f, "SaveVtKey");
                Assert.StartsWith("Похоже, ключ скопирован не целиком", msg.Text);
                // Spaces around a valid key are trimmed. A successful save clears the box and
                // turns on the Explorer VirusTotal item.
                box.Text = " " + Machine.VtKey + " ";
                Machine.Call(f, "SaveVtKey");
                Assert.Equal("", box.Text);
                Assert.True(Integration.VtMenu);
                // HashFile works in the background, so the test waits for the banner. State 3 with
                // the upload button means the file is unknown.
                Machine.Call(f, "HashFile", file);
                Banner b = Machine.Get<Banner>(f, "vtBanner");
                Assert.True(Machine.Pump(delegate { return b.Visible; }));
                Assert.Equal(3, b.State);
                Assert.True(Machine.Get<FlatButton>(f, "vtUpload").Visible);
                Assert.Equal(Sandbox.Sha256(file), Machine.Get<string>(f, "vtHash"));
            });
        }

        [Fact]
        public void AnUploadedEicarFileIsMaliciousAndKnownAtOnceAfterwards()
        {
            string file = Path.Combine(Machine.Root, "vt-eicar.com");
            // A GUID after the EICAR string keeps the malicious content but gives a hash that was
            // never uploaded before.
            File.WriteAllText(file, Machine.Eicar + System.Guid.NewGuid());
            string err;
            string id = VirusTotal.Upload(Machine.Key(1), file, out err);
            Assert.Null(err);
            // The analysis is not ready straight after the upload. After a wait of about 2 seconds
            // it is done, and the hash lookup then finds it.
            Assert.False(VirusTotal.AnalysisDone(Machine.Key(1), id, out err));
            System.Threading.Thread.Sleep(2100);
            Assert.True(VirusTotal.AnalysisDone(Machine.Key(1), id, out err));
            VtResult r = VirusTotal.Lookup(Machine.Key(1), Sandbox.Sha256(file));
            Assert.True(r.Found);
            Assert.True(r.Malicious > 0);
            int state; string title, sub;
            VtQuickForm.Verdict(r, out state, out title, out sub);
            Assert.Equal(2, state);
            Assert.StartsWith("Опасен", title);
        }

        [Fact]
        public void WrongKeyAndTooManyRequestsGiveVirusTotalsTexts()
        {
            // A key the service does not accept returns HTTP 401 with a ready message. Verdict
            // treats that as state 2 and shows the error as its subtitle.
            VtResult r = VirusTotal.Lookup(new string('f', 64), new string('0', 64));
            Assert.Equal(401, r.Http);
            Assert.StartsWith("VirusTotal не принял ключ", r.Error);
            int state; string title, sub;
            VtQuickForm.Verdict(r, out state, out title, out sub);
            Assert.Equal(2, state);
            Assert.Equal(r.Error, sub);
            // The free key's limit: 4 requests a minute.
            for (int i = 0; i < 5; i++) r = VirusTotal.Lookup(Machine.Key(2), new string('1', 64));
            Assert.Equal(429, r.Http);
        }

        [Fact]
        public void VerdictFollowsTheEngines()
        {
            int state; string title, sub;
            // Only undetected results give state 0. A single suspicious engine is enough to raise
            // the state to 1.
            VtResult r = new VtResult { Http = 200, Undetected = 60 };
            VtQuickForm.Verdict(r, out state, out title, out sub);
            Assert.Equal(0, state);
            r.Suspicious = 1;
            VtQuickForm.Verdict(r, out state, out title, out sub);
            Assert.Equal(1, state);
            r.Engines.Add(new VtEngine { Name = "Yandex", Category = "undetected" });
            r.Engines.Add(new VtEngine { Name = "Zillya", Category = "suspicious" });
            r.Engines.Add(new VtEngine { Name = "Kaspersky", Category = "malicious", Result = "Trojan" });
            ListView l = new ListView();
            // FillEngines puts the malicious engine first, with its detection name in the second
            // column, then the suspicious one.
            VtQuickForm.FillEngines(l, r);
            Assert.Equal("Kaspersky", l.Items[0].Text);
            Assert.Equal("Trojan", l.Items[0].SubItems[1].Text);
            Assert.Equal("Zillya", l.Items[1].Text);
        }
    }
}
