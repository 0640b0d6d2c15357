/*
 * Accepts TCP clients on every local interface, on the configured port or 10443 if none is set,
 * and gives each one to a new Handler. The accept callback logs and closes a client whose setup
 * fails, then asks for the next client. Calling Stop makes the next BeginAcceptTcpClient throw
 * InvalidOperationException, which ends the chain of callbacks.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace SSLGateNet
{
    class Listener
    {
        private readonly TcpListener _listener;

        public Listener()
        {
            // A port value that is not a number makes int.Parse throw, so the listener is never
            // created.
            _listener = new TcpListener(IPAddress.Any, int.Parse(Config.GetSetting("Config", "port") ?? "10443"));
            _listener.Start();
            _listener.BeginAcceptTcpClient(DoAcceptTcpClientCallback, _listener);
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private static void DoAcceptTcpClientCallback(IAsyncResult ar)
        {
            TcpListener listener = (TcpListener) ar.AsyncState;
            TcpClient client = null;
            try
            {
                client = listener.EndAcceptTcpClient(ar);
                // The Handler constructor performs any server TLS handshake here, so no further
                // client is accepted until it finishes.
                new Handler(client).Start();
            }
            catch (Exception e)
            {
                Utils.WriteToEventLog("DoAcceptTcpClientCallback: " + e);
                try
                {
                    client?.Close();
                }
                catch (Exception f)
                {
                    Utils.WriteToEventLog("DoAcceptTcpClientCallback client.Close(): " + f);
                }
            }
            try
            {
                // Issuing the next accept after the work above keeps exactly one accept pending at
                // a time.
                listener.BeginAcceptTcpClient(DoAcceptTcpClientCallback, listener);
            }
            catch (InvalidOperationException)
            {
                // Stop() was called: the listener takes no more clients
            }
        }
    }
}
