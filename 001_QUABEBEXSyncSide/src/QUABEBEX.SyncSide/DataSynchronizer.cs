/*
 * Extends the PnP sync-side synchronizer for one client. Setup fills the shared Common statics,
 * then repairs test orders whose contact or physician keys point at Contact records that no longer
 * exist. The repair helpers page through Core queries 300 records at a time and write changes back
 * through Upsert or EntityUpdate. A case-insensitive dictionary of old-to-new contact keys is
 * shared by the repair scan, the duplicate-contact helpers and a final pass that rewrites every
 * order still using an old key, and it is saved to a JSON file between runs. On the journal side,
 * pending report files in the inbox become Report upsert journals, and each journal later
 * finalizes its test order and yields a report that carries the file's bytes.
 */
using CORE;
using CORE.Logging;
using CORE.Repositories;
using CORE.Synchronizing;
using QUABEBEX;
using QUABEBEX.SyncSide;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PnP;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PnP.SyncSide;

namespace QUABEBEX.SyncSide
{
    public class DataSynchronizer : PnP.SyncSide.DataSynchronizer
    {
        /// <summary>
        /// Read from Common.Settings on every access, so it reflects whichever settings object
        /// Common holds at that moment.
        /// </summary>
        public override string SupportEmailAddress
        {
            get
            {
                return Common.Settings.SupportEmailAddress;
            }
        }

        public override IClientAccess DataAccess
        {
            get
            {
                return Common.ClientAccess;
            }
        }

        /// <summary>
        /// Copies the app id, settings, Core connection and logger into the static Common holder
        /// that every helper below reads, then defers to the base setup, then runs the contact
        /// repair.
        /// </summary>
        public override void Setup(ClientSynchronizerSetup setupInfo)
        {
            Common.ClientId = setupInfo.AppId;
            Common.SyncSettings = setupInfo.Settings;
            Common.Core = setupInfo.CoreConnection;
            Common.Logger = setupInfo.Logger;
            base.Setup(setupInfo);
            // Runs on every setup, so each time the synchronizer is set up it scans all test
            // orders and runs the key-replacement pass.
            FixTestOrderContacts();
        }


        /// <summary>
        /// One-time key migration guarded by a marker file in Common.AppPath: facilities, test
        /// orders and reports are rewritten in that order, and the marker is written afterwards.
        /// </summary>
        private void FixClientKey()
        {
            var flag = Path.Combine(Common.AppPath, "FixingClientKeysFromNoLims.Startup.Complete");
            // Only the marker's existence is checked here; its content is never read back.
            if (File.Exists(flag)) return;
            Common.Logger.LogEvent($"Started - FixClientKey Process for {Common.ClientId}....");
            FixFacilitys();
            FixTestOrders();
            FixReports();
            Dictionary<string, object> keepforever = new Dictionary<string, object>();
            keepforever.Add("Facility", DateTime.Now);
            keepforever.Add("TestOrder", DateTime.Now);
            keepforever.Add("Reports", DateTime.Now);
            // The marker is written only after all three fixes return, so an exception in any of
            // them leaves no marker and the whole sequence runs again next time.
            FileStorage.DumpToFile(flag, keepforever);
            Common.Logger.LogEvent($"Completed - FixClientKey Process for {Common.ClientId}.");
        }

        /// <summary>
        /// Flags every TestOrder with status Received for resync, paging forward until a page comes
        /// back empty.
        /// </summary>
        private void PopOrders()
        {
            QueryFilterInfo q = new QueryFilterInfo();
            q.NumberPerPage = 300;
            q.PageNumber = 1;
            q.UseFacilityAccess = false;
            q.UseHotDate = false;
            q.ResourceName = "TestOrder";
            q.Filters.Add(QueryFieldFilterInfo.IsNotNull("Key"));
            int i = 0;
            while (true)
            {
                var res = Common.Core.Query(q);
                var data = res.Data;
                foreach (var item in data)
                {
                    TestOrderInfo to = ((JObject)item).ToObject<TestOrderInfo>();
                    if (to.Status != TestOrderStatus.Received) continue;
                    to.NeedsReSynced = true;
                    Common.Core.EntityUpdate("TestOrder", to);
                    i++;

                }
                // Emptiness is checked after the page is processed, and an empty page ends the
                // loop; the number of flagged orders goes only to debug output.
                if (data.Count() == 0)
                {
                    Debug.WriteLine(i);
                    return;
                }
                q.PageNumber++;
            }
        }

