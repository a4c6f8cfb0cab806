/*
 * Exchanges files with a remote SFTP drop in both directions. GetUpdatesFor downloads PDFs that
 * carry the client's name prefix into the Inbox and renames each to a dot-separated .Pending name,
 * or to .ISSUE when the name cannot be parsed; DataSynchronizer turns the .Pending files into
 * journals. SubmitNewOrder writes .Order files to the Outbox. SendToFTP runs once from the
 * constructor and then on a timer: it batches those files as .Pending, uploads each batch as a
 * TSV, then deletes the .Pending files on success or turns them back into .Order on failure.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json.Linq;
using PnP;
using PnP.SyncSide;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CORE;
using CORE.Repositories;
using CORE.Interfaces;
using CORE.RequestAndResponses;
using CORE.Synchronizing;

namespace Cyrebex.SyncSide
{
    public class ClientAccess : IClientAccess
    {
        /// <summary>
        /// True while SendToFTP runs; a call that finds it set returns at once instead of scanning
        /// the Outbox again.
        /// </summary>
        private bool _isRunning = false;
        private System.Threading.Timer _uploadTimer;

        private AppSettings Settings
        { get { return Common.Settings; } }

        private string ClientCode
        { get { return Settings.ClientCode; } }

        private string InboxLocation
        { get { return Common.InboxLocation; } }

        private ILogger Logger
        { get { return Common.Logger; } }

        /// <summary>
        /// DataAccess is assigned before SetupTimer because SetupTimer runs a full send
        /// synchronously, so construction blocks until that first upload attempt ends.
        /// </summary>
        public ClientAccess()
        {
            DataAccess = new SFTPDataAccess(Settings);
            SetupTimer();
        }

        public TimeZoneInfo TimeZone
        { get { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); } }

        public string ModelKey
        { get { return ""; } }

        public bool MustHaveContact
        { get { return true; } }


        public bool SyncAllPatients
        { get { return false; } }

        internal SFTPDataAccess DataAccess { get; }

        public object GetNextHotStamp()
        {
            return Encoding.UTF8.GetBytes(DateTime.Now.ToString());
        }

        public void InformLabPersonal(SynchronizeProcessInfo info)
        {
        }

        public MessageResponse IsOnline()
        {
            return DataAccess.IsOnline(false);
        }

        /// <summary>
        /// The parameters play no part and the result is always an empty table; the real output is
        /// the .Pending files left in InboxLocation.
        /// </summary>
        public DataTable GetUpdatesFor(string tableName, string uniqueKeyField, object hotStamp, int pageNumber)
        {
            // With ClientCode ABC this is FileNameStartsWith plus ~ABC~. It is passed to the
            // download and reused as the local search pattern, so only files with this client's
            // prefix are renamed.
            string startsWithName = FileNameStartsWith + "~" + Settings.ClientCode + "~";
            DataAccess.GetFilesFromInbox(startsWithName, InboxLocation);
            // Renamed files drop out of this pattern, because .Pending names start with the order
            // key and .ISSUE names lose the .pdf extension, so each file is handled once.
            var rethinkFiles = Directory.GetFiles(InboxLocation, startsWithName + "*.pdf");

            foreach (var file in rethinkFiles)
            {

                string onlyFileName = Path.GetFileName(file);
                try
                {
                    var newFileName = RenameFileFromClient(onlyFileName);
                    // An empty name means fewer than 11 tilde fields; the .ISSUE extension keeps
                    // the file for inspection and out of later passes.
                    if (string.IsNullOrEmpty(newFileName))
                    {
                        var fullArchivePath = Path.ChangeExtension(file, ".ISSUE");
                        File.Move(file, fullArchivePath);
                        continue;
                    }

                    var fullFileName = Path.Combine(InboxLocation, newFileName);
                    if (File.Exists(fullFileName)) File.Delete(fullFileName);
                    File.Move(file, fullFileName);

                }
                catch (Exception ex)
                {
                    // Any failure, such as a last tilde field with no dot, parks the file as
                    // .ISSUE, replacing an older file of that name, and the loop goes on with the
                    // next file.
                    string fullArchivePath = Path.ChangeExtension(file, ".ISSUE");
                    if (File.Exists(fullArchivePath)) File.Delete(fullArchivePath);
                    File.Move(file, fullArchivePath);
                    Logger.LogError("There was an error with retrieving files from the FTP:\nError: " + ex.Message +
                        "\nFile: " + onlyFileName + "\nStack: ClientAccess.GetUpdatesFor");
                }
            }

            return new System.Data.DataTable();
        }

        public void CleanUpIfNeeded()
        {
        }

        /// <summary>
        /// The journal key is the full path of a .Pending report set by
        /// DataSynchronizer.GetNextJournals, so archiving deletes that file from the Inbox.
        /// </summary>
        public void SetArchiveJournalRecord(string journalKey)
        {
            File.Delete(journalKey);
        }

        /// <summary>
        /// Does nothing, so a report stays .Pending while it is processed and GetNextJournals keeps
        /// listing it until it is archived.
        /// </summary>
        public void SetProcessingJournalRecord(string journalKey)
        {
        }

        public DataRow GetFacilityInfo(string uniqueKey)
        {
            return null;
        }

        public DataTable GetActiveFacilities(int pageNumber)
        {
            return new DataTable();
        }

        public DataTable GetTestsForOrder(string folderNo)
        {
            return new DataTable();
        }

        public DataRow GetTestInfo(string clientUniqueKey)
        {
            return null;
        }

        public DataTable GetAllTests(int pageNumber)
        {
            return new DataTable();
        }

        public DataTable GetUpdatesForTest(object hotStamp, int pageNumber)
        {
            return new DataTable();
        }

        public DataRow GetContactInfo(string clientUniqueKey)
        {
            return null;
        }

        public DataTable GetContactsForFacility(string rasClientID, int page)
        {
            return new DataTable();
        }

        public DataTable GetContactsForTestOrder(string folderNo)
        {
            return new DataTable();
        }

        public DataTable GetPatientsForFacility(string rasClientId, int pageNumber)
        {
            return new DataTable();
        }

        public DataTable GetPatientInsurance(string patientId)
        {
            return new DataTable();
        }

        public DataRow GetPatientInfo(string patientId)
        {
            return null;
        }

        public MessageResponse BeforeUpdateToTestOrder(string clientKey)
        {
            return MessageResponse.IsSuccessful();
        }

        public DataTable GetTestsForTestOrder(string folderNo)
        {
            return new DataTable();
        }

        public DataTable GetTestOrdersForFacility(string rasClientId, int pageNumber)
        {
            return new DataTable();
        }

        public DataRow GetTestOrder(string clientUniqueKey)
        {
            return null;
        }

        public DataRow GetReportInfo(string clientUniqueKey)
        {
            return null;
        }

        public DataTable GetReportsForTestOrder(string folderNo)
        {
            return new DataTable();
        }

        public string GetReport(string starDoc)
        {
            return string.Empty;
        }

        public DataTable GetStaticDataFor(string category)
        {
            return new DataTable();
        }

        public DataRow GetStaticDataInfo(string clientUniqueKey)
        {
            return null;
        }

        public DataTable CreateResultsTable()
        {
            var data = new DataTable();
            data.Columns.Add("KeyField");
            data.Columns.Add("Source");
            data.AcceptChanges();
            return data;
        }


        /// <summary>
        /// Worked example: P~U~ABC~D~T~prod~test~H~K1~S1~C1.pdf splits into 11 fields and becomes
        /// K1.C1.test.S1.pdf.Pending. The parts are the order key (field 8), the client key and
        /// extension (field 10), the receiving environment (field 6) and the stamp (field 9),
        /// joined by dots.
        /// </summary>
        private string RenameFileFromClient(string fileName)
        {
            var props = fileName.Split('~');
            // Indexes up to 10 are read below, so shorter names return empty; fields past index 10
            // are ignored.
            if (props.Length < 11)
            {
                Logger.LogError($"The file {fileName} is not named in the correct format!  Please check on the file.");
                return string.Empty;
            }

            var sendingJurisdiction = props[2];
            var sendingWorkFlow = props[2];
            var dateTime = props[4]; //"20240410190111";
            var sendingEnvironment = props[5]; //"prod";
            var receivingEnvironment = props[6]; //"test";
            var key = props[8]; //"O23317059";
            var stamp = props[9]; //"sha256-2b6913";
            var extStuff = props[10];  // pdf
            // C1.pdf gives C1 and pdf; a field without a dot throws IndexOutOfRangeException,
            // which GetUpdatesFor turns into .ISSUE.
            var clientKey = extStuff.Split('.')[0];
            var onlyExt = extStuff.Split('.')[1];
            // DataSynchronizer reads this name back by dot position, with the order key first and
            // the client key second, so a dot inside any field would shift those positions.
            string newFileNameOnly = key + "." + clientKey + "." + receivingEnvironment + "." + stamp + "." + onlyExt + ".Pending";
            return newFileNameOnly;
        }

        /// <summary>
        /// Sends batch after batch until the Outbox has no .Order files left or an upload fails;
        /// timer ticks run it on thread-pool threads.
        /// </summary>
        protected virtual void SendToFTP(object state)
        {
            if (_isRunning) return;
            _isRunning = true;
            try
            {
                DataAccess.IsOnline(true);
                // .Pending files left by an earlier failed or interrupted run become .Order again,
                // so this run's batches include them.
                RedoPendingFiles();

                while (true)
                {
                    var orderFiles = Directory.GetFiles(Common.OutboxLocation, "*.Order");
                    var orders = new List<Dictionary<string, object>>();
                    int cnt = 0;
                    foreach (var file in orderFiles)
                    {
                        // cnt counts successful loads and is checked before each load, so a batch
                        // holds at most 101 orders; the rest wait for the next pass of the while
                        // loop.
                        if (cnt > 100)
                        {
                            break;
                        }

                        try
                        {
                            // Renaming after adding to the batch ties the file to this batch and
                            // keeps the next scan from loading it again.
                            var orderData = FileStorage.LoadFromFile<Dictionary<string, object>>(file);
                            StripNotNeeded(orderData);
                            orders.Add(orderData);
                            var pendingName = Path.ChangeExtension(file, ".Pending");
                            if (File.Exists(pendingName)) File.Delete(pendingName);
                            File.Move(file, pendingName);
                            cnt++;
                        }
                        catch (Exception ex)
                        {
                            // A file that fails to load or trim, such as an order without
                            // facilityLimsId, becomes .ERROR; only *.Order is scanned, so it is
                            // not retried.
                            Common.Logger.LogError("ERROR: " + ex.Message + "\nFILE: " + file + "\nSTACK: " + ex.StackTrace);
                            var errorName = Path.ChangeExtension(file, ".ERROR");
                            if (File.Exists(errorName)) File.Delete(errorName);
                            File.Move(file, errorName);
                        }
                    }

                    if (orders.Count == 0)
                    {
                        break;
                    }

                    // The whole batch becomes one JSON array, which JsonToTSV reads back as a
                    // DataTable with a column per key.
                    var jsonContent = FileStorage.Serialize(orders);
                    var addOnForReceivingFileName = Guid.NewGuid().ToString();
                    // A new GUID per batch keeps names distinct when two batches are built within
                    // the same timestamp second.
                    var fullNameOfFile = CreateSendingFileName(addOnForReceivingFileName);
                    var tsvFileName = JsonToTSV(jsonContent, fullNameOfFile);
                    var status = DataAccess.SendFile(fullNameOfFile);
                    if (status.IsGood)
                        CleanPendingFiles();
                    else
                        RedoPendingFiles();

                    // The local TSV is removed either way; after a failed upload the loop stops
                    // and the remaining orders wait for the next tick.
                    File.Delete(tsvFileName);
                    if (!status.IsGood) break;

                }



            }
            catch (Exception ex)
            {
                // Errors outside the per-file handler, for example from serialization or the
                // upload, end the run here; RedoPendingFiles restores their .Pending files at the
                // start of the next run.
                Common.Logger.LogError(ex);

            }
            finally
            {
                // Cleared in finally so a run that throws does not block all later ticks.
                _isRunning = false;
            }
        }

        /// <summary>
        /// Deletes every .Pending file in the Outbox, not only the last batch's. A failed delete is
        /// ignored, and that file is sent again after the next RedoPendingFiles.
        /// </summary>
        private void CleanPendingFiles()
        {
            var files = Directory.GetFiles(Common.OutboxLocation, "*.Pending");
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch { }
            }
        }

        /// <summary>
        /// If an .Order of that name already exists, for example one written again by
        /// SubmitNewOrder, the .Pending copy is deleted so the newer file wins; per-file errors are
        /// ignored.
        /// </summary>
        private void RedoPendingFiles()
        {
            var files = Directory.GetFiles(Common.OutboxLocation, "*.Pending");
            foreach (var file in files)
            {
                try
                {
                    var orderFileName = Path.ChangeExtension(file, ".Order");
                    if (File.Exists(orderFileName))
                        File.Delete(file);
                    else
                        File.Move(file, orderFileName);
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes a header of column names, then one tab-separated row per order, overwriting
        /// anything at filePath, and returns that path for the caller to delete.
        /// </summary>
        public string JsonToTSV(string jsonContent, string filePath)
        {

            // Write the DataTable to a TSV file
            using (var writer = new StreamWriter(filePath))
            {
                using (var csvWriter = new CsvWriter(writer, CultureInfo.InvariantCulture))
                {
                    csvWriter.Configuration.Delimiter = "\t";
                    csvWriter.Configuration.CultureInfo = FileStorage.Culture;

                    // Convert JSON data to DataTable
                    using (var dataTable = jsonStringToTable(jsonContent))
                    {
                        // Write header
                        foreach (DataColumn column in dataTable.Columns)
                        {
                            csvWriter.WriteField(column.ColumnName);
                        }
                        csvWriter.NextRecord();
                        // Write data
                        foreach (DataRow row in dataTable.Rows)
                        {
                            for (var i = 0; i < dataTable.Columns.Count; i++)
                            {
                                // DateTime cells are written with ToString(), so they use the
                                // current thread culture's format; other cells go through
                                // CsvHelper's own conversion.
                                if (dataTable.Columns[i].DataType == typeof(DateTime))
                                    csvWriter.WriteField(row[i].ToString());
                                else
                                    csvWriter.WriteField<object>(row[i]);
                            }
                            csvWriter.NextRecord();
                        }
                    }
                }
            }
            return filePath;
        }


        DataTable jsonStringToTable(string jsonContent)
        {
            DataTable dt = JsonConvert.DeserializeObject<DataTable>(jsonContent);
            return dt;
        }

        /// <summary>
        /// Sets up the timer
        /// </summary>
        private void SetupTimer()
        {
            // The first send runs synchronously here. With UploadTimerInMinutes 15 the timer fires
            // 15 minutes later and every 15 minutes after that, on thread-pool threads.
            SendToFTP(null);
            _uploadTimer = new System.Threading.Timer(SendToFTP);
            TimeSpan resetExecuteTime = new TimeSpan(0, Settings.UploadTimerInMinutes, 0);
            _uploadTimer.Change(resetExecuteTime, new TimeSpan(0, Settings.UploadTimerInMinutes, 0));
        }

        /// <summary>
        /// Schedules an action to run at a specified time
        /// </summary>
        /// <param name="action">The action</param>
        /// <param name="executionTime">The time of day to execute the code</param>
        /// <example>
        /// ScheduleAction(() => { ///Your Code Here... }, DateTime.Now.AddMinutes(1))
        /// </example>
        public void ScheduleAction(Action action, DateTime executionTime)
        {
            // The delay is the time left until executionTime in milliseconds, cast to int; the
            // action runs as a continuation that nothing here awaits or observes.
            Task task = Task.Delay((int)executionTime.Subtract(DateTime.Now).TotalMilliseconds);
            task.ContinueWith(_ => action());
        }

        /// <summary>
        /// Example: ClientCode ABC, Environment prod and GUID G give &lt;prefix&gt;~&lt;sending
        /// jurisdiction&gt;~ABC~prod~prod~&lt;14-digit local time&gt;~STOP~G.tsv in the Outbox. The
        /// .tsv extension keeps the file out of the *.Order and *.Pending scans.
        /// </summary>
        private string CreateSendingFileName(string key)
        {
            var sendingJurisdiction = GetSendingJurisdiction();
            var receivingJurisdiction = GetReceivingJurisdiction();
            var sendingEnvironment = GetSendingEnvironment();
            var receivingEnvironment = GetReceivingEnvironment();
            var dateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            var pendingFileName = FileNameStartsWith + "~" + sendingJurisdiction + "~" + receivingJurisdiction + "~" + sendingEnvironment + "~" + receivingEnvironment + "~" + dateTime +
                "~STOP~" + key + ".tsv";

            var fullPendingFileName = Path.Combine(Common.OutboxLocation, pendingFileName);

            return fullPendingFileName;
        }


        private string FileNameStartsWith
        {
            get { return "InterPartner~CV19_LWP"; }
        }

        /// <summary>
        /// Both environment fields come from the one Environment setting, so they are equal in
        /// every outgoing name.
        /// </summary>
        private string GetReceivingEnvironment()
        {
            return Settings.Environment;
        }

        private string GetSendingEnvironment()
        {
            return Settings.Environment;
        }

        private string GetReceivingJurisdiction()
        {
            return Settings.ClientCode;
        }

        private string GetSendingJurisdiction()
        {
            return "AIMSPlatform";
        }

        private string GetUseCase()
        {
            return "CV19_LWP";
        }

        /// <summary>
        /// Changes the order in place so it flattens into one TSV row. Nested JArray and JObject
        /// values are dropped, a fixed set of listing and error keys is removed, testsSelected is
        /// filled in if absent, and facilityClientKey is rewritten from facilityLimsId.
        /// </summary>
        private void StripNotNeeded(Dictionary<string, object> jo)
        {
            var toRemove = new List<string>();
            foreach (var kvp in jo)
            {
                if (kvp.Value == null) continue;
                if (kvp.Value.GetType() == typeof(Array))
                    toRemove.Add(kvp.Key);
                if (kvp.Value.GetType() == typeof(List<>))
                    toRemove.Add(kvp.Key);
                if (kvp.Value.GetType() == typeof(JArray))
                    toRemove.Add(kvp.Key);
                if (kvp.Value.GetType() == typeof(JObject))
                    toRemove.Add(kvp.Key);
            }

            // Removal happens after the scan because changing a Dictionary while enumerating it
            // throws.
            foreach (var rem in toRemove)
                jo.Remove(rem);

            // testsSelected falls back to the text of v9Tests. If v9Tests is absent at this point,
            // including when it was a JArray or JObject removed above, the indexer throws and
            // SendToFTP marks the file .ERROR.
            if (!jo.ContainsKey("testsSelected"))
                jo.Add("testsSelected", jo["v9Tests"].ToString());

            if (jo.ContainsKey("patientDrugs"))
                jo.Remove("patientDrugs");

            if (jo.ContainsKey("patientTests"))
                jo.Remove("patientTests");

            if (jo.ContainsKey("patientErrors"))
                jo.Remove("patientErrors");

            if (jo.ContainsKey("physicianErrors"))
                jo.Remove("physicianErrors");

            if (jo.ContainsKey("patientCommentListing"))
                jo.Remove("patientCommentListing");

            if (jo.ContainsKey("physicianCommentListing"))
                jo.Remove("physicianCommentListing");

            // Any facilityClientKey already present is replaced by the text of facilityLimsId; a
            // missing facilityLimsId throws KeyNotFoundException and the order goes to .ERROR.
            if (jo.ContainsKey("facilityClientKey"))
                jo.Remove("facilityClientKey");

            var facKey = jo["facilityLimsId"];
            jo.Add("facilityClientKey", facKey.ToString());
        }


        //InterPartner~{use-case}~{sending-jurisdiction}~{receiving-jurisdiction}~{sending-environment}~{receiving-environment}~{timestamp}~{sending-system code}~{content type}~{key}

        public MessageResponse SubmitNewOrder(Dictionary<string, object> slimOrder, Dictionary<string, object> fullOrder)
        {
            // Only saves slimOrder as <Key>.Order in the Outbox and returns success; the upload
            // happens later in SendToFTP, and an order with the same Key targets the same file
            // name.
            var clientKey = Convert.ToString(slimOrder["Key"]);
            var fileName = Path.Combine(Common.OutboxLocation, $"{clientKey}.Order");
            FileStorage.DumpToFile(fileName, slimOrder);

            // Move the Json File into the right location
            return MessageResponse.IsSuccessful();

        }

        public MessageResponse ModifyRecords(string repoName, Dictionary<string, object> slimModel, Dictionary<string, object> fullModel)
        {
            return MessageResponse.IsSuccessful();
        }
    }
}
