/*
 * Sends and receives raw UDP datagrams on one port, by default to the broadcast address. The
 * constructor sets up the sending client and then queues ListenForMessages on a thread-pool
 * thread, which binds a second client to the same port and passes each datagram to the
 * MessageReceived handlers. The Encoding property gives callers UTF-32 for turning text into bytes
 * for Send and back. Dispose closes the sender and sets _Disposed, which the listening loop checks
 * before closing the receiver.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Zaggit
{
    public class Zaggit : System.IDisposable
    {
        readonly UTF32Encoding _Encoding;
        readonly UdpClient _UdpClient;
        UdpClient _UdpReceiver;
        string _Username;
        readonly IPEndPoint _EndPoint;
        readonly int _Port;
        public Zaggit(int port)
        {
            _Encoding = new System.Text.UTF32Encoding();
            _UdpClient = new UdpClient() { EnableBroadcast = true };
            if (System.OperatingSystem.IsWindows())
                _UdpClient.AllowNatTraversal(true);
            // ZAGGIT_ADDRESS, when set, replaces the broadcast address (127.0.0.1 for one client).
            var address = System.Environment.GetEnvironmentVariable("ZAGGIT_ADDRESS");
            var ipAddress = string.IsNullOrEmpty(address) ? IPAddress.Broadcast : IPAddress.Parse(address);
            // _Port has to be set before the endpoint is built, because the Port property used
            // there reads it.
            _Port = port;
            _EndPoint = new IPEndPoint(ipAddress, Port);
            _Username = System.Environment.UserName;
            // MessageReceived handlers run on this pool thread, not on the thread that created the
            // object.
            ThreadPool.QueueUserWorkItem(new WaitCallback(x => ListenForMessages() ));
            
        }

        public int Port { get { return _Port; } }
        public string Username { get { return _Username; } set { _Username = value; } }
        public UTF32Encoding Encoding { get { return _Encoding; } }
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _UdpClient.Close();
                _Disposed = true;
            }
        }

        ~Zaggit()
        {
            Dispose(false);
        }

        /// <summary>
        /// Sends the whole array to the broadcast or overridden endpoint and returns the byte count
        /// that UdpClient reports as sent.
        /// </summary>
        public int Send(byte[] message)
        {
            return _UdpClient.Send(message, message.Length, _EndPoint);
        }

        Action<byte[]> onMessageReceived;
        bool receiving;
        /// <summary>
        /// Volatile so the loop on the pool thread sees the flag that Dispose sets on another
        /// thread.
        /// </summary>
        volatile bool _Disposed;
        /// <summary>
        /// MessageReceived will be called when a message is received.
        /// Use to convert bytes into the utf32 encoded string.
        /// </summary>
        public event Action<byte[]> MessageReceived
        {
            add { Action<byte[]> tmpEvent = onMessageReceived; Action<byte[]> comparand;
                // Builds the combined delegate from a snapshot and swaps it in only if the field
                // still holds that snapshot; if another thread changed it first, CompareExchange
                // returns the newer value and the loop retries from it.
                do { comparand = tmpEvent; tmpEvent = System.Threading.Interlocked.CompareExchange(ref onMessageReceived, (Action<byte[]>)System.Delegate.Combine(tmpEvent, value), comparand); }
                while (tmpEvent != comparand);
            }
            remove { Action<byte[]> tmpEvent = onMessageReceived; Action<byte[]> comparand;
                do {
                    comparand = tmpEvent;
                    tmpEvent = System.Threading.Interlocked.CompareExchange(ref onMessageReceived, (Action<byte[]>)System.Delegate.Remove(tmpEvent, value), comparand);
                }
                while (tmpEvent != comparand);
            }
        }

        public bool ReceiveInProgress
        {
            get { return receiving; }
            private set { receiving = value; }
        }

        private void ListenForMessages()
        {
            
            var RemoteIpEndPoint = new IPEndPoint(IPAddress.Any, _Port);
            // Other clients on this machine may listen on the same port.
            _UdpReceiver = new UdpClient();
            // ReuseAddress is set before Bind so the bind can succeed while another client already
            // holds the port.
            _UdpReceiver.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _UdpReceiver.Client.Bind(RemoteIpEndPoint);
            // Runs until Dispose, then closes the receiver so the port is released.
            while (!_Disposed)
            {
                // Receive is called only once a datagram is queued, so the loop never blocks and
                // keeps re-checking _Disposed.
                if (_UdpReceiver.Available > 0)
                {
                    ReceiveInProgress = true;
                    var bMessage = _UdpReceiver.Receive(ref RemoteIpEndPoint);
                    // Copying to a local keeps a concurrent remove from setting the field to null
                    // between the check and the call.
                    var handler = onMessageReceived;
                    if (handler != null)
                        handler(bMessage);
                    ReceiveInProgress = false;
                }
            }
            _UdpReceiver.Close();
            
        }
    }
}