        /// <summary>
        /// Rebuilds each facility's client key from its LimsId and Common.ClientId, skipping
        /// facilities whose key already has the expected form.
        /// </summary>
        private void FixFacilitys()
        {
            Common.Logger.LogEvent($"Started - FixFacilitys Process for {Common.ClientId}.....");
            QueryFilterInfo q = new QueryFilterInfo();
            q.NumberPerPage = 300;
            q.PageNumber = 1;
            q.UseFacilityAccess = false;
            q.UseHotDate = false;
            q.ResourceName = "Facility";
            q.Filters.Add(QueryFieldFilterInfo.IsNotNull("LimsId"));
            int i = 0;
            while (true)
            {
                var res = Common.Core.Query(q);
                var data = res.Data;
                if (data.Count() == 0)
                {
                    break;
                }
                foreach (var item in data)
                {
                    FacilityInfo facility = ((JObject)item).ToObject<FacilityInfo>();
                    var key = facility.LimsId;
                    // The comparison is lower-cased, e.g. ClientId "Abc" and LimsId "F12" give
                    // "<abc|f12>", which counts as already fixed.
                    if (facility.ClientKey == $"<{Common.ClientId}|{key}>".ToLower()) continue;
                    // ClientKey is cleared first so the old value is discarded before
                    // UpsertClientKey sets the entry for Common.ClientId.
                    facility.ClientKey = string.Empty;
                    facility.UpsertClientKey(Common.ClientId, key);
                    Common.Core.Upsert("Facility", facility, false);
                }
                // Paging forward works because LimsId is not changed, so updated facilities stay
                // in the filtered set and the pages keep their order.
                q.PageNumber += 1;

            }
            Common.Logger.LogEvent($"Completed - FixFacilitys Process for {Common.ClientId} did {i} items.");

        }

        /// <summary>
        /// Moves each test order's key stored under "nolims" to an entry under Common.ClientId,
        /// replacing the whole ClientKey value.
        /// </summary>
        private void FixTestOrders()
        {
            Common.Logger.LogEvent($"Started - FixTestOrders Process for {Common.ClientId}....");
            QueryFilterInfo q = new QueryFilterInfo();
            q.NumberPerPage = 300;
            q.PageNumber = 1;
            q.UseFacilityAccess = false;
            q.UseHotDate = false;
            q.ResourceName = "TestOrder";
            q.Filters.Add(QueryFieldFilterInfo.IsNotNull("Key"));
            int i = 0;
            while (true)
            {
                var res = Common.Core.Query(q);
                var data = res.Data;
                if (data.Count() == 0)
                {
                    break;
                }
                foreach (var item in data)
                {
                    TestOrderInfo to = ((JObject)item).ToObject<TestOrderInfo>();
                    var key = to.GetClientKey("nolims");
                    // Orders with no "nolims" key are left untouched and are not counted in the
                    // logged total.
                    if (String.IsNullOrEmpty(key)) continue;
                    to.ClientKey = string.Empty;
                    to.UpsertClientKey(Common.ClientId, key);
                    Common.Core.Upsert("TestOrder", to, false);
                    i++;
                }
                q.PageNumber += 1;

            }
            Common.Logger.LogEvent($"Completed - FixTestOrders Process for {Common.ClientId} did {i}.");

        }

