/*
 * Plugs ClientAccess into the base synchronizer and turns downloaded report files into core
 * updates. Setup copies the client id, settings, core connection and logger into Common's statics,
 * which ClientAccess and every method here read. GetNextJournals triggers the SFTP download and
 * makes one journal per .Pending file in the Inbox. UpdateCoreJournalItem uses the order key in
 * that file name to mark the core TestOrder in progress and returns a Final report holding the PDF
 * bytes. FixFacilitys, FixTestOrders and FixReports page through core records 300 at a time to
 * move client keys onto this client id; FixClientKey runs those three once, guarded by a marker
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CORE;
using CORE.Synchronizing;
using Newtonsoft.Json.Linq;
using PnP;
using PnP.SyncSide;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Remoting.Messaging;
using System.Security.Policy;
using CORE.Repositories;
using System.Diagnostics;

namespace Cyrebex.SyncSide
{
    /// <summary>
    /// Holds no state of its own; everything goes through Common's statics, which it shares with
    /// ClientAccess.
    /// </summary>
    public class DataSynchronizer : PnP.SyncSide.DataSynchronizer
    {
        /// <summary>
        /// Gets the contact support email address
        /// </summary>
        public override string SupportEmailAddress { get { return Common.Settings.SupportEmailAddress; } }

        /// <summary>
        /// Gets this instances DataAccess - in the form of IClientAccess
        /// </summary>
        public override IClientAccess DataAccess { get { return Common.ClientAccess; } }

        /// <summary>
        /// Sets up the Synchronizer - we need to capture a few things (like Core) so that we can access CORE
        /// </summary>
        /// <param name="setupInfo">The setup information</param>
        public override void Setup(ClientSynchronizerSetup setupInfo)
        {
            // Stored before base.Setup runs; InboxLocation and OutboxLocation build their paths
            // from ClientId, and Common.Logger is assigned only here.
            Common.ClientId = setupInfo.AppId;
            Common.SyncSettings = setupInfo.Settings;
            Common.Core = setupInfo.CoreConnection;
            Common.Logger = setupInfo.Logger;
            base.Setup(setupInfo);
        }

        /// <summary>
        /// GetUpdatesFor is called for its download-and-rename step; the .Pending files it leaves,
        /// not its returned table, supply the journals.
        /// </summary>
        public override List<JournalIndex> GetNextJournals()
        {
            var tableName = "RR_REPORT_DELIVERY_QUEUE";
            var data = Common.ClientAccess.GetUpdatesFor(tableName, "", "", 0);
            // Every .Pending file in the Inbox is listed, including ones from earlier calls that
            // were never archived, since only SetArchiveJournalRecord deletes them.
            IEnumerable<string> reportFiles = Directory.EnumerateFiles(Common.InboxLocation, $"*.Pending");
            var journals = new List<JournalIndex>();
            foreach (var fullFileName in reportFiles)
            {
                // For K1.C1.test.S1.pdf.Pending the name without extension is K1.C1.test.S1.pdf,
                // so values[1] is the client key C1; a name with fewer than three dot parts would
                // throw and abort the whole listing.
                var fileName = Path.GetFileNameWithoutExtension(fullFileName);
                var values = fileName.Split('.');
                var forOrderKey = values[0];
                var clientKey = values[1];
                var stamp = values[2];

                var ji = new JournalIndex();
                ji.CrudAction = "Upsert";
                // ItemLocation and JournalRecordKey both carry the full file path, which
                // UpdateCoreJournalItem reads and SetArchiveJournalRecord deletes.
                ji.ItemKey = clientKey;
                ji.ItemLocation = fullFileName;
                ji.JournalRecordKey = fullFileName;
                ji.Priority = 100;
                ji.RepoName = "Report";
                journals.Add(ji);
            }
            return journals;
        }

        public override JObject UpdateCoreJournalItem(JournalIndex journal, JObject coreItem)
        {
            var jKey = journal.JournalRecordKey;
            var fileName = Path.GetFileNameWithoutExtension(jKey);
            var values = fileName.Split('.');
            // Positions follow RenameFileFromClient: for K1.C1.test.S1.pdf, forOrderKey is K1,
            // clientKey is C1, stamp holds the receiving-environment field test, and status holds
            // the stamp S1.
            var forOrderKey = values[0];
            var clientKey = values[1];
            var stamp = values[2];
            var status = values[3];

            var order = Common.Core.Get<TestOrderInfo>("TestOrder", forOrderKey);
            // A file whose order key has no TestOrder in core yields null instead of a report.
            if (order == null) return null;

            // Outcome becomes Pending, and OutcomePending takes values[2], which is test in the
            // example above.
            order.Outcome = "Pending";
            order.OutcomePending = stamp;
            order.UpsertClientKey(Common.ClientId, clientKey);
            order.Status = TestOrderStatus.InProgress;

            // The order is saved before the report is built, so it stays InProgress even if
            // reading the file below throws.
            Common.Core.Upsert<TestOrderInfo>("TestOrder", order, false);

            var rep = new ReportInfo();
            rep.AttachedToClientKey = clientKey;
            rep.AttachedToEntity = "TestOrder";
            rep.AttachedToKey = forOrderKey;
            rep.AttachedToRepo = "TestOrder";
            // The report's client key is the whole dotted name, K1.C1.test.S1.pdf in the example,
            // while AttachedToClientKey is just C1.
            rep.UpsertClientKey(Common.ClientId, fileName);
            rep.TypeOfReport = "Final";
            rep.Outcome = stamp;
            rep.DateReceived = DateTime.Now;
            // Loads the whole PDF into memory from the journal path; the file itself is deleted
            // only when the journal is archived.
            rep.AttachmentFileBytes = File.ReadAllBytes(jKey);

            return JObject.FromObject(rep);
        }


        /// <summary>
        /// Fixes the client key.
        /// </summary>
        private void FixClientKey()
        {
            // A marker file in AppPath makes this a one-time job. If any step throws, no marker is
            // written and the whole job, including the steps already done, runs again next time.
            var fixFile = Path.Combine(Common.AppPath, "FixingClientKeysFromNoLims.Startup.Complete");
            if (File.Exists(fixFile)) return;
            Common.Logger.LogEvent($"Started - FixClientKey Process for {Common.ClientId}....");

            FixFacilitys();
            FixTestOrders();
            FixReports();
            var stamps = new Dictionary<string, object>();
            stamps.Add("Facility", DateTime.Now);
            stamps.Add("TestOrder", DateTime.Now);
            stamps.Add("Reports", DateTime.Now);

            // Writing the marker last means it exists only after all three passes have finished.
            FileStorage.DumpToFile(fixFile, stamps);
            Common.Logger.LogEvent($"Completed - FixClientKey Process for {Common.ClientId}.");

        }

        /// <summary>
        /// Fixes the testOrders.
        /// </summary>
        private void PopOrders()
        {
            // Pages through TestOrders 300 at a time from page 1, continuing until a page comes
            // back empty.
            var filter = new QueryFilterInfo();
            filter.NumberPerPage = 300;
            filter.PageNumber = 1;
            filter.UseFacilityAccess = false;
            filter.UseHotDate = false;
            filter.ResourceName = "TestOrder";
            filter.Filters.Add(QueryFieldFilterInfo.IsNotNull("Key"));

            var orderCnt = 0;
            while (true)
            {
                var orders = Common.Core.Query(filter);
                var res = orders.Data;
                foreach (JObject jorder in res)
                {
                    var order = jorder.ToObject<TestOrderInfo>();
                    // Only orders still in Received status are flagged NeedsReSynced and saved;
                    // all others are left untouched.
                    if (order.Status != TestOrderStatus.Received) continue;
                    order.NeedsReSynced = true;
                    Common.Core.EntityUpdate("TestOrder", order);
                    orderCnt++;
                }

                //we are done if no results were returned from the query
                if (res.Count() == 0)
                {
                    Debug.WriteLine(orderCnt);
                    return;
                }

                //go to next page
                filter.PageNumber = filter.PageNumber + 1;
            }
        }


        /// <summary>
        /// Fixes the facilitys.
        /// </summary>
        private void FixFacilitys()
        {
            Common.Logger.LogEvent($"Started - FixFacilitys Process for {Common.ClientId}.....");

            // Uses the same paging pattern over facilities that have a LimsId; the updates keep
            // LimsId, so page numbers stay aligned with the filtered set.
            var filter = new QueryFilterInfo();
            filter.NumberPerPage = 300;
            filter.PageNumber = 1;
            filter.UseFacilityAccess = false;
            filter.UseHotDate = false;
            filter.ResourceName = "Facility";
            filter.Filters.Add(QueryFieldFilterInfo.IsNotNull("LimsId"));

            var facilityCnt = 0;
            while (true)
            {
                var facilitys = Common.Core.Query(filter);
                var res = facilitys.Data;
                if (res.Count() == 0)
                {
                    break;
                }
                foreach (JObject jfacility in res)
                {
                    var facility = jfacility.ToObject<FacilityInfo>();
                    var theLimsKey = facility.LimsId;

                    // ClientKey is blanked, then LimsId is stored as the key for this client id.
                    facility.ClientKey = string.Empty;
                    facility.UpsertClientKey(Common.ClientId, theLimsKey);
                    Common.Core.Upsert<FacilityInfo>("Facility", facility, false);
                }

                //go to next page
                filter.PageNumber = filter.PageNumber + 1;
            }
            Common.Logger.LogEvent($"Completed - FixFacilitys Process for {Common.ClientId} did {facilityCnt} items.");

        }

        /// <summary>
        /// Fixes the testOrders.
        /// </summary>
        private void FixTestOrders()
        {
            Common.Logger.LogEvent($"Started - FixTestOrders Process for {Common.ClientId}....");
            var filter = new QueryFilterInfo();
            filter.NumberPerPage = 300;
            filter.PageNumber = 1;
            filter.UseFacilityAccess = false;
            filter.UseHotDate = false;
            filter.ResourceName = "TestOrder";
            filter.Filters.Add(QueryFieldFilterInfo.IsNotNull("Key"));
            var orderCnt = 0;
            while (true)
            {
                var orders = Common.Core.Query(filter);
                var res = orders.Data;

                if (res.Count() == 0)
                {
                    break;
                }
                foreach (JObject jorder in res)
                {
                    var order = jorder.ToObject<TestOrderInfo>();
                    // Only orders holding a key under the client id nolims are changed; that key
                    // is stored again under Common.ClientId after ClientKey is blanked.
                    var originalLimsKey = order.GetClientKey("nolims");
                    if (string.IsNullOrEmpty(originalLimsKey)) continue;

                    order.ClientKey = string.Empty;
                    order.UpsertClientKey(Common.ClientId, originalLimsKey);
                    Common.Core.Upsert<TestOrderInfo>("TestOrder", order, false);
                    orderCnt++;
                }

                //go to next page
                filter.PageNumber = filter.PageNumber + 1;
            }
            Common.Logger.LogEvent($"Completed - FixTestOrders Process for {Common.ClientId} did {orderCnt}.");
        }

        /// <summary>
        /// Fixes the reports.
        /// </summary>
        private void FixReports()
        {
            Common.Logger.LogEvent($"Started - FixReports Process for {Common.ClientId}....");
            var filter = new QueryFilterInfo();
            filter.NumberPerPage = 300;
            filter.PageNumber = 1;
            filter.UseFacilityAccess = false;
            filter.UseHotDate = false;
            filter.ResourceName = "Reporting";
            filter.Filters.Add(QueryFieldFilterInfo.IsNotNull("Key"));
            var reportCnt = 0;
            while (true)
            {
                var reports = Common.Core.Query(filter);
                var res = reports.Data;
                if (res.Count() == 0)
                {
                    break;
                }
                foreach (JObject jreport in res)
                {
                    var report = jreport.ToObject<ReportInfo>();
                    // Follows the same rule as FixTestOrders: a report without a nolims key is
                    // skipped and not counted in reportCnt.
                    var originalLimsKey = report.GetClientKey("nolims");
                    if (string.IsNullOrEmpty(originalLimsKey)) continue;

                    report.ClientKey = string.Empty;
                    report.UpsertClientKey(Common.ClientId, originalLimsKey);
                    Common.Core.Upsert<ReportInfo>("Reporting", report, false);
                    reportCnt++;
                }

                //go to next page
                filter.PageNumber = filter.PageNumber + 1;
            }

            Common.Logger.LogEvent($"Completed - FixReports Process for {Common.ClientId} did {reportCnt}.");
        }

        /// <summary>
        /// Moves every TestOrder that the query returns for FacilityKey equal to oldKey onto
        /// newFacKey, saving each one with Upsert.
        /// </summary>
        private void FixIt()
        {
            var newFacKey = "FIDPA200000188";
            var oldKey = "9E281999-54D0-44FC-8CBE-07370CA5DACC";

            var qfacility = QueryFieldFilterInfo.EqualsValue("FacilityKey", oldKey);
            var orders = Common.Core.Query("TestOrder", new List<QueryFieldFilterInfo>() { qfacility });
            foreach (JObject jorder in orders.Data)
            {
                var order = jorder.ToObject<TestOrderInfo>();
                order.FacilityKey = newFacKey;
                Common.Core.Upsert<TestOrderInfo>("TestOrder", order, false);
            }


        }
    }
}
