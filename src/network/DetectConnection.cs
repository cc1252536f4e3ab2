/*
 * Waits on a UDP port for a datagram whose first byte is 101 and reports the sender's IP address
 * as the result detail; Manager.connect uses it when no peer address is known. setup must come
 * before each requestConnection, because UdpClient.Receive overwrites receiveIP with the sender's
 * endpoint. end() clears the active flag and closes the socket, so a receive blocked on another
 * thread ends in the catch and is reported as a cancelled detect.
 */
using System;
using System.Net;
using System.Net.Sockets;
using corelib.util;

namespace corelib.network
{
    class DetectConnection
    {
        private bool active;
        protected IPEndPoint receiveIP;
        protected UdpClient udpClient;

        internal void setup(int port)
        {
            receiveIP = new IPEndPoint(IPAddress.Any, port);
        }

        internal DataStructs.RESULT requestConnection()
        {
            DataStructs.RESULT ret = new DataStructs.RESULT(DataStructs.RESULT.CODE.INFO, DataStructs.RESULT.SUBCODE.SUCCESS, null);
            // Set true on every request; end() sets it false to cancel the wait.
            active = true;

            try
            {
                Manager.log("Waiting for client at port " + receiveIP.Port);
                udpClient = new UdpClient(receiveIP.Port);
                
                int rec = read();
                // Other values are logged and ignored; read() blocks until a datagram arrives or
                // end() closes the socket.
                while (rec != 101 && active)
                {
                	Manager.log("Received " + rec);
	                rec = read();
                }

                if (active) //not cancelled
                {
			// receiveIP now holds the sender's endpoint, filled in by Receive.
			ret.setDetail(receiveIP.Address.ToString());
                }
                else
                {
			ret.set(DataStructs.RESULT.CODE.INFO, DataStructs.RESULT.SUBCODE.ERR_CONN, "Cancelled detect");
                }
            }
            catch (Exception ex)
            {
                // The port counts as in use if a fresh check says so or the socket error text says
                // so.
                bool alreadyInUse = Utils.checkPortInUse(false, receiveIP.Port) || ex.ToString().Contains("Only one usage of each socket address");
                if (active)
                {
                    if (alreadyInUse)
                    {
			ret.set(DataStructs.RESULT.CODE.ERROR, DataStructs.RESULT.SUBCODE.ERR_ALREADY_USE, "Port already in use (is there another instance of Trinus?)");
                    }
                    else
                    {
			ret.set(DataStructs.RESULT.CODE.ERROR, DataStructs.RESULT.SUBCODE.ERR_CONN, "Could not find connection. Reason: " + ex);
                    }
                }
                else
                {
			ret.set(DataStructs.RESULT.CODE.INFO, DataStructs.RESULT.SUBCODE.ERR_CONN, "Cancelled detect");
                }
            }
            // After a cancel, end() has already run; otherwise the socket is closed here so the
            // port is free for the next attempt.
            if (active)
            {
                end();
            }
            return ret;
        }

        public void end()
        {
            active = false;

            if (udpClient != null)
            {
                Manager.log("Closing udp connection detect");
                try
                {
                    udpClient.Close();
                    Manager.log("Ended connection detect");
                }
                catch (Exception e)
                {
                    Manager.log("Failed ending udp connection detect. Reason: " + e);
                }
                udpClient = null;
            }
        }

        public int read()
        {
            // An empty datagram makes dat[0] throw, which requestConnection reports as a
            // connection error.
            byte[] dat = udpClient.Receive(ref receiveIP);
            return dat[0];
        }
    }
}