        /// <summary>
        /// Same migration as FixTestOrders, applied to the "Reporting" resource.
        /// </summary>
        private void FixReports()
        {
            Common.Logger.LogEvent($"Started - FixReports Process for {Common.ClientId}....");
            QueryFilterInfo q = new QueryFilterInfo();
            q.NumberPerPage = 300;
            q.PageNumber = 1;
            q.UseFacilityAccess = false;
            q.UseHotDate = false;
            q.ResourceName = "Reporting";
            q.Filters.Add(QueryFieldFilterInfo.IsNotNull("Key"));
            int i = 0;
            while (true)
            {
                var res = Common.Core.Query(q);
                var data = res.Data;
                if (data.Count() == 0)
                {
                    break;
                }
                foreach (var item in data)
                {
                    ReportInfo report = ((JObject)item).ToObject<ReportInfo>();
                    var key = report.GetClientKey("nolims");
                    if (String.IsNullOrEmpty(key)) continue;
                    report.ClientKey = string.Empty;
                    report.UpsertClientKey(Common.ClientId, key);
                    Common.Core.Upsert("Reporting", report, false);
                    i++;

                }
                q.PageNumber += 1;

            }
            Common.Logger.LogEvent($"Completed - FixReports Process for {Common.ClientId} did {i}.");

        }

        /// <summary>
        /// Clears NeedsReSynced on every test order that has it set.
        /// </summary>
        private void SetAllResyncToFalse()
        {

            QueryFilterInfo q = new QueryFilterInfo();
            q.NumberPerPage = 300;
            q.PageNumber = 1;
            q.UseFacilityAccess = false;
            q.UseHotDate = false;
            q.ResourceName = "TestOrder";
            q.Filters.Add(QueryFieldFilterInfo.EqualsValue("NeedsReSynced", true));

            // The page number is never advanced. Each pass re-reads page 1, and each order saved
            // with the flag false leaves the NeedsReSynced == true filter, so the loop ends once
            // none remain.
            while (true)
            {
                var res = Common.Core.Query(q);
                var data = res.Data;
                if (data.Count() == 0)
                {
                    return;
                }
                foreach (var item in data)
                {
                    TestOrderInfo to = ((JObject)item).ToObject<TestOrderInfo>();
                    to.NeedsReSynced = false;
                    Common.Core.Upsert<TestOrderInfo>("TestOrder", to, false);
                }

            }
        }

        /// <summary>
        /// Repairs the contact and physician links of a listed set of orders, marks each of them
        /// for resync, then rewrites every other order that uses a replaced key.
        /// </summary>
        private void RePop()
        {
            SetAllResyncToFalse();
            // The file holds a JSON list of TestOrder keys to process.
            var items = FileStorage.LoadFromFile<List<string>>(@"T:\Temp\OIDSToRePOP.json");
            var keySet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in items)
            {
                var to = Common.Core.Get<TestOrderInfo>("TestOrder", key);
                //UPDATE Contact
                var contactKey = to.ContactKey;
                // The key map ignores case, so a previously seen bad key is replaced without
                // another Core lookup.
                if (contactKey != null && keySet.ContainsKey(contactKey)) to.ContactKey = keySet[contactKey];
                else if (contactKey != null)
                {
                    var c = Common.Core.Get<ContactInfo>("Contact", contactKey);

                    if (c == null)
                    {
                        // A replacement is looked up or created only when the referenced contact
                        // no longer exists; an existing contact leaves the key unchanged.
                        c = GetOrAddReportingContactBaseOnOrder(to, keySet);
                        if (contactKey != c.Key)
                        {
                            to.ContactKey = c.Key;
                            keySet.Add(contactKey, c.Key);
                        }
                    }
                }

                //UPDATE Physician
                contactKey = to.PhysicianKey;
                if (contactKey != null && keySet.ContainsKey(contactKey)) to.PhysicianKey = keySet[contactKey];
                else if (contactKey != null)
                {
                    var p = Common.Core.Get<ContactInfo>("Contact", contactKey);

                    if (p == null)
                    {
                        p = GetOrAddPhysicianContactBaseOnOrder(to, keySet);
                        if (contactKey != p.Key)
                        {
                            to.PhysicianKey = p.Key;
                            keySet.Add(contactKey, p.Key);
                        }
                    }
                }
                // Every listed order is flagged and written, even when neither key changed.
                to.NeedsReSynced = true;
                Common.Core.EntityUpdate("TestOrder", to);

            }
            // Overwrites the saved map that FixTestOrderContacts loads at its start.
            FileStorage.DumpToFile(@"T:\Temp\DC_KeySet.json", keySet);

