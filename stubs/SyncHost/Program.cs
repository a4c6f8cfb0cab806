// Stand-in for the platform's sync service: loads one part's DataSynchronizer, hands it the orders of a
// folder once, then pulls its report journals into the CORE stand-in every 10 seconds until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CORE;
using CORE.Logging;
using CORE.Synchronizing;
using Newtonsoft.Json.Linq;
using PnP.SyncSide;

namespace SyncHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            DataSynchronizer sync = null;
            if (args.Length >= 3 && args[0].Equals("QUABEBEX", StringComparison.OrdinalIgnoreCase))
                sync = new QUABEBEX.SyncSide.DataSynchronizer();
            else if (args.Length >= 3 && args[0].Equals("Cyrebex", StringComparison.OrdinalIgnoreCase))
                sync = new Cyrebex.SyncSide.DataSynchronizer();
            if (sync == null)
            {
                Console.Error.WriteLine("usage: mono SyncHost.exe <QUABEBEX|Cyrebex> <appId> <coreFolder> [<ordersFolder>]");
                return 2;
            }

            var core = new CoreConnectionV8(args[2]);
            var logger = new ConsoleLogger();
            sync.Setup(new ClientSynchronizerSetup { AppId = args[1], Settings = new SynchronizerSettings(), CoreConnection = core, Logger = logger });

            if (args.Length > 3)
                foreach (var file in Directory.GetFiles(args[3], "*.json"))
                {
                    try
                    {
                        var order = FileStorage.LoadFromFile<Dictionary<string, object>>(file);
                        var result = sync.DataAccess.SubmitNewOrder(order, order);
                        Console.WriteLine($"Order {Path.GetFileName(file)}: {(result.IsGood ? "submitted" : result.Message)}");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError($"Order {Path.GetFileName(file)}: {ex.Message}");
                    }
                }

            while (true)
            {
                try
                {
                    var online = sync.DataAccess.IsOnline();
                    if (!online.IsGood)
                        logger.LogError("Client offline: " + online.Message);
                    else
                        foreach (var journal in sync.GetNextJournals())
                        {
                            var record = sync.UpdateCoreJournalItem(journal, core.Get<JObject>(journal.RepoName, journal.ItemKey));
                            if (record != null)
                            {
                                core.Upsert(journal.RepoName, record, false);
                                sync.DataAccess.SetArchiveJournalRecord(journal.JournalRecordKey);
                            }
                            Console.WriteLine($"{journal.RepoName} {journal.ItemKey}: {(record != null ? "stored in CORE" : "no such order")}");
                        }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex);
                }
                Thread.Sleep(TimeSpan.FromSeconds(10));
            }
        }
    }
}
