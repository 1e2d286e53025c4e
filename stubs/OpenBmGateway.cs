// Stand-in for the OpenBM gateway, the device that bridges TCP clients to the car's I-Bus. It is
// not the gateway: it does the gateway's "hi" handshake on port 4287, gives each client a session
// port and joins the sessions as one bus. Every frame a client sends is printed as one hex line
// (SRC DST DATA...) and goes on to the other clients; Send puts a frame from such a line on the bus.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIns
{
    public class OpenBmGateway
    {
        public const int HandshakePort = 4287;
        private readonly IPAddress _address;
        private readonly TcpListener _listener;
        private readonly List<NetworkStream> _sessions = new List<NetworkStream>();

        /// <summary>Raised with the hex line of each frame a client sent; pings are left out.</summary>
        public event Action<string> OnFrame;

        public OpenBmGateway(IPAddress tAddress)
        {
            _address = tAddress;
            _listener = new TcpListener(tAddress, HandshakePort);
        }

        public int SessionCount { get { lock (_sessions) return _sessions.Count; } }

        /// <summary>While set, the handshake reply and each frame go out in pieces of 3 bytes, as TCP may deliver them.</summary>
        public bool InPieces { get; set; }

        public void Start()
        {
            _listener.Start();
            Run(() =>
            {
                while (true)
                {
                    TcpClient tClient = _listener.AcceptTcpClient();
                    Run(() => Handshake(tClient));
                }
            });
        }

        /// <summary>Puts one frame, given as hex bytes "SRC DST DATA...", on the bus for every client.</summary>
        public void Send(string tHexLine)
        {
            byte[] tBytes = tHexLine.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
            byte[] tFrame = new byte[] { tBytes[0], tBytes[1], (byte)(tBytes.Length - 2), 0, 0, 0, 0, 0 }.Concat(tBytes.Skip(2)).ToArray();
            Forward(tFrame, null);
        }

        /// <summary>Closes every client's session, as the gateway does when it is stopped or restarted.</summary>
        public void DropSessions()
        {
            lock (_sessions)
            {
                foreach (NetworkStream tStream in _sessions) tStream.Close();
            }
        }

        /// <summary>Each client gets a thread of its own, so that a busy thread pool never delays the handshake.</summary>
        private static void Run(ThreadStart tWork)
        {
            new Thread(tWork) { IsBackground = true }.Start();
        }

        private void Handshake(TcpClient tClient)
        {
            using (tClient)
            {
                NetworkStream tStream = tClient.GetStream();
                byte[] tHi = new byte[8];
                tStream.ReadExactly(tHi);
                if (tHi[0] != 'h' || tHi[1] != 'i') return;
                TcpListener tSessionListener = new TcpListener(_address, 0);
                tSessionListener.Start();
                int tPort = ((IPEndPoint)tSessionListener.LocalEndpoint).Port;
                try
                {
                    Write(tStream, new byte[] { (byte)'h', (byte)'i', 0, 0, (byte)(tPort & 0xFF), (byte)(tPort >> 8), 0, 0 });
                }
                catch (Exception)
                {
                    // The client hung up before the whole reply was out.
                    tSessionListener.Stop();
                    return;
                }
                TcpClient tSession = tSessionListener.AcceptTcpClient();
                tSessionListener.Stop();
                Run(() => Serve(tSession));
            }
        }

        private void Serve(TcpClient tSession)
        {
            NetworkStream tStream = tSession.GetStream();
            lock (_sessions) _sessions.Add(tStream);
            try
            {
                while (true)
                {
                    byte[] tHeader = new byte[8];
                    tStream.ReadExactly(tHeader);
                    byte[] tData = new byte[tHeader[2]];
                    tStream.ReadExactly(tData);
                    if (tHeader[0] == 0xAA && tHeader[1] == 0xAA && tData.Length == 0) continue;
                    string tLine = string.Join(" ", new[] { tHeader[0], tHeader[1] }.Concat(tData).Select(b => b.ToString("X2")));
                    Console.WriteLine("bus> " + tLine);
                    OnFrame?.Invoke(tLine);
                    Forward(tHeader.Concat(tData).ToArray(), tStream);
                }
            }
            catch (Exception)
            {
                lock (_sessions) _sessions.Remove(tStream);
                tSession.Dispose();
            }
        }

        private void Forward(byte[] tFrame, NetworkStream tFrom)
        {
            lock (_sessions)
            {
                foreach (NetworkStream tStream in _sessions.Where(s => s != tFrom))
                {
                    try { Write(tStream, tFrame); } catch (Exception) { }
                }
            }
        }

        private void Write(NetworkStream tStream, byte[] tBytes)
        {
            for (int i = 0; i < tBytes.Length; i += InPieces ? 3 : tBytes.Length)
            {
                if (i > 0) Thread.Sleep(20);
                tStream.Write(tBytes, i, Math.Min(InPieces ? 3 : tBytes.Length, tBytes.Length - i));
            }
        }
    }
}
