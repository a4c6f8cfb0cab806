/*
 * Runs Cyrebex's DataSynchronizer against a CORE store from TestServer.NewCore and a live SFTP
 * server described by Common.Settings. Each test calls Setup before it uses DataAccess, so the
 * synchronizer holds this test's store and AppId. The tests share Common.Settings and the local
 * Inbox and Outbox folders. Any test that changes them restores them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CORE;
using CORE.Logging;
using CORE.Synchronizing;
using Cyrebex.SyncSide;
using PnP;
using PnP.SyncSide;
using Xunit;

namespace SyncSides.Tests
{
    public class CyrebexTests
    {
        private readonly CORE.CoreConnectionV8 _core = TestServer.NewCore();
        private readonly Cyrebex.SyncSide.DataSynchronizer _sync = new Cyrebex.SyncSide.DataSynchronizer();

        private void Setup()
        {
            // "cyx-test" is the AppId whose client key the report pickup writes onto the order, as
            // read back in the report test.
            _sync.Setup(new ClientSynchronizerSetup { AppId = "cyx-test", CoreConnection = _core, Logger = new ConsoleLogger() });
        }

        [Fact]
        public void ReportPickupPutsOrderInProgressAndReturnsThePdf()
        {
            // The order must exist in CORE, because the report file below names O7 and its pickup
            // updates that order.
            _core.Upsert("TestOrder", new TestOrderInfo { Key = "O7" }, false);
            Setup();
            // Leftover local files would add journals or ISSUE files and break the Single and
            // File.Exists checks.
            foreach (var old in Directory.GetFiles(Common.InboxLocation)) File.Delete(old);
            var settings = Common.Settings;
            var pdf = new byte[] { 37, 80, 68, 70 };
            JournalIndex journal;
            using (var server = TestServer.Open(settings.Address, settings.Port, settings.User, settings.Pass))
            {
                // The name has eleven tilde-separated fields. PDL5, the last, becomes ItemKey; O7
                // names the order; 20260101 ends up in OutcomePending.
                server.WriteAllBytes(settings.Inbox + "/InterPartner~CV19_LWP~CYX~A~TEST~TEST~20260101~X~O7~CASE9~PDL5.pdf", pdf);
                // A name with too few fields gives no journal. It is kept locally with an .ISSUE
                // extension, as checked below.
                server.WriteAllBytes(settings.Inbox + "/InterPartner~CV19_LWP~CYX~short.pdf", pdf);

                journal = Assert.Single(_sync.GetNextJournals());
                Assert.Equal("PDL5", journal.ItemKey);
                // Both remote files are gone, including the one that gave no journal.
                Assert.DoesNotContain(server.ListDirectory(settings.Inbox), f => f.IsRegularFile);
            }
            Assert.True(File.Exists(Path.Combine(Common.InboxLocation, "InterPartner~CV19_LWP~CYX~short.ISSUE")));

            // With a null CORE item, the call still returns the report with the file's bytes. It
            // also updates order O7 in the store.
            var report = _sync.UpdateCoreJournalItem(journal, null).ToObject<ReportInfo>();
            Assert.Equal(pdf, report.AttachmentFileBytes);
            var order = _core.Get<TestOrderInfo>("TestOrder", "O7");
            Assert.Equal(TestOrderStatus.InProgress, order.Status);
            Assert.Equal("Pending", order.Outcome);
            Assert.Equal("20260101", order.OutcomePending);
            // CoreEntity stores the pair lower-cased: ClientKey "<cyx-test|pdl5>" gives "pdl5" for
            // the key PDL5.
            Assert.Equal("pdl5", order.GetClientKey("cyx-test"));

            _sync.DataAccess.SetArchiveJournalRecord(journal.JournalRecordKey);
            // JournalRecordKey is a local file path, and archiving removes the file from that
            // path.
            Assert.False(File.Exists(journal.JournalRecordKey));
            // A journal whose file does not exist gives null rather than throwing.
            Assert.Null(_sync.UpdateCoreJournalItem(new JournalIndex { JournalRecordKey = "NONE.PDL5.1.2.pdf.Pending" }, null));
        }

        [Fact]
        public async Task QueuedOrdersAreUploadedAsOneTsvAndABadOneBecomesError()
        {
            Setup();
            var settings = Common.Settings;
            foreach (var old in Directory.GetFiles(Common.OutboxLocation)) File.Delete(old);
            var good = new Dictionary<string, object>
            {
                { "Key", "O1" }, { "v9Tests", "COVID" }, { "facilityLimsId", "LIMS1" },
                { "tests", new[] { "a" } }, { "insurance", new Dictionary<string, object> { { "plan", "A" } } }
            };
            // This order has no facilityLimsId and ends up as O2.ERROR, not in the upload.
            var bad = new Dictionary<string, object> { { "Key", "O2" }, { "v9Tests", "FLU" } };
            _sync.DataAccess.SubmitNewOrder(good, good);
            _sync.DataAccess.SubmitNewOrder(bad, bad);
            // SubmitNewOrder only queues the order locally as "<Key>.Order"; the upload happens
            // later.
            Assert.True(File.Exists(Path.Combine(Common.OutboxLocation, "O1.Order")));

            // Constructing ClientAccess sends the queued orders, as the outbox contents afterwards
            // show.
            new ClientAccess();

            Assert.Equal(new[] { "O2.ERROR" }, Directory.GetFiles(Common.OutboxLocation).Select(Path.GetFileName));
            using (var server = TestServer.Open(settings.Address, settings.Port, settings.User, settings.Pass))
            {
                var sent = server.ListDirectory(settings.Outbox).Single(f => f.Name.EndsWith(".tsv"));
                var lines = server.ReadAllLines(sent.FullName);
                server.DeleteFile(sent.FullName);
                Assert.Equal(2, lines.Length);
                // Each header name is paired with its value and the pairs are sorted ordinally, so
                // the check does not depend on column order.
                var fields = lines[0].Split('\t').Zip(lines[1].Split('\t'), (name, value) => name + "=" + value).OrderBy(f => f, StringComparer.Ordinal);
                // The nested "tests" and "insurance" values are not written out. facilityClientKey
                // repeats facilityLimsId and testsSelected repeats v9Tests.
                Assert.Equal(new[] { "Key=O1", "facilityClientKey=LIMS1", "facilityLimsId=LIMS1", "testsSelected=COVID", "v9Tests=COVID" }, fields);
            }

            var outbox = settings.Outbox;
            // With a missing remote folder the upload fails. The constructor must still return
            // within 30 seconds and leave O1.Order queued.
            settings.Outbox = "cyrebex/Missing";
            try
            {
                _sync.DataAccess.SubmitNewOrder(good, good);
                var upload = Task.Run(() => new ClientAccess());
                Assert.Same(upload, await Task.WhenAny(upload, Task.Delay(TimeSpan.FromSeconds(30))));
                Assert.True(File.Exists(Path.Combine(Common.OutboxLocation, "O1.Order")));
            }
            finally
            {
                settings.Outbox = outbox;
                File.Delete(Path.Combine(Common.OutboxLocation, "O1.Order"));
            }
        }

        [Fact]
        public void IsOnlineTellsWhetherTheServerAnswers()
        {
            Setup();
            Assert.True(_sync.DataAccess.IsOnline().IsGood);
            var port = Common.Settings.Port;
            var fingerprint = Common.Settings.HostKeyFingerprint;
            // Nothing answers on this port, so the connection fails and IsOnline reports it
            // instead of throwing.
            Common.Settings.Port = "1";
            try
            {
                var offline = _sync.DataAccess.IsOnline();
                Assert.False(offline.IsGood);
                Assert.NotEmpty(offline.Message);
                Common.SaveSettings();
                // SaveSettings wrote the changed Port to Cyrebex.Settings.Json beside the test
                // binaries.
                Assert.Equal("1", FileStorage.LoadFromFile<AppSettings>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cyrebex.Settings.Json")).Port);
                Common.Settings.Port = port;
                // Right port but a wrong fingerprint: the HostKeyReceived handler refuses the key,
                // so the server counts as offline.
                Common.Settings.HostKeyFingerprint = "SHA256:another";
                Assert.False(_sync.DataAccess.IsOnline().IsGood);
            }
            finally
            {
                Common.Settings.Port = port;
                Common.Settings.HostKeyFingerprint = fingerprint;
                // Saves again so the file on disk holds the working settings for later tests.
                Common.SaveSettings();
            }
        }

        [Fact]
        public void ExtensionsConvertSexCodesAndDatabaseNulls()
        {
            Assert.Equal("Male", "GAWECA".ConvertSLSexToGender());
            Assert.Equal("Female", "weca".ConvertSLSexToGender());
            Assert.Equal("Unknown", "U".ConvertSLSexToGender());
            // Codes without a mapping come back unchanged.
            Assert.Equal("X", "X".ConvertSLSexToGender());
            Assert.Null(DBNull.Value.DbNullToNull());
            Assert.Equal(DBNull.Value, ((object)null).NullToDbNull());
            var root = new InvalidOperationException("root");
            // GetInnerException walks down to the innermost exception, not just one level.
            Assert.Same(root, new Exception("outer", new Exception("middle", root)).GetInnerException());
        }
    }
}
