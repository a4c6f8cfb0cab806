using System;
using System.IO;
using CORE;
using Renci.SshNet;
using Xunit;

// The parts' tests share static state and the server's folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncSides.Tests
{
    /// <summary>
    /// The local SFTP server as a client of the part sees it, and a new CORE folder per test.
    /// </summary>
    internal static class TestServer
    {
        /// <summary>
        /// Returns an already connected client; callers dispose it with using.
        /// </summary>
        public static SftpClient Open(string address, string port, string user, string pass)
        {
            var client = new SftpClient(address, int.Parse(port), user, pass);
            client.Connect();
            return client;
        }

        public static CoreConnectionV8 NewCore()
        {
            // A GUID-named folder under the temp path for each call keeps every test's CORE
            // records apart.
            return new CoreConnectionV8(Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid()));
        }
    }
}