            // Each recorded bad key is swept from ContactKey and PhysicianKey on all orders,
            // including orders not in the list.
            foreach (var pair in keySet)
            {
                var badKey = pair.Key;
                var goodKey = pair.Value;
                ReplaceAllOrdersWithContact(badKey, goodKey);
            }
        }

        /// <summary>
        /// Scans all test orders for contact or physician keys that point at missing contacts. It
        /// replaces them through the saved and growing key map, or through a matching or newly
        /// created contact, and writes back and flags only the orders it changed.
        /// </summary>
        private void FixTestOrderContacts()
        {
            // Clearing every flag first means the flags left set after the scan come from this
            // pass.
            SetAllResyncToFalse();

            QueryFilterInfo q = new QueryFilterInfo();
            q.NumberPerPage = 300;
            q.PageNumber = 1;
            q.UseFacilityAccess = false;
            q.UseHotDate = false;
            q.ResourceName = "TestOrder";
            q.Filters.Add(QueryFieldFilterInfo.IsNotNull("Key"));
            var keySet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Seeds the map with mappings from earlier runs, so orders already known to use a bad
            // key are fixed without querying Core.
            var savedKeySet = FileStorage.LoadFromFile< Dictionary<string, string>>(@"T:\Temp\DC_KeySet.json");
            // Copying with Add into the case-insensitive dictionary throws ArgumentException if
            // the file holds two keys that differ only by case.
            foreach (var pair in savedKeySet) keySet.Add(pair.Key, pair.Value);

            while (true)
            {
                var res = Common.Core.Query(q);
                var data = res.Data;
                if (data.Count() == 0)
                {
                    break;
                }
                foreach (var item in data)
                {
                    TestOrderInfo to = ((JObject)item).ToObject<TestOrderInfo>();
                    var orderFixed = false;
                    //UPDATE Contact
                    var contactKey = to.ContactKey;
                    // A known bad key is swapped directly and counts as a fix even though no
                    // contact lookup happens.
                    if (contactKey != null && keySet.ContainsKey(contactKey))
                    {
                        to.ContactKey = keySet[contactKey];
                        orderFixed = true;
                    }
                    else if (contactKey != null)
                    {
                        ContactInfo c = Common.Core.Get<ContactInfo>("Contact", contactKey);
                        if (c == null)
                        {
                            // For an inactive or missing facility, continue skips the rest of this
                            // order, including its physician check and the save.
                            if (!IsFacilityActive(to.FacilityKey)) continue;
                            orderFixed = true;
                            c = GetOrAddReportingContactBaseOnOrder(to, keySet);
                            // A mapping is recorded only when the found or created contact carries
                            // a different key than the one the order referenced.
                            if (contactKey != c.Key)
                            {
                                to.ContactKey = c.Key;
                                keySet.Add(contactKey, c.Key);
                            }
                        }
                    }

                    //UPDATE Physician
                    contactKey = to.PhysicianKey;
                    if (contactKey != null && keySet.ContainsKey(contactKey))
                    {
                        to.PhysicianKey = keySet[contactKey];
                        orderFixed = true;
                    }
                    else if (contactKey != null)
                    {
                        ContactInfo p = Common.Core.Get<ContactInfo>("Contact", contactKey);
                        if (p == null)
                        {
                            if (!IsFacilityActive(to.FacilityKey)) continue;
                            orderFixed = true;
                            p = GetOrAddPhysicianContactBaseOnOrder(to, keySet);
                            if (contactKey != p.Key)
                            {
                                to.PhysicianKey = p.Key;
                                keySet.Add(contactKey, p.Key);
                            }
                        }
                    }
                    // Orders with no change are neither saved nor flagged.
                    if (orderFixed)
                    {
                        to.NeedsReSynced = true;
                        Common.Core.EntityUpdate("TestOrder", to);
                    }
                }
                q.PageNumber += 1;

            }
            //Write new Dictionary to file.
            FileStorage.DumpToFile(@"T:\Temp\DC_KeySet.json", keySet);

            // Mappings from the saved file, from this scan and from deleted duplicates are all
            // applied, so every order still holding a bad key in either field is pointed at its
            // replacement.
            foreach (var pair in keySet)
            {
                var badKey = pair.Key;
                var goodKey = pair.Value;
                ReplaceAllOrdersWithContact(badKey, goodKey);
            }
        }

