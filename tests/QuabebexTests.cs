/*
 * Runs QUABEBEX's DataSynchronizer against a CORE store from TestServer.NewCore and a live SFTP
 * server described by Common.Settings. Each test calls Setup after it has seeded the store and
 * before it uses DataAccess. Seeding first matters because Setup itself repairs orders in that
 * store. The tests share Common.Settings and the local Inbox and Outbox folders and restore any
 * setting they change in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CORE;
using CORE.Enums;
using CORE.Logging;
using CORE.Synchronizing;
using PnP;
using PnP.SyncSide;
using QUABEBEX.SyncSide;
using Xunit;

namespace SyncSides.Tests
{
    public class QuabebexTests
    {
        private readonly CORE.CoreConnectionV8 _core = TestServer.NewCore();
        private readonly QUABEBEX.SyncSide.DataSynchronizer _sync = new QUABEBEX.SyncSide.DataSynchronizer();

        private void Setup()
        {
            _sync.Setup(new ClientSynchronizerSetup { AppId = "qbx-test", CoreConnection = _core, Logger = new ConsoleLogger() });
        }

        [Fact]
        public void SetupRepointsOrdersOfActiveFacilitiesOnly()
        {
            // Makes Setup start without a DC_KeySet.json left at that path by an earlier run.
            File.Delete(@"T:\Temp\DC_KeySet.json");
            _core.Upsert("Facility", new FacilityInfo { Key = "F1", InternalStatus = PortalStatus.Active }, false);
            // InternalStatus is left at its default, Inactive, the enum's first value, so F2's
            // orders must stay untouched.
            _core.Upsert("Facility", new FacilityInfo { Key = "F2" }, false);
            _core.Upsert("Contact", new ContactInfo { Key = "C1", FacilityKey = "F1", FirstName = "Ann", LastName = "Lee", ContactType = "Reporting" }, false);
            // C1b duplicates C1 in name, type and facility. Setup deletes it and repoints its
            // orders to C1, as the O3 checks show.
            _core.Upsert("Contact", new ContactInfo { Key = "C1b", FacilityKey = "F1", FirstName = "Ann", LastName = "Lee", ContactType = "Reporting" }, false);
            // GONE is no contact, and "ann" differs from Ann only in case, so Setup matches O1 to
            // C1 by name. P9 is no contact either, so Setup creates one with type Physician.
            _core.Upsert("TestOrder", new TestOrderInfo { Key = "O1", FacilityKey = "F1", ContactKey = "GONE", ContactFirstName = "ann", ContactLastName = "Lee", PhysicianKey = "P9", PhysicianLastName = "Ray" }, false);
            // GONE2 stays, and NeedsReSynced stays false, because the facility is inactive.
            _core.Upsert("TestOrder", new TestOrderInfo { Key = "O2", FacilityKey = "F2", ContactKey = "GONE2", PhysicianKey = "C1" }, false);
            _core.Upsert("TestOrder", new TestOrderInfo { Key = "O3", FacilityKey = "F1", ContactKey = "C1b", PhysicianKey = "C1" }, false);
            // O4 already points to a valid contact; the test makes no assertion about it.
            _core.Upsert("TestOrder", new TestOrderInfo { Key = "O4", FacilityKey = "F1", ContactKey = "C1" }, false);

            Setup();

            var first = _core.Get<TestOrderInfo>("TestOrder", "O1");
            Assert.Equal("C1", first.ContactKey);
            Assert.True(first.NeedsReSynced);
            Assert.Equal("Physician", _core.Get<ContactInfo>("Contact", "P9").ContactType);
            Assert.Null(_core.Get<ContactInfo>("Contact", "C1b"));
            Assert.Equal("C1", _core.Get<TestOrderInfo>("TestOrder", "O3").ContactKey);
            var second = _core.Get<TestOrderInfo>("TestOrder", "O2");
            Assert.Equal("GONE2", second.ContactKey);
            Assert.False(second.NeedsReSynced);
        }

        [Fact]
        public void ReportPickupFinalizesOrderAndReturnsThePdf()
        {
            _core.Upsert("Contact", new ContactInfo { Key = "C7" }, false);
            // Contact and physician keys point to an existing contact, so the pickup finds the
            // order's references in place.
            _core.Upsert("TestOrder", new TestOrderInfo { Key = "O7", ContactKey = "C7", PhysicianKey = "C7" }, false);
            Setup();
            foreach (var old in Directory.GetFiles(Common.InboxLocation)) File.Delete(old);
            var settings = Common.Settings;
            var pdf = new byte[] { 37, 80, 68, 70 };
            JournalIndex journal;
            using (var server = TestServer.Open(settings.Address, settings.Port, settings.User, settings.Pass))
            {
                // Same eleven-field name as the Cyrebex test: PDL5 becomes ItemKey and O7 names
                // the order. Here CASE9, the tenth field, ends up in OutcomePending.
                server.WriteAllBytes(settings.Inbox + "/InterPartner~CV19_LWP~QBX~A~TEST~TEST~20260101~X~O7~CASE9~PDL5.pdf", pdf);
                server.WriteAllBytes(settings.Inbox + "/InterPartner~CV19_LWP~QBX~short.pdf", pdf);

                journal = Assert.Single(_sync.GetNextJournals());
                Assert.Equal("PDL5", journal.ItemKey);
                Assert.DoesNotContain(server.ListDirectory(settings.Inbox), f => f.IsRegularFile);
            }
            Assert.True(File.Exists(Path.Combine(Common.InboxLocation, "InterPartner~CV19_LWP~QBX~short.ISSUE")));

            var report = _sync.UpdateCoreJournalItem(journal, null).ToObject<ReportInfo>();
            Assert.Equal(pdf, report.AttachmentFileBytes);
            var order = _core.Get<TestOrderInfo>("TestOrder", "O7");
            // QUABEBEX finalizes the order, where Cyrebex only moves it to InProgress.
            Assert.Equal(TestOrderStatus.Finalized, order.Status);
            Assert.Equal("Pending", order.Outcome);
            Assert.Equal("CASE9", order.OutcomePending);
            // Stored lower-cased: ClientKey "<qbx-test|pdl5>" gives "pdl5".
            Assert.Equal("pdl5", order.GetClientKey("qbx-test"));

            _sync.DataAccess.SetArchiveJournalRecord(journal.JournalRecordKey);
            Assert.False(File.Exists(journal.JournalRecordKey));
            // A journal whose file does not exist gives null rather than throwing.
            Assert.Null(_sync.UpdateCoreJournalItem(new JournalIndex { JournalRecordKey = "NONE.PDL5.1.2.pdf.Pending" }, null));
        }

        private class Uploader : ClientAccess
        {
            /// <summary>
            /// Exposes SendToFTP so the test can run one upload pass directly, with a null
            /// argument.
            /// </summary>
            public void Upload() { SendToFTP(null); }
        }

        [Fact]
        public async Task SubmitNewOrderUploadsToOutboxAndThrowsWhenOffline()
        {
            Setup();
            var settings = Common.Settings;
            foreach (var old in Directory.GetFiles(Common.OutboxLocation)) File.Delete(old);
            var order = new Dictionary<string, object> { { "Key", "O8" }, { "v9Tests", "COVID" } };
            _sync.DataAccess.SubmitNewOrder(order, order);
            // A queued file written by hand, with a lower-case "key" field, which is still
            // uploaded under its value, O9.
            File.WriteAllText(Path.Combine(Common.OutboxLocation, "O9.Order"), "{ \"key\": \"O9\", \"v9Tests\": \"FLU\", \"facilityLimsId\": \"L1\" }");
            // Without any key this file cannot be uploaded and becomes NOKEY.ERROR.
            File.WriteAllText(Path.Combine(Common.OutboxLocation, "NOKEY.Order"), "{ \"v9Tests\": \"FLU\" }");
            var upload = Task.Run(() => new Uploader().Upload());
            // Fails the test if the upload pass takes longer than 30 seconds. The await below
            // rethrows any exception from the pass.
            Assert.Same(upload, await Task.WhenAny(upload, Task.Delay(TimeSpan.FromSeconds(30))));
            await upload;
            using (var server = TestServer.Open(settings.Address, settings.Port, settings.User, settings.Pass))
            {
                var sent = server.ListDirectory(settings.Outbox).Single(f => f.Name.EndsWith("~O8.json"));
                // Uploaded names end with a fourteen-digit stamp, STOP and the order key.
                Assert.Matches(@"^InterPartner~CV19_LWP~AIMSPlatform~QBX~TEST~TEST~\d{14}~STOP~O8\.json$", sent.Name);
                Assert.Contains("COVID", server.ReadAllText(sent.FullName));
                server.DeleteFile(sent.FullName);
                var batch = server.ListDirectory(settings.Outbox).Single(f => f.Name.EndsWith("~O9.json"));
                Assert.Contains("L1", server.ReadAllText(batch.FullName));
                server.DeleteFile(batch.FullName);
            }
            // Only the keyless file is left; every file that was sent leaves the local queue.
            Assert.Equal(new[] { "NOKEY.ERROR" }, Directory.GetFiles(Common.OutboxLocation).Select(Path.GetFileName));

            var port = settings.Port;
            settings.Port = "1";
            try
            {
                // When the server cannot be reached, SubmitNewOrder throws rather than returning a
                // bad response. Assert.Throws demands exactly Exception, and the message must name
                // the order.
                var ex = Assert.Throws<Exception>(() => _sync.DataAccess.SubmitNewOrder(order, order));
                Assert.Contains("O8", ex.Message);
            }
            finally
            {
                settings.Port = port;
            }
        }

        [Fact]
        public void IsOnlineTellsWhetherTheServerAnswers()
        {
            Setup();
            Assert.True(_sync.DataAccess.IsOnline().IsGood);
            var port = Common.Settings.Port;
            var fingerprint = Common.Settings.HostKeyFingerprint;
            Common.Settings.Port = "1";
            try
            {
                var offline = _sync.DataAccess.IsOnline();
                Assert.False(offline.IsGood);
                Assert.NotEmpty(offline.Message);
                Common.SaveSettings();
                // SaveSettings wrote the changed Port to QUABEBEX.Settings.Json beside the test
                // binaries.
                Assert.Equal("1", FileStorage.LoadFromFile<AppSettings>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QUABEBEX.Settings.Json")).Port);
                Common.Settings.Port = port;
                // Right port but a wrong fingerprint: the host key is refused, so the server
                // counts as offline.
                Common.Settings.HostKeyFingerprint = "SHA256:another";
                Assert.False(_sync.DataAccess.IsOnline().IsGood);
            }
            finally
            {
                Common.Settings.Port = port;
                Common.Settings.HostKeyFingerprint = fingerprint;
                // Saves again so the settings file holds the working values for later tests.
                Common.SaveSettings();
            }
        }

        [Fact]
        public void ExtensionsConvertSexCodesAndDatabaseNulls()
        {
            Assert.Equal("Male", "GAWECA".ConvertSLSexToGender());
            // QUABEBEX maps "f" to Female, where the Cyrebex test uses a different code.
            Assert.Equal("Female", "f".ConvertSLSexToGender());
            Assert.Equal("Unknown", "U".ConvertSLSexToGender());
            Assert.Equal("X", "X".ConvertSLSexToGender());
            Assert.Null(DBNull.Value.DbNullToNull());
            Assert.Equal(DBNull.Value, ((object)null).NullToDbNull());
            var root = new InvalidOperationException("root");
            Assert.Same(root, new Exception("outer", new Exception("middle", root)).GetInnerException());
        }
    }
}
