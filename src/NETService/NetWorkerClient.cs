/*
 * Accepts TCP connections on ListenPort and relays whatever each connection sends to a
 * NetWorkerServer connection with the same A1 and A2. A background thread polls the listener and
 * starts one background thread per accepted socket. Each of those threads reads up to 1024 bytes
 * at a time, parses them with the DLT698 codec to learn A1 and A2, records the sender in clients
 * by remote address and port, then forwards the raw bytes. The clients list is locked for every
 * change here and by NetWorkerServer while it looks up a target. Forwarding reaches the server
 * side through NetWorkerServer.gNet, so that instance must exist before data arrives; otherwise
 * the exception is swallowed and the bytes are dropped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NETService
{
    public class NetWorkerClient
    {
        /// <summary>
        /// Set by the constructor to the newest instance; NetWorkerServer reads this instance's
        /// clients list through it.
        /// </summary>
        public static NetWorkerClient gNet;
        /// <summary>
        /// Set true by the accept thread once the listener is up, and false by Stop; the accept
        /// loop and every per-connection read loop check it before each pass.
        /// </summary>
        public bool KeepAlive;
        private TcpListener listener;
        private Thread processor = null;
        private Socket clientsocket;
        private Thread clientservice;
        /// <summary>
        /// Holds one entry per remote address and port that has sent data; an entry leaves when its
        /// connection's read loop ends.
        /// </summary>
        public List<Clients> clients = new List<Clients>();

        public struct Clients
        {
            public EndPoint Host;
            public Socket Sock;
            public string A1;
            public string A2;
            /// <summary>
            /// A 100-microsecond read poll that reports readable while no bytes are available means
            /// the peer has closed, so this returns false; pending data, or no readability, counts
            /// as connected.
            /// </summary>
            public bool Connected
            {
                get
                {
                    if (Sock.Poll(100, SelectMode.SelectRead) && Sock.Available == 0) return false;
                    else
                        return true;
                }
            }
            public void Clear()
            {
                Host = null;
                Sock = null;
                A1 = string.Empty;
                A2 = string.Empty;
            }
        }

        public int ListenPort = 8025;

        private delegate void AddClientDelegate(Object obj);

        private DLT698 codec = new DLT698();

        public NetWorkerClient(int ListenerPort)
        {
            gNet = this;
            ListenPort = ListenerPort;
        }

        /// <summary>
        /// Runs Stop on finalization so the listener is closed and the accept thread joined.
        /// </summary>
        ~NetWorkerClient()
        {
            this.Stop();
        }

        /// <summary>
        /// Drops entries from a previous run before the accept thread starts; KeepAlive turns true
        /// only inside that thread.
        /// </summary>
        public void Start()
        {
            clients.Clear();
            processor = new Thread(new ThreadStart(StartListening));
            processor.IsBackground = true;
            processor.Start();
        }

        /// <summary>
        /// If Start never ran, listener is null and the exception is swallowed. Stopping the
        /// listener makes the accept loop's Pending call throw, which ends that thread so Join
        /// returns.
        /// </summary>
        public void Stop()
        {
            try
            {
                KeepAlive = false;
                listener.Stop();
                if (processor != null) processor.Join();
            }
            catch { }
        }

        private void StartListening()
        {
            try
            {
                listener = new TcpListener(ListenPort);
                listener.Start();
                KeepAlive = true;

                while (KeepAlive)
                {
                    Application.DoEvents();
                    // Accepting only when a connection is pending keeps AcceptSocket from
                    // blocking, so the loop can notice KeepAlive turning false.
                    if (listener.Pending())
                    {
                        clientsocket = listener.AcceptSocket();
                        clientservice = new Thread(new ParameterizedThreadStart(ServiceClient));
                        clientservice.IsBackground = true;
                        clientservice.Start(clientsocket);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached on any listener failure, including the throw caused by Stop.
                MSG.AddInfo("客户端监听 " + ListenPort + " 停止:" + ex.Message);
            }
        }

        private void ServiceClient(Object obj)
        {
            Socket s = (Socket)obj;
            DLT698.FrameInfo frame = new DLT698.FrameInfo();
            try
            {
                while (KeepAlive)
                {
                    Application.DoEvents();
                    Byte[] buffer = RecData(s, 1024);
                    if (buffer.Length > 0)
                    {
                        EndPoint p = s.RemoteEndPoint;
                        // The same frame object is refilled on each read, so A1 and A2 come from
                        // the latest parsed bytes.
                        codec.ParseData(buffer, buffer.Length, ref frame);
                        MSG.AddInfo("从客户端 " + p.ToString() + " 接收:" + ByteArrayToHexString(buffer));

                        Clients cl = new Clients();
                        cl.Host = p;
                        cl.Sock = s;
                        cl.A1 = frame.A1;
                        cl.A2 = frame.A2;
                        // Repeated reads from one connection update its A1 and A2 rather than
                        // adding a second entry.
                        lock (clients) AddClient(cl);

                        SendToServer(cl, buffer);
                    }
                    else break;
                }
            }
            catch { }
            finally
            {
                // An empty read means the peer closed or the receive failed; either way this
                // socket's entries are removed and the socket closed.
                lock (clients) clients.RemoveAll(c => c.Sock == s);
                s.Close();
            }
        }

        /// <summary>
        /// Returns a copy trimmed to the bytes actually received, e.g. 17 bytes in the 1024-byte
        /// buffer give a 17-byte array. A receive exception leaves the count at 0, so callers get
        /// an empty array and treat it as a disconnect.
        /// </summary>
        private byte[] RecData(Socket cl, int len)
        {
            Byte[] buffs = new Byte[len];
            int buffcount = 0;
            try
            {
                buffcount = cl.Receive(buffs);
            }
            catch
            {

            }
            Byte[] buff = new Byte[buffcount];
            Array.Copy(buffs, buff, buffcount);
            return buff;
        }

        /// <summary>
        /// Sends to the first server-side connection whose A1 and A2 both match and that still
        /// reports connected, then stops. With no match nothing is sent.
        /// </summary>
        private void SendToServer(Clients cl, Byte[] buffer)
        {
            try
            {
                lock (NetWorkerServer.gNet.clients)
                for (int i = 0; i < NetWorkerServer.gNet.clients.Count; i++)
                {
                    // The A1 and A2 tests come first, so the socket poll in Connected runs only
                    // for matching entries.
                    if (NetWorkerServer.gNet.clients[i].A1 == cl.A1 && NetWorkerServer.gNet.clients[i].A2 == cl.A2 && NetWorkerServer.gNet.clients[i].Connected)
                    {
                        NetWorkerServer.gNet.clients[i].Sock.Send(buffer);
                        MSG.AddInfo("向终端 " + NetWorkerServer.gNet.clients[i].Host.ToString() + " 发送:" + ByteArrayToHexString(buffer));
                        break;
                    }
                    Application.DoEvents();
                }
            }
            catch { }
        }

        /// <summary>
        /// Takes Object to fit AddClientDelegate. Callers hold the lock on clients. Two entries
        /// match when the text before and after the colon in their Host strings are both equal.
        /// </summary>
        private void AddClient(Object obj)
        {
            int index = 0;
            bool isadd = true;
            for (int j = (clients.Count - 1); j >= 0; j--)
            {
                string ip = clients[j].Host.ToString().Split(':')[0];
                string port = clients[j].Host.ToString().Split(':')[1];
                if (((Clients)obj).Host.ToString().Split(':')[0] == ip && ((Clients)obj).Host.ToString().Split(':')[1] == port)
                {
                    isadd = false;
                    index = j;
                    break;
                }
            }
            if (isadd)
            {
                Clients cls;
                cls.Host = ((Clients)obj).Host;
                cls.Sock = ((Clients)obj).Sock;
                cls.A1 = ((Clients)obj).A1;
                cls.A2 = ((Clients)obj).A2;
                clients.Add(cls);
                MSG.AddInfo("客户端 " + ((Clients)obj).Host.ToString() + " 登录");
            }
            else
            {
                // Clients is a struct, so the list indexer yields a copy; the updated copy must be
                // written back or the change is lost.
                Clients cls;
                cls = clients[index];
                cls.A1 = ((Clients)obj).A1;
                cls.A2 = ((Clients)obj).A2;
                clients[index] = cls;
            }
            Application.DoEvents();
        }

        public string ByteArrayToHexString(Byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
            {
                // Each byte becomes two lowercase hex digits plus a space, e.g. 0x0A gives "0a ".
                // Trim and ToUpper then turn {0x0A, 0xFF} into "0A FF"; an empty array gives an
                // empty string.
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
            }
            return sb.ToString().Trim().ToUpper();
        }

        /// <summary>
        /// Strips the literal text \r\n (backslash characters, not line breaks), then each listed
        /// ASCII or full-width punctuation mark and the space. It reads the rest two hex digits at
        /// a time, e.g. "68 1A" becomes {0x68, 0x1A}. The remainder must be an even count of hex
        /// digits, or Substring or Convert.ToByte throws.
        /// </summary>
        public Byte[] HexStringToByteArray(String s)
        {
            s = s.Replace("\\r\\n", "");
            string strTemp = "~!@#$%^&*()_+-={}|[ ]\\;':,.<>?/，。；“”、‘";
            for (int i = 0; i < strTemp.Length; i++)
            {
                s = s.Replace(strTemp.Substring(i, 1), "");
            }
            Byte[] buffer = new Byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2)
                buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            return buffer;
        }
    }
}
