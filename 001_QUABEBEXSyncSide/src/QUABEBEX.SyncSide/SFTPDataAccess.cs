/*
 * Handles all SFTP traffic with one server, whose address, port, credentials, host key fingerprint
 * and Inbox and Outbox folders come from the AppSettings. Each public method opens its own
 * connection through Connect and disposes it when it is done, so calls share no connection.
 * IsOnline and SendFile turn failures into a MessageResponse that is not good. GetFilesFromInbox
 * lets any failure escape to its caller.
 */
using System;
using System.IO;
using CORE.RequestAndResponses;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace QUABEBEX.SyncSide
{
    public class SFTPDataAccess
    {
        /// <summary>
        /// Read again on every Connect rather than copied, so a change to this same AppSettings
        /// object, such as a new Port, applies from the next call on.
        /// </summary>
        private readonly AppSettings _settings;

        public SFTPDataAccess(AppSettings settings)
        {
            this._settings = settings;
        }

        private SftpClient Connect()
        {
            SftpClient client = new SftpClient(this._settings.Address, Int32.Parse(this._settings.Port), this._settings.User, this._settings.Pass);
            /*Trust only the server whose host key has the fingerprint of the settings, as ssh-keygen -l prints it*/
            client.HostKeyReceived += (sender, e) => e.CanTrust = "SHA256:" + e.FingerPrintSHA256 == this._settings.HostKeyFingerprint;
            // Throws when the server cannot be reached, the login fails or the handler above
            // refuses the host key; an invalid Port already throws at Int32.Parse.
            client.Connect();
            return client;
        }

        public MessageResponse IsOnline(Boolean throwWhenOffline)
        {
            try
            {
                // Online means a full connection with the pinned host key; the client is closed at
                // once.
                using (this.Connect())
                    return MessageResponse.IsSuccessful();
            }
            catch (Exception ex) when (!throwWhenOffline)
            {
                return new MessageResponse { IsGood = false, Message = ex.Message };
            }
        }

        /*Download each file of the remote Inbox whose name starts with startsWith, then remove it from the server*/
        public void GetFilesFromInbox(String startsWith, String localFolder)
        {
            using (SftpClient client = this.Connect())
            {
                foreach (SftpFile file in client.ListDirectory(this._settings.Inbox))
                {
                    if (!file.IsRegularFile || !file.Name.StartsWith(startsWith))
                        continue;
                    using (FileStream local = File.Create(Path.Combine(localFolder, file.Name)))
                        client.DownloadFile(file.FullName, local);
                    // The remote file is deleted only after the local copy is written. If a
                    // download throws, that file stays on the server, the loop stops, and the
                    // remaining files wait for the next call.
                    client.DeleteFile(file.FullName);
                }
            }
        }

        /*Upload the file into the remote Outbox under its own name*/
        public MessageResponse SendFile(String localPath)
        {
            try
            {
                // The remote path is Outbox, a slash and the bare file name: "out" with
                // "C:\q\a.json" gives "out/a.json".
                using (SftpClient client = this.Connect())
                using (FileStream local = File.OpenRead(localPath))
                    client.UploadFile(local, this._settings.Outbox + "/" + Path.GetFileName(localPath));
                return MessageResponse.IsSuccessful();
            }
            catch (Exception ex)
            {
                return new MessageResponse { IsGood = false, Message = ex.Message };
            }
        }
    }
}
