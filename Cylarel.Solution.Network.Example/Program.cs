/*
 * Command-line search for devices: it reads a broadcast address and name/description pairs from
 * the arguments, registers each pair as a target, and prints every found device. The main thread
 * then stays blocked until the searcher reports completion.
 */
using System;
using System.Net;
using System.Threading;
using Cylarel.Solution.Network;

namespace Cylarel.Solution.Network.Example
{
    /// <summary>
    /// Usage: Example.exe address sysName description [sysName description ...]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            MFPSearcher searcher = new MFPSearcher();
            ManualResetEvent completed = new ManualResetEvent(false);

            searcher.BroadcastAddress = IPAddress.Parse(args[0]);
            // Pairs start at index 1, and a trailing argument without a partner is skipped: with
            // four arguments only (1,2) becomes a target and args[3] is ignored.
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                searcher.AddTarget(args[i], args[i + 1]);
            }

            searcher.OnFound += delegate(FoundEventArg e)
            {
                Console.WriteLine("Found " + e.DeviceIP + " " + e.DeviceName + " (" + e.DeviceDescription + ")");
            };
            searcher.OnCompleted += delegate()
            {
                Console.WriteLine("Search completed");
                completed.Set();
            };

            searcher.Start();
            // Without this wait, Main would return right after Start, before the search reports
            // anything.
            completed.WaitOne();
        }
    }
}