        /// <summary>
        /// Returns false when the facility does not exist; otherwise the facility is active only if
        /// its InternalStatus is PortalStatus.Active.
        /// </summary>
        private bool IsFacilityActive(string facilityKey)
        {
            var f = Common.Core.Get<FacilityInfo>("Facility", facilityKey);
            if (f == null) return false;
            return f.InternalStatus == CORE.Enums.PortalStatus.Active;
        }

        /// <summary>
        /// Finds Reporting contacts with the order's contact first name, last name and facility.
        /// The first match is kept, and every further match is mapped to it and deleted. If there
        /// is no match, a new contact is built from the order's Contact* fields.
        /// </summary>
        private ContactInfo GetOrAddReportingContactBaseOnOrder(TestOrderInfo to, Dictionary<string, string> keySet)
        {
            List<QueryFieldFilterInfo> filters = new List<QueryFieldFilterInfo>();
            ContactInfo goodRec = new ContactInfo();

            filters.Add(QueryFieldFilterInfo.EqualsValue("FirstName", to.ContactFirstName));
            filters.Add(QueryFieldFilterInfo.EqualsValue("LastName", to.ContactLastName));
            filters.Add(QueryFieldFilterInfo.EqualsValue("FacilityKey", to.FacilityKey));
            filters.Add(QueryFieldFilterInfo.EqualsValue("ContactType", "Reporting"));
            var c = Common.Core.Query("Contact", filters);
            // Example: matches A, B and C return A, add B→A and C→A to keySet, and delete B and C.
            if (c != null && c.Data.Count() > 0)
            {
                var count = 0;
                foreach (var item in c.Data)
                {
                    var contact = ((JObject)item).ToObject<ContactInfo>();
                    if (count == 0)
                    {
                        goodRec = contact;
                        count = 1;
                    }
                    else
                    {
                        // Dictionary.Add throws if this duplicate's key is already in the map, for
                        // example from the saved file.
                        keySet.Add(contact.Key, goodRec.Key);
                        Common.Core.Delete("Contact", contact.Key);
                    }
                }
                return goodRec;
            }
            else
            {
                var con = new ContactInfo();

                // The new contact reuses the key the order already references. If Upsert keeps
                // that key, the caller sees no key change and records no mapping.
                con.Key = to.ContactKey;
                con.FacilityKey = to.FacilityKey;
                con.LastName = to.ContactLastName;
                con.FirstName = to.ContactFirstName;
                con.Address = to.ContactAddress;
                con.Address2 = to.ContactAddress2;
                con.City = to.ContactCity;
                con.Country = to.ContactCountry;
                con.Email = to.ContactEmail;
                con.Npi = to.ContactNpi;
                con.PhoneFax = to.ContactPhoneFax;
                con.PhoneMain = to.ContactPhoneMain;
                con.State = to.ContactState;
                con.ZipCode = to.ContactZipCode;
                con.ContactType = "Reporting";

                return Common.Core.Upsert("Contact", con, false);
            }
        }

