using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Cylarel.Solution.Network;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Searches against Debian's snmpd on 127.0.0.1, started from stubs/snmpd.conf.
    /// </summary>
    public class SearchMFPTests
    {
        /// <summary>
        /// Name the loopback agent answers with; found events carry it as DeviceName.
        /// </summary>
        const string AgentName = "MFP-LOOPBACK";

        /// <summary>
        /// Aims the search at 127.0.0.1. When handleFound is false, no OnFound handler is attached
        /// here, so a test can add its own handler or none.
        /// </summary>
        static MFPSearcher Searcher(List<string> events, bool handleFound)
        {
            MFPSearcher searcher = new MFPSearcher();
            searcher.BroadcastAddress = IPAddress.Loopback;
            if (handleFound)
                searcher.OnFound += delegate(FoundEventArg e) { lock (events) events.Add(e.DeviceIP + " " + e.DeviceName + " " + e.DeviceDescription); };
            searcher.OnCompleted += delegate() { lock (events) events.Add("completed"); };
            return searcher;
        }

        /// <summary>
        /// Checks every 20 ms for "completed". On timeout it returns silently, so a missing
        /// completion fails the equality assert that follows, not this method.
        /// </summary>
        static void WaitForCompleted(List<string> events, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                lock (events)
                    if (events.Contains("completed")) return;
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Name matching is exact: the lowercase variant produces no found event, and the
        /// unanswered OTHER-MFP target adds nothing in either case.
        /// </summary>
        [Theory]
        [InlineData(AgentName, new[] { "127.0.0.1 MFP-LOOPBACK Office printer", "completed" })]
        [InlineData("mfp-loopback", new[] { "completed" })]
        public void SearchReportsOnlyRegisteredNamesThenCompletes(string target, string[] expected)
        {
            List<string> events = new List<string>();
            MFPSearcher searcher = Searcher(events, true);
            searcher.AddTarget(target, "Office printer");
            searcher.AddTarget("OTHER-MFP", "Other printer");

            searcher.Start(1000);
            WaitForCompleted(events, 6000);

            Assert.Equal(expected, events);
        }

        [Fact]
        public void StopEndsALongSearchEarly()
        {
            List<string> events = new List<string>();
            MFPSearcher searcher = Searcher(events, true);
            searcher.AddTarget("OTHER-MFP", "Other printer");

            // Start is given 30000, yet the Stop call 300 ms later must lead to OnCompleted within
            // the 5000 ms wait.
            searcher.Start(30000);
            Thread.Sleep(300);
            searcher.Stop();
            WaitForCompleted(events, 5000);

            Assert.Equal(new[] { "completed" }, events);
        }

        [Fact]
        public void SearchWithoutFoundHandlerStillCompletes()
        {
            List<string> events = new List<string>();
            MFPSearcher searcher = Searcher(events, false);
            searcher.AddTarget(AgentName, "Office printer");

            // Completion must arrive within the 5000 ms wait even though Start gets 30000 and no
            // OnFound handler is attached.
            searcher.Start(30000);
            WaitForCompleted(events, 5000);

            Assert.Equal(new[] { "completed" }, events);
        }

        [Fact]
        public void TimeoutDuringASlowFoundHandlerStillCompletes()
        {
            List<string> events = new List<string>();
            MFPSearcher searcher = Searcher(events, false);
            // The handler sleeps 1000 ms, longer than the 300 passed to Start. The expected order
            // still puts the name before "completed", so completion must follow the running
            // handler.
            searcher.OnFound += delegate(FoundEventArg e) { Thread.Sleep(1000); lock (events) events.Add(e.DeviceName); };
            searcher.AddTarget(AgentName, "Office printer");

            searcher.Start(300);
            WaitForCompleted(events, 5000);

            Assert.Equal(new[] { AgentName, "completed" }, events);
        }

        [Fact]
        public void HandlerRemovedDuringASearchIsNotCalled()
        {
            List<string> events = new List<string>();
            MFPSearcher searcher = Searcher(events, false);
            MFPSearcher.DeviceFoundEvent found = delegate(FoundEventArg e) { lock (events) events.Add(e.DeviceName); };
            searcher.OnFound += found;
            searcher.AddTarget(AgentName, "Office printer");

            // snmpd is paused so that its reply comes only after the handler is gone.
            string snmpd = Environment.GetEnvironmentVariable("SNMPD_PID");
            // The finally resumes snmpd with SIGCONT even if starting the search throws, so the
            // agent is not left stopped for later tests.
            Process.Start("kill", "-STOP " + snmpd).WaitForExit();
            try
            {
                searcher.Start(2000);
                Thread.Sleep(300);
                // Removal uses the same delegate instance stored in found; writing the anonymous
                // method again would create a different delegate and remove nothing.
                searcher.OnFound -= found;
            }
            finally
            {
                Process.Start("kill", "-CONT " + snmpd).WaitForExit();
            }
            WaitForCompleted(events, 6000);

            Assert.Equal(new[] { "completed" }, events);
        }

        [Fact]
        public void DuplicateTargetThrows()
        {
            MFPSearcher searcher = new MFPSearcher();
            searcher.AddTarget(AgentName, "Office printer");

            // A repeated name throws even with a different description, so the name alone
            // identifies a target.
            Assert.Throws<ArgumentException>(() => searcher.AddTarget(AgentName, "Again"));
        }
    }
}
