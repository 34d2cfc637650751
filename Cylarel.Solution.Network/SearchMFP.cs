/*
 * Finds networked devices by broadcasting one fixed UDP datagram to port 161 and matching each
 * reply's parsed name against a caller-supplied table of targets. Start runs Worker.DoWork on a
 * new thread. DoWork sends the request and reads replies until a shared ManualResetEvent is set. A
 * Stopper thread waits on that same event for at most the timeout and then closes the socket,
 * which breaks the blocking receive. Matches raise OnFound and the end of every run raises
 * OnCompleted, both on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Cylarel.Solution.Network
{
    /// <summary>
    /// Read-only result of one match: the replying sender's address, the matched name and the
    /// description registered for that name in AddTarget.
    /// </summary>
    public class FoundEventArg
    {
        private string m_dev_ip, m_dev_name, m_dev_desc;

        public FoundEventArg(string deviceIP, string deviceName, string deviceDesc)
        {
            this.m_dev_ip = deviceIP;
            this.m_dev_name = deviceName;
            this.m_dev_desc = deviceDesc;
        }

        public string DeviceIP
        {
            get { return this.m_dev_ip; }
        }

        public string DeviceName
        {
            get { return this.m_dev_name; }
        }

        public string DeviceDescription
        {
            get { return this.m_dev_desc; }
        }
    }

    public class MFPSearcher
    {
        private Worker m_workerObject;
        private Thread m_workerThread;
        private Dictionary<string, string> m_target;
        private DeviceFoundEvent foundEvent;
        private SearchCompletedEvent completedEvent;

        public delegate void DeviceFoundEvent(FoundEventArg e);

        public delegate void SearchCompletedEvent();

        public event DeviceFoundEvent OnFound
        {
            add { foundEvent += value; }
            remove { foundEvent -= value; }
        }

        public event SearchCompletedEvent OnCompleted
        {
            add { completedEvent += value; }
            remove { completedEvent -= value; }
        }

        /// <summary>
        /// Milliseconds passed to WaitOne. It bounds the whole search, from when the Stopper
        /// starts, not each single receive.
        /// </summary>
        public int DefaultTimeout = 3000;

        /// <summary>
        /// Address the sysName request is sent to.
        /// </summary>
        public IPAddress BroadcastAddress = IPAddress.Broadcast;

        public MFPSearcher()
        {
            this.m_workerObject = new Worker(this);
            this.m_target = new Dictionary<string, string>();
        }

        public void Stop()
        {
            this.m_workerObject.RequestStop();
        }

        public void Start()
        {
            this.Start(this.DefaultTimeout);
        }

        /// <summary>
        /// Stop sets the shared event first. DoWork resets it on the new thread, so a fresh search
        /// is not ended at once by that earlier stop.
        /// </summary>
        public void Start(int timeout)
        {
            this.Stop();
            this.m_workerThread = new Thread(new ParameterizedThreadStart(this.m_workerObject.DoWork));
            this.m_workerThread.Start(timeout);
        }

        /// <summary>
        /// Names are dictionary keys, so adding the same sysName twice throws from Dictionary.Add.
        /// </summary>
        public void AddTarget(string sysName, string descr)
        {
            this.m_target.Add(sysName, descr);
        }

        /**
         * Worker private class
         */
        private class Worker
        {
            private const int SnmpPort = 161;
            private MFPSearcher m_searcher;
            /// <summary>
            /// Shared stop signal. Once it is set, the receive loop exits on its next check and the
            /// Stopper closes the socket early.
            /// </summary>
            private ManualResetEvent m_event;
            /// <summary>
            /// Sent unchanged as the single datagram of every search.
            /// </summary>
            private byte[] Request = {
                 0x30, 0x26, 0x02, 0x01, 0x00, 0x04, 0x06, 0x70, 0x75, 0x62,
                 0x6c, 0x69, 0x63, 0xa0, 0x19, 0x02, 0x01, 0x02, 0x02, 0x01,
                 0x00, 0x02, 0x01, 0x00, 0x30, 0x0e, 0x30, 0x0c, 0x06, 0x08,
                 0x2b, 0x06, 0x01, 0x02, 0x01, 0x01, 0x05, 0x00, 0x05, 0x00 };

            public Worker(MFPSearcher searcher)
            {
                this.m_searcher = searcher;
                this.m_event = new ManualResetEvent(false);
            }

            public void DoWork(object data)
            {
                int timeout = (int)data;
                Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);

                try
                {
                    this.m_event.Reset();
                    // Without OnFound handlers there is nothing to report. The finally block still
                    // runs, so OnCompleted fires anyway.
                    if (this.m_searcher.foundEvent == null) return;

                    byte[] buffer = new byte[client.ReceiveBufferSize];
                    EndPoint rep = new IPEndPoint(IPAddress.Any, 0);

                    // Closing the socket from this second thread is what ends a ReceiveFrom that
                    // is blocked waiting for a reply that never comes.
                    Stopper stopper = new Stopper(client, timeout, this.m_event);
                    Thread stopWk = new Thread(new ThreadStart(stopper.Start));
                    stopWk.Start();

                    EndPoint broadcast = new IPEndPoint(this.m_searcher.BroadcastAddress, SnmpPort);
                    client.SendTo(this.Request, broadcast);

                    while (!this.m_event.WaitOne(0, false))
                    {
                        // Blocks until a datagram arrives. When the Stopper closes the socket,
                        // this throws SocketException or ObjectDisposedException, and the empty
                        // catch blocks turn that into a normal finish.
                        int recvLen = client.ReceiveFrom(buffer, ref rep);
                        string descr;

                        string name = ParseSysName(buffer, recvLen);

                        // A reply whose parse fails yields an empty name, so it is simply looked
                        // up like any other name rather than aborting the loop.
                        if (this.m_searcher.m_target.TryGetValue(name, out descr))
                        {
                            IPEndPoint ipEndPoint = (IPEndPoint)rep;
                            this.m_searcher.foundEvent?.Invoke(new FoundEventArg(ipEndPoint.Address.ToString(), name, descr));
                        }
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                finally
                {
                    client.Close();
                    // Setting the event also wakes the Stopper early, so it ends without waiting
                    // out the timeout.
                    this.m_event.Set();
                    m_searcher.completedEvent?.Invoke();
                }
            }

            /// <summary>
            /// Returns false if the event was already set, meaning a stop or finish already
            /// happened; otherwise it sets the event and returns true.
            /// </summary>
            public bool RequestStop()
            {
                if (this.m_event.WaitOne(0, false))
                {
                    return false;
                }

                this.m_event.Set();
                return true;
            }

            /// <summary>
            /// Accepts only a reply of at least 40 bytes with fixed byte values at offsets 0, 13
            /// and 20. It reads a length byte at offset 39 and decodes the bytes that follow as
            /// ASCII.
            /// </summary>
            private string ParseSysName(byte[] response, int size)
            {
                if (response == null)
                    throw new ArgumentNullException("message is cannot null");

                if (size < 40 || size > response.Length || response[0] != 0x30 || response[13] != 0xa2 || response[20] != 0x00)
                    return "";

                int pos = 39;

                int length = response[pos];

                // With a short form such as 0x05 at offset 39, the name is 5 bytes starting at
                // offset 40. With 0x81 followed by 0xC8, the length is 200 and the data starts at
                // offset 41.
                if ((length & 0x80) != 0)
                {
                    int n = length & 0x7f;
                    if (n == 1)
                    {
                        pos++;
                        if (pos >= size)
                            return "";
                        length = response[pos];
                        pos++;
                    }
                }
                else
                {
                    pos++;
                }

                // Keeps the copy inside the received bytes. A length that runs past size gives an
                // empty name instead of reading stale buffer contents.
                if (length > size - pos)
                    return "";

                byte[] data = new byte[length];
                Array.Copy(response, pos, data, 0, length);

                return Encoding.ASCII.GetString(data);
            }

            /// <summary>
            /// Reports whether the name is a key in the searcher's target table.
            /// </summary>
            private bool IsTarget(string sysName)
            {
                string descr;

                if(this.m_searcher.m_target.TryGetValue(sysName, out descr))
                {
                    return true;
                }

                return false;
            }

            /**
             * Stopper private class
             */
            private class Stopper
            {
                private Socket m_socket;
                private int m_timeout;
                private ManualResetEvent m_event;

                public Stopper(Socket socket, int timeout, ManualResetEvent mrevent)
                {
                    this.m_socket = socket;
                    this.m_timeout = timeout;
                    this.m_event = mrevent;
                }

                /// <summary>
                /// Returns either when the event is set or when the timeout elapses. It closes the
                /// socket in both cases, so the worker's receive always ends.
                /// </summary>
                public void Start()
                {
                    this.m_event.WaitOne(m_timeout, false);
                    try
                    {
                        if (this.m_socket != null)
                            this.m_socket.Close();
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
        }
    }
}
