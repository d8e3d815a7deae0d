/*
 * Listens for TCP connections on all interfaces and starts a new thread for each accepted client,
 * which builds a Client from it. The static sessions list is shared state. Between accepts, the
 * loop drops idle sessions, treating Publisher.sectimeout as minutes. The constructor never
 * returns.
 */
using DataStorage;

#region USINGDIRECTIVES

using System.Net;
using System.Net.Sockets;

#endregion

namespace WebPublisher
{
    internal class Server
    {
        public struct ClientSession
        {
            private ClientSession(
                string ClientID,
                DateTime LastActionTime,
                string ClientName,
                int Accesslevel
                )

            {
                this.CLIENTID = ClientID;
                this.LASTACTIONTIME = LastActionTime;
                this.CLIENTNAME = ClientName;
                this.ACCESSLEVEL = Accesslevel;
            }
            public string CLIENTID { get; set; }
            public DateTime LASTACTIONTIME { get; set; }
            public string CLIENTNAME { get; set; }
            public int ACCESSLEVEL { get; set; }
        }
        public static List<ClientSession> sessions = new();
        private TcpListener Listener;

        public Server(int Port)
        {
            Listener = new TcpListener(IPAddress.Any, Port);
            Listener.Start();

            while (true)
            {
                System.Threading.Thread.Sleep(100); //; Allow other threads to execute
                // This call blocks until a client connects, so expired sessions are pruned only
                // when a new connection arrives.
                TcpClient Client = Listener.AcceptTcpClient();
                Thread Thread = new Thread(new ParameterizedThreadStart(ClientThread));
                Thread.Start(Client);

                try
                {
                    if (sessions.Count > 0)
                    {
                        // At most one expired session is removed per accepted connection. The
                        // break is required because removing from the list invalidates the foreach
                        // enumerator. With sectimeout 1, a session idle for over one minute is
                        // removed.
                        foreach (ClientSession session in sessions)
                        {
                            if (session.LASTACTIONTIME <
                                DateTime.Now - TimeSpan.FromMinutes(Publisher.sectimeout))
                            {
                                sessions.Remove(session);
                                break;
                            }
                        }
                    }
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// Thread entry point, where StateInfo is the accepted TcpClient.
        /// </summary>
        static void ClientThread(Object StateInfo)
        {
            new Client((TcpClient)StateInfo);
        }
        ~Server()
        {
            // The null check covers a TcpListener constructor that threw before Listener was
            // assigned.
            if (Listener != null)
            {
                Listener.Stop();
            }
        }
    }
}
