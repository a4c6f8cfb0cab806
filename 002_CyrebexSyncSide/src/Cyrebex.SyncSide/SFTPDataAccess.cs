using System;
using System.IO;
using CORE.RequestAndResponses;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace Cyrebex.SyncSide
{
    public class SFTPDataAccess
    {
        private readonly AppSettings _settings;

        public SFTPDataAccess(AppSettings settings)
        {
            _settings = settings;
        }

        private SftpClient Connect()
        {
            // int.Parse runs on every connect, so a port that is not a number throws
            // FormatException each time.
            var client = new SftpClient(_settings.Address, int.Parse(_settings.Port), _settings.User, _settings.Pass);
            // Trust only the server whose host key has the fingerprint of the settings, as ssh-keygen -l prints it
            client.HostKeyReceived += (sender, e) => e.CanTrust = "SHA256:" + e.FingerPrintSHA256 == _settings.HostKeyFingerprint;
            client.Connect();
            return client;
        }

        /// <summary>
        /// Whether the SFTP server answers; when it does not, throws or returns the reason.
        /// </summary>
        public MessageResponse IsOnline(bool throwWhenOffline)
        {
            try
            {
                // The connection is disposed at once. Only the fact that it succeeded matters.
                using (Connect())
                    return MessageResponse.IsSuccessful();
            }
            catch (Exception ex) when (!throwWhenOffline)
            {
                return new MessageResponse { IsGood = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Downloads each file of the remote Inbox whose name starts with startsWith, then removes it from the server.
        /// </summary>
        public void GetFilesFromInbox(string startsWith, string localFolder)
        {
            using (var client = Connect())
            {
                foreach (SftpFile file in client.ListDirectory(_settings.Inbox))
                {
                    // An empty startsWith matches every regular file. Directories and links are
                    // never downloaded.
                    if (!file.IsRegularFile || !file.Name.StartsWith(startsWith)) continue;
                    // An existing local file of that name is overwritten.
                    using (var local = File.Create(Path.Combine(localFolder, file.Name)))
                        client.DownloadFile(file.FullName, local);
                    // A failed download throws before this delete, so the remote file stays for
                    // the next run.
                    client.DeleteFile(file.FullName);
                }
            }
        }

        /// <summary>
        /// Uploads the file into the remote Outbox under its own name.
        /// </summary>
        public MessageResponse SendFile(string localPath)
        {
            try
            {
                using (var client = Connect())
                using (var local = File.OpenRead(localPath))
                    client.UploadFile(local, _settings.Outbox + "/" + Path.GetFileName(localPath));
                return MessageResponse.IsSuccessful();
            }
            catch (Exception ex)
            {
                // Failures are returned, not thrown, unlike GetFilesFromInbox.
                return new MessageResponse { IsGood = false, Message = ex.Message };
            }
        }
    }
}
