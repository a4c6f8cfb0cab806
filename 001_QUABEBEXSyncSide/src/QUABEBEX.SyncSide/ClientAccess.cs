/*
 * Connects the sync engine to a partner that exchanges files over SFTP instead of answering
 * queries, so most lookup methods return an empty DataTable or null and the real work is moving
 * files. Inbound, GetUpdatesFor passes this client's name prefix and the local inbox folder to
 * SFTPDataAccess.GetFilesFromInbox. It then takes each matching PDF found locally and either
 * renames it through RenameFileFromClient or sets it aside as .ISSUE. Outbound, SubmitNewOrder
 * uploads one order at once, while SendToFTP drains queued .Order files from the outbox, rewriting
 * each under a name from CreateSendingFileName after StripNotNeeded reshapes it. Settings, folders
 * and logger all come from the static Common class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CORE;
using CORE.Interfaces;
using CORE.RequestAndResponses;
using CORE.Support;
using CORE.Synchronizing;
using Newtonsoft.Json;
using PnP.SyncSide;

namespace QUABEBEX.SyncSide
{
    public class ClientAccess
        : IClientAccess
    {
        /// <summary>
        /// Set for the length of a SendToFTP run so that a call arriving while one is in progress
        /// returns at once; the finally block there clears it even when the run throws.
        /// </summary>
        private Boolean _isRunning;

        private AppSettings Settings => Common.Settings;
        private String ClientCode => Settings.ClientCode;

        private String InboxLocation => Common.InboxLocation;
        private ILogger Logger => Common.Logger;

        #region IClientAccess


        public ClientAccess()
        {
            // Reading Settings here triggers Common's lazy load of the settings file, so that file
            // is read, or created, when the first ClientAccess is built.
            this.DataAccess = new SFTPDataAccess(this.Settings);
        }
        /// <summary>
        /// Looked up on every read; FindSystemTimeZoneById throws TimeZoneNotFoundException on a
        /// host that has no zone with this Windows-style id.
        /// </summary>
        public TimeZoneInfo TimeZone => TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
        public String ModelKey => "c8acbd25-91db-4a41-83ac-eeedfc12a052";
        public Boolean MustHaveContact => true;
        public Boolean SyncAllPatients => false;
        internal SFTPDataAccess DataAccess { get; }
        /// <summary>
        /// Returns the current local time, formatted by the current culture, as UTF-8 bytes.
        /// </summary>
        public Object GetNextHotStamp()
        {
            return Encoding.UTF8.GetBytes(DateTime.Now.ToString());
        }
        
        public void InformLabPersonal(SynchronizeProcessInfo info)
        {
        }

        /// <summary>
        /// Passes false, while SendToFTP passes true at the start of each run.
        /// </summary>
        public MessageResponse IsOnline()
        {
            return this.DataAccess.IsOnline(false);
        }
        

        /// <summary>
        /// Returns an empty DataTable every time; its effect is on the inbox folder, where each
        /// matching PDF ends up either renamed with a .Pending suffix or given an .ISSUE extension.
        /// </summary>
        public DataTable GetUpdatesFor(String tableName, String uniqueKeyField, Object hotStamp, Int32 pageNumber)
        {
            // With ClientCode CC the filter is InterPartner~CV19_LWP~CC~, so only files whose
            // third segment is this client's code are taken.
            String filter = FileNameStartsWith + "~" + this.Settings.ClientCode + "~";

            this.DataAccess.GetFilesFromInbox(filter, this.InboxLocation);
            
            // Renamed files end in .Pending and set-aside files in .ISSUE, so neither matches
            // *.pdf on a later call and each PDF is handled once.
            String[] files = Directory.GetFiles(this.InboxLocation, filter + "*.pdf");
            foreach (String file in files)
            {
                String origFileName = Path.GetFileName(file);
                try
                {
                    String newFileName = this.RenameFileFromClient(origFileName);
                    // An empty name means the file had fewer than 11 segments and has already been
                    // logged; changing its extension to .ISSUE keeps it out of later scans.
                    if (String.IsNullOrEmpty(newFileName))
                    {
                        String issueFile = Path.ChangeExtension(file, ".ISSUE");
                        File.Move(file, issueFile);
                        continue;
                    }
                    // The renamed file stays in the same inbox folder; an older file of the same
                    // name is deleted first because the two-argument File.Move throws when the
                    // target exists.
                    string archiveFile = Path.Combine(InboxLocation, newFileName);
                    if (File.Exists(archiveFile))
                        File.Delete(archiveFile);

                    File.Move(file, archiveFile);
                }
                catch (Exception ex)
                {
                    /* Catch this exception because if it fails, it shouldn't permanently halt
                     * the application.  Try again until we get it.  If it can't find it,
                     * then there are bigger problems!!!
                     */
                    String archiveFile = Path.ChangeExtension(file, ".ISSUE");
                    // Same reason as above. If this move itself fails, the exception leaves
                    // GetUpdatesFor and the remaining files wait for the next call.
                    if (File.Exists(archiveFile))
                        File.Delete(archiveFile);
                    File.Move(file, archiveFile);
                    Logger.LogError(
                        "There was an error with retrieving files from the FTP:" +
                        $"\nError: {ex.Message}\nFile: {origFileName}" +
                        "\nStack: ClientAccess.GetUpdatesFor");
                }
            }

            return new DataTable();
        }

        public void CleanUpIfNeeded()
        {
        }

        /// <summary>
        /// File.Delete does not throw when the file is already gone, provided its folder exists.
        /// </summary>
        public void SetArchiveJournalRecord(String journalKey)
        {
            /*Clean Up - Remove the file from the local file system*/
            File.Delete(journalKey);
        }

        public void SetProcessingJournalRecord(String journalKey)
        {
        }
        
        public DataRow GetFacilityInfo(String uniqueKey)
        {
            return null;
        }

        public DataTable GetActiveFacilities(Int32 pageNumber)
        {
            return new DataTable();
        }
        

        public DataTable GetTestsForOrder(String folderNo)
        {
            return new DataTable();
        }

        public DataRow GetTestInfo(String clientUniqueKey)
        {
            return null;
        }

        public DataTable GetAllTests(Int32 pageNumber)
        {
            return new DataTable();
        }

        public DataTable GetUpdatesForTest(Object hotStamp, Int32 pageNumber)
        {
            return new DataTable();
        }

        public DataRow GetContactInfo(String clientUniqueKey)
        {
            return null;
        }

        public DataTable GetContactsForFacility(String rasClientID, Int32 page)
        {
            return new DataTable();
        }

        public DataTable GetContactsForTestOrder(String folderNo)
        {
            return new DataTable();
        }

        public DataTable GetPatientsForFacility(String rasClientId, Int32 pageNumber)
        {
            return new DataTable();
        }

        public DataTable GetPatientInsurance(String patientId)
        {
            return new DataTable();
        }

        public DataRow GetPatientInfo(String patientId)
        {
            return null;
        }
        public MessageResponse BeforeUpdateToTestOrder(String clientKey)
        {
            /*Because this data is all coming from a json with a list of tests in it, we don't have anything to get here, nor do
             * we have anything to compare it to. */
            return MessageResponse.IsSuccessful();
        }
        public DataTable GetTestsForTestOrder(String folderNo)
        {
            return new DataTable();
        }
        public DataTable GetTestOrdersForFacility(String rasClientId, Int32 pageNumber)
        {
            return new DataTable();
        }

        public DataRow GetTestOrder(String clientUniqueKey)
        {
            return null;
        }
        public DataRow GetReportInfo(String clientUniqueKey)
        {
            return null;
        }
        public DataTable GetReportsForTestOrder(String folderNo)
        {
            return new DataTable();
        }
        public String GetReport(String starDoc)
        {
            return String.Empty;
        }
        public DataTable GetStaticDataFor(String category)
        {
            return new DataTable();
        }
        public DataRow GetStaticDataInfo(String clientUniqueKey)
        {
            return null;
        }
        /// <summary>
        /// Builds an empty table with two string columns, KeyField and Source; AcceptChanges leaves
        /// it with no pending changes when returned.
        /// </summary>
        public DataTable CreateResultsTable()
        {
            DataTable newTable = new DataTable();
            newTable.Columns.Add("KeyField");
            newTable.Columns.Add("Source");
            newTable.AcceptChanges();
            return newTable;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Maps an inbound name of at least 11 tilde-separated segments to a local one. For
        /// A~B~C~D~E~F~T~G~first~second~key.pdf it returns first.key.T.second.pdf.Pending; only
        /// segments 6, 8, 9 and 10 reach the result.
        /// </summary>
        private String RenameFileFromClient(String fileName)
        {
            // Split the file with "~" as the delimiter
            String[] segments = fileName.Split('~');

            if (segments.Length < 11)
            {
                Logger.LogError($"The file {fileName} is not named in the correct format!  Please check on the file.");
                return string.Empty;
            }
            String childSendingJurisdiction = segments[2];
            String childReceivingJurisdiction = segments[2];
            String childSendingEnvironment = segments[4];
            String childReceivingEnvironment = segments[5];
            String childDateTime = segments[6];
            String childFirstPart = segments[8];
            String childSecondPart = segments[9];
            String childKeyExt = segments[10];
            // The key is the text before the first dot of segment 10 and the extension is the text
            // between its first and second dots. A segment with no dot makes the second Split
            // index throw, which GetUpdatesFor catches and turns into an .ISSUE file.
            String childKeyOnly = childKeyExt.Split('.')[0];
            String childExtension = childKeyExt.Split('.')[1];

            String reMappedFileName = $"{childFirstPart}.{childKeyOnly}.{childDateTime}.{childSecondPart}.{childExtension}.Pending";

            return reMappedFileName;
        }

        /// <summary>
        /// Uploads every queued order in the outbox. Steps run in order: check the connection, turn
        /// leftover .Pending files back into .Order files, then list *.Order repeatedly until a
        /// listing comes back empty, so orders written during one pass are taken by the next. Each
        /// file is uploaded and deleted, renamed to .ERROR, or stops the whole run while the
        /// connection is down, staying in place for the next run.
        /// </summary>
        protected virtual void SendToFTP(Object state)
        {
            if (this._isRunning)
                return;

            this._isRunning = true;
            try
            {
                // The returned MessageResponse is not checked here; a failed connection surfaces
                // when an upload fails and the catch block asks IsOnline.
                this.DataAccess.IsOnline(true);

                this.RedoPendingFiles();

                // The loop ends only on an empty listing, which is reached because every listed
                // file is deleted, renamed to .ERROR, or makes the run throw.
                while (true)
                {
                    var files = Directory.GetFiles(Common.OutboxLocation, $"*.Order");
                    if (files.Length == 0)
                        break;

                    foreach (String file in files)
                    {
                        String sendingFileName = null;
                        try
                        {
                            // The body's lowercase key entry names the outgoing file, so a body
                            // without it raises KeyNotFoundException and, with the connection up,
                            // the file goes to .ERROR.
                            Dictionary<String, Object> fileBody = FileStorage.LoadFromFile<Dictionary<String, Object>>(file);

                            String jsonKey = fileBody["key"].ToString();
                            // The copy to upload is written under a new name in the same outbox,
                            // leaving the .Order file untouched until the upload succeeds.
                            sendingFileName = this.CreateSendingFileName(jsonKey);
                            this.StripNotNeeded(fileBody);
                            FileStorage.DumpToFile(sendingFileName, fileBody);
                            MessageResponse fileResults = this.DataAccess.SendFile(sendingFileName);
                            // The copy is removed whether or not the upload worked; only on
                            // success is the .Order source deleted, otherwise the throw routes it
                            // to the catch below.
                            File.Delete(sendingFileName);
                            if (!fileResults.IsGood)
                                throw new Exception($"Error: File Upload failed!\nError: {fileResults.Message}\nStack: ClientAccess.SendToFtp");
                            else
                                File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            // A failure is followed by a connection check to separate a transport
                            // problem from a problem with this file: offline means rethrow and
                            // keep the .Order for a retry, online means the file is parked as
                            // .ERROR and the pass goes on.
                            MessageResponse whyOffline = this.IsOnline();
                            if (!whyOffline.IsGood)
                            {
                                /*Cleanup the file that was marked for upload so it gets attempted again.
                                 * Simplest, it was never sent, so lets clear it out so we can send the
                                 * original.*/
                                if (sendingFileName != null)
                                    File.Delete(sendingFileName);

                                throw new Exception($"FTP Offline with the following:" +
                                    $"\n\tError: {whyOffline.Message}" +
                                    $"\n\tStack:CientAccess.SendToFtp" +
                                    $"\n{ex.ToString()}");
                            }

                            Common.Logger.LogError(
                                $"ERROR: {ex.Message}" +
                                $"\nFILE: {Path.GetFileName(file)}" +
                                $"\nSTACK: {ex.StackTrace}");

                            // The .ERROR extension takes the file out of the *.Order listing so
                            // the while loop cannot return to it; an older .ERROR of the same name
                            // is replaced.
                            String errorFile = Path.ChangeExtension(file, ".ERROR");
                            if (File.Exists(errorFile))
                                File.Delete(errorFile);
                            File.Move(file, errorFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and then rethrown, so the caller still sees the failure; finally then
                // clears _isRunning so the next call can run.
                Common.Logger.LogError(ex);
                throw;
            }
            finally
            {
                this._isRunning = false;
            }
        }

        /*Remove Any Pending Files that we might have missed*/
        private void CleanPendingFiles()
        {
            // Deletes every .Pending file in the outbox; a failure on one file is ignored so the
            // rest are still removed.
            var files = Directory.GetFiles(Common.OutboxLocation, $"*.Pending");
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {

                }
            }
        }

        private void RedoPendingFiles()
        {
            /*So the files are labmed "Pending" because they are intended to be named Pending until they get uploaded.  Once they are uploaded
             * successfully we should move them to something else.  However, if that is not done they will stay at "Pending".  This 
             * sub reverses the process and makes sure those files are renamed with their proper locations, i.e. rename *.Pending to
             * *.Order */
            var files = Directory.GetFiles(Common.OutboxLocation, $"*.Pending");
            foreach (var file in files)
            {
                try
                {
                    // Example: abc.Pending becomes abc.Order, but if abc.Order already exists the
                    // .Pending copy is deleted instead so the existing order is kept. Errors on
                    // one file are swallowed so the others are still handled.
                    String orderFileName = Path.ChangeExtension(file, ".Order");
                    if (File.Exists(orderFileName))
                        File.Delete(file);
                    else
                        File.Move(file, orderFileName);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Newtonsoft's DataTable converter expects a JSON array of objects, each becoming one row
        /// with columns taken from the property names.
        /// </summary>
        private DataTable jsonStringToTable(String jsonContent)
        {
            DataTable dt = JsonConvert.DeserializeObject<DataTable>(jsonContent);
            return dt;
        }

        /// <summary>
        /// Runs action once after the gap between executionTime and now. The gap is cast to Int32
        /// milliseconds, so it must fit within about 24.8 days. Task.Delay rejects negative values
        /// other than -1, which it treats as waiting forever, so a time already in the past makes
        /// this throw.
        /// </summary>
        public void ScheduleAction(Action action, DateTime executionTime)
        {
            Task timerTask = Task.Delay((Int32)executionTime.Subtract(DateTime.Now).TotalMilliseconds);

            // The continuation's Task is not returned, so the caller cannot await the action or
            // observe an exception it throws.
            timerTask.ContinueWith(_ => action());
        }

        /// <summary>
        /// Builds the full outbox path for an outgoing file. With ClientCode CC, Environment ENV,
        /// ExtensionType json and key K1 the name is
        /// InterPartner~CV19_LWP~AIMSPlatform~CC~ENV~ENV~&lt;yyyyMMddHHmmss&gt;~STOP~K1.json. The
        /// timestamp is local time to the second, so two files for the same key within one second
        /// get the same name.
        /// </summary>
        private String CreateSendingFileName(String key)
        {
            /*cv19_lwp~<sending_jurisdiction>~<receiving_jurisdiction>~<sending_environment>~
                <receiving_environment>~<datetime>~<uid>.ext
            InterPartner~CV19_LWP~LWP~AIMSPlatform~STOP~STOP~<datetime>~STOP~<uid>.ext
            */
            String sendingJurisdiction = this.GetSendingJurisdiction();
            String receivingJurisdiction = this.GetReceivingJurisdiction();
            String sendingEnvironment = this.GetSendingEnvironment();
            String receivingEnvironment = this.GetReceivingEnvironment();
            String dateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            String fileName = $"{FileNameStartsWith}~{sendingJurisdiction}~{receivingJurisdiction}~{sendingEnvironment}~{receivingEnvironment}~{dateTime}~STOP~{key}.{this.Settings.ExtensionType}";

            String filePath = Path.Combine(Common.OutboxLocation, fileName);

            return filePath;
        }

        /// <summary>
        /// Also the start of the GetUpdatesFor filter, so inbound and outbound names share these
        /// first two segments.
        /// </summary>
        private String FileNameStartsWith => "InterPartner~CV19_LWP";

        /// <summary>
        /// Both environment getters read the same Environment setting, so the two environment
        /// segments of an outgoing name always match.
        /// </summary>
        private String GetReceivingEnvironment()
        {
            return this.Settings.Environment;
        }

        private String GetSendingEnvironment()
        {
            return this.Settings.Environment;
        }

        private String GetReceivingJurisdiction()
        {
            return this.Settings.ClientCode;
        }

        private String GetSendingJurisdiction()
        {
            return "AIMSPlatform";
        }
        private String GetUseCase()
        {
            return "CV19_LWP";
        }
        /// <summary>
        /// The receiving side does not use all of the fields from the CORE output
        /// we must remove those not needed and/or stop them from going to the remote side
        /// </summary>
        private void StripNotNeeded(Dictionary<String, Object> jo)
        {
            List<String> removeTheseFields = new List<string>();

            foreach (String fieldName in removeTheseFields)
                jo.Remove(fieldName);

            // testsSelected is filled from v9Tests only when it is absent; a body lacking both
            // raises KeyNotFoundException.
            if (!jo.ContainsKey("testsSelected"))
                jo.Add("testsSelected", jo["v9Tests"].ToString());

            if (jo.ContainsKey("patientDrugs")) jo.Remove("patientDrugs");
            if (jo.ContainsKey("patientTests")) jo.Remove("patientTests");
            if (jo.ContainsKey("patientErrors")) jo.Remove("patientErrors");
            if (jo.ContainsKey("physicianErrors")) jo.Remove("physicianErrors");
            if (jo.ContainsKey("patientCommentListing")) jo.Remove("patientCommentListing");
            if (jo.ContainsKey("physicianCommentListing")) jo.Remove("physicianCommentListing");   
            
            
            // facilityClientKey is always replaced by the string form of facilityLimsId. A missing
            // facilityLimsId raises KeyNotFoundException and a null one raises
            // NullReferenceException, and SendToFTP turns either into an .ERROR file while the
            // connection is up.
            if (jo.ContainsKey("facilityClientKey")) jo.Remove("facilityClientKey");
            object facilityClientKey = jo["facilityLimsId"];
            jo.Add("facilityClientKey", facilityClientKey.ToString());
        }
        #endregion



        /// <summary>
        /// Sends one order straight away instead of queuing it. slimOrder is written to a file
        /// named from its capitalised Key entry and uploaded, and finally deletes the local file
        /// whether the upload succeeded, failed or threw. A failed upload throws to the caller
        /// instead of returning the bad response.
        /// </summary>
        public MessageResponse SubmitNewOrder(Dictionary<String, object> slimOrder, Dictionary<String, object> fullOrder)
        {
            String key = Convert.ToString(slimOrder["Key"]);

            /*cv19_lwp~<sending_jurisdiction>~<receiving_jurisdiction>~<sending_environment>~
                <receiving_environment>~<datetime>~<uid>.ext
            */
            String consumersFileName = CreateSendingFileName(key);

            try
            {
                FileStorage.DumpToFile(consumersFileName, slimOrder);
                MessageResponse results = this.DataAccess.SendFile(consumersFileName);
                if (!results.IsGood)
                    throw new Exception($"Error sending order to the FTP!\n\tOrder: {key}\n\tError: {results.Message}\n\tStack: ClientAccess.SubmitNewOrder");

                return results;
            }
            finally
            {
                File.Delete(consumersFileName);
            }
        }
        /// <summary>
        /// Reports success without changing any records.
        /// </summary>
        public MessageResponse ModifyRecords(String repoName, Dictionary<String, Object> slimModel, Dictionary<String, Object> fullModel)
        {
            return MessageResponse.IsSuccessful();
        }
    }
}