        /// <summary>
        /// Mirror of the Reporting helper for the physician: it matches on the order's physician
        /// names and facility with ContactType "Physician" and builds new contacts from the
        /// Physician* fields.
        /// </summary>
        private ContactInfo GetOrAddPhysicianContactBaseOnOrder(TestOrderInfo to, Dictionary<string, string> keySet)
        {
            List<QueryFieldFilterInfo> filters = new List<QueryFieldFilterInfo>();
            ContactInfo goodRec = new ContactInfo();

            filters.Add(QueryFieldFilterInfo.EqualsValue("FirstName", to.PhysicianFirstName));
            filters.Add(QueryFieldFilterInfo.EqualsValue("LastName", to.PhysicianLastName));
            filters.Add(QueryFieldFilterInfo.EqualsValue("FacilityKey", to.FacilityKey));
            filters.Add(QueryFieldFilterInfo.EqualsValue("ContactType", "Physician"));
            var c = Common.Core.Query("Contact", filters);
            if (c != null && c.Data.Count() > 0)
            {
                var count = 0;
                foreach (var item in c.Data)
                {
                    var contact = ((JObject)item).ToObject<ContactInfo>();
                    if (count == 0)
                    {
                        goodRec = contact;
                        count = 1;
                    }
                    else
                    {
                        keySet.Add(contact.Key, goodRec.Key);
                        Common.Core.Delete("Contact", contact.Key);
                    }
                }
                return goodRec;
            }
            else
            {
                var con = new ContactInfo();

                con.Key = to.PhysicianKey;
                con.FacilityKey = to.FacilityKey;
                con.LastName = to.PhysicianLastName;
                con.FirstName = to.PhysicianFirstName;
                con.Address = to.PhysicianAddress;
                con.Address2 = to.PhysicianAddress2;
                con.City = to.PhysicianCity;
                con.Country = to.PhysicianCountry;
                con.Email = to.PhysicianEmail;
                con.Npi = to.PhysicianNpi;
                con.PhoneFax = to.PhysicianPhoneFax;
                con.PhoneMain = to.PhysicianPhoneMain;
                con.State = to.PhysicianState;
                con.ZipCode = to.PhysicianZipCode;
                con.ContactType = "Physician";

                return Common.Core.Upsert("Contact", con, false);
            }
        }



        /// <summary>
        /// Points every test order whose ContactKey, and then every one whose PhysicianKey, equals
        /// sourceKey at destinationKey.
        /// </summary>
        private void ReplaceAllOrdersWithContact(string sourceKey, string destinationKey)
        {
            QueryFilterInfo q = new QueryFilterInfo();
            q.NumberPerPage = 300;
            q.PageNumber = 1;
            q.UseFacilityAccess = false;
            q.UseHotDate = false;
            q.ResourceName = "TestOrder";
            q.Filters.Add(QueryFieldFilterInfo.EqualsValue("ContactKey", sourceKey));

            // Stays on page 1, because each rewritten order no longer matches the ContactKey
            // filter, so the matching set shrinks until the page comes back empty.
            while (true)
            {
                var res = Common.Core.Query(q);
                var data = res.Data;
                if (data.Count() == 0)
                {
                    break;
                }
                foreach (var item in data)
                {
                    TestOrderInfo to = ((JObject)item).ToObject<TestOrderInfo>();
                    to.ContactKey = destinationKey;
                    Common.Core.Upsert<TestOrderInfo>("TestOrder", to, false);
                }

            }

            // The same query object is reused with only the filter swapped; the page number is
            // still 1, so the physician loop drains the same way.
            q.Filters.Clear();
            q.Filters.Add(QueryFieldFilterInfo.EqualsValue("PhysicianKey", sourceKey));
            while (true)
            {
                var res = Common.Core.Query(q);
                var data = res.Data;
                if (data.Count() == 0)
                {
                    return;
                }
                foreach (var item in data)
                {
                    TestOrderInfo to = ((JObject)item).ToObject<TestOrderInfo>();
                    to.PhysicianKey = destinationKey;
                    Common.Core.Upsert<TestOrderInfo>("TestOrder", to, false);
                }
            }
        }

        /// <summary>
        /// Same drain as SetAllResyncToFalse; it also counts the orders it clears in i.
        /// </summary>
        private void CleanNeedsResync()
        {

            QueryFilterInfo q = new QueryFilterInfo();
            q.NumberPerPage = 300;
            q.PageNumber = 1;
            q.UseFacilityAccess = false;
            q.UseHotDate = false;
            q.ResourceName = "TestOrder";
            q.Filters.Add(QueryFieldFilterInfo.EqualsValue("NeedsReSynced", true));
            int i = 0;
            while (true)
            {
                var res = Common.Core.Query(q);
                var data = res.Data;
                if (data.Count() == 0)
                {
                    return;
                }
                foreach (var item in data)
                {
                    TestOrderInfo to = ((JObject)item).ToObject<TestOrderInfo>();
                    to.NeedsReSynced = false;
                    i = i + 1;
                    Common.Core.Upsert<TestOrderInfo>("TestOrder", to, false);
                }

            }
        }

        /// <summary>
        /// Reads only the first page of up to 300 contacts; the assignments below are made on each
        /// deserialized object in turn.
        /// </summary>
        private void FindContact()
        {
            QueryFilterInfo q = new QueryFilterInfo();
            q.NumberPerPage = 300;
            q.PageNumber = 1;
            q.UseFacilityAccess = false;
            q.UseHotDate = false;
            q.ResourceName = "Contact";


            var res = Common.Core.Query(q);
            var data = res.Data;
            foreach (var item in data)
            {
                ContactInfo c = ((JObject)item).ToObject<ContactInfo>();
                c.Key = "CNTDC200000604";
                c.LastName = "Sample";
                c.Id = Guid.Empty;
                c.FirstName = "Pat";
                c.PhoneMain = "555-010-0000";
                c.ContactType = "Reporting";
                c.FacilityKey = "FIDDC200000020";

            }
        }

        /// <summary>
        /// Turns each "*.Pending" file in Common.InboxLocation into an Upsert journal for the
        /// Report repository at priority 100, after first calling GetUpdatesFor on the client
        /// access.
        /// </summary>
        public override List<JournalIndex> GetNextJournals()
        {
            Common.ClientAccess.GetUpdatesFor("RR_REPORT_DELIVERY_QUEUE", "", "", 0);
            var files = Directory.EnumerateFiles(Common.InboxLocation, "*.Pending");
            List<JournalIndex> journals = new List<JournalIndex>();
            foreach (var file in files)
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // The name without extension is dot-separated, e.g. "K1.C7.X.P2.E3.Pending" gives
                // ItemKey "C7". Fewer than three tokens throws IndexOutOfRangeException.
                var tokens = name.Split('.');
                var id = tokens[0];
                var pdl = tokens[1]; //pdl the case number
                var outcome = tokens[2];
                JournalIndex journal = new JournalIndex();
                journal.CrudAction = "Upsert";
                journal.ItemKey = pdl;
                journal.ItemLocation = file;
                // The full path doubles as the record key, so UpdateCoreJournalItem can re-parse
                // the name and read the file again.
                journal.JournalRecordKey = file;
                journal.Priority = 100;
                journal.RepoName = "Report";
                journals.Add(journal);

            }
            return journals;
        }

        /// <summary>
        /// Finalizes the test order named by the file's first token and returns a Final report,
        /// built from the file, attached to that order.
        /// </summary>
        public override JObject UpdateCoreJournalItem(JournalIndex journal, JObject coreItem)
        {
            var file = journal.JournalRecordKey;
            var name = Path.GetFileNameWithoutExtension(file);
            var tokens = name.Split('.');
            var id = tokens[0];
            var pdl = tokens[1]; //pdl the case number
            var outcome = tokens[2];
            // This method needs five tokens, two more than GetNextJournals reads, so a file listed
            // with three or four tokens throws here.
            var parentCaseNumber = tokens[3];
            var parentExtraId = tokens[4];
            var to = Common.Core.Get<TestOrderInfo>("TestOrder", id);
            // A missing order yields null, and the order is not updated.
            if (to == null) return null;

            to.Outcome = "Pending";
            to.OutcomePending = parentCaseNumber;
            // The case-number token becomes the order's client key under Common.ClientId.
            to.UpsertClientKey(Common.ClientId, pdl);
            to.Status = TestOrderStatus.Finalized;
            Common.Core.Upsert<TestOrderInfo>("TestOrder", to, false);


            ReportInfo report = new ReportInfo();
            report.AttachedToClientKey = pdl;
            report.AttachedToEntity = "TestOrder";
            report.AttachedToKey = id;
            report.AttachedToRepo = "TestOrder";
            // The report's client key is the whole file name without extension, so each pending
            // file in the inbox gives a different key.
            report.UpsertClientKey(Common.ClientId, name);
            report.TypeOfReport = "Final";
            report.Outcome = parentCaseNumber;
            report.DateReceived = DateTime.Now;
            // The entire file is read into memory and embedded in the returned JSON.
            report.AttachmentFileBytes = File.ReadAllBytes(file);


            return JObject.FromObject(report);



        }


    }
}
