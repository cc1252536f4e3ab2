/*
 * Keeps one TCP link to the phone, framed as length-prefixed messages. setup stores the address,
 * the port, a name used only in log and error text, and the attempt count. requestConnection must
 * succeed before write, readBytes or read, since they all use the stream it opens, and end closes
 * the link again.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using corelib.util;

namespace corelib.network
{
    /// <summary>
    /// A TCP client to the phone. Every message either way is a 4-byte big-endian length, then
    /// that many bytes.
    /// </summary>
    class TCPConnection
    {
        private string ip;
        private int port;
        private string name;
        private int attempts;
        private TcpClient client;
        private NetworkStream stream;

        internal void setup(string ip, int port, string name, int attempts)
        {
            this.ip = ip;
            this.port = port;
            this.name = name;
            this.attempts = attempts;
        }

        /// <summary>
        /// Tries up to the given number of attempts, half a second apart.
        /// </summary>
        internal DataStructs.RESULT requestConnection()
        {
            DataStructs.RESULT ret = new DataStructs.RESULT(DataStructs.RESULT.CODE.INFO, DataStructs.RESULT.SUBCODE.SUCCESS, null);
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    client = new TcpClient();
                    client.Connect(ip, port);
                    stream = client.GetStream();
                    Manager.log("Connected " + name + " to " + ip + ":" + port);
                    return ret.set(DataStructs.RESULT.CODE.INFO, DataStructs.RESULT.SUBCODE.SUCCESS);
                }
                catch (Exception ex)
                {
                    // Drops the half-made client so the next attempt starts from a new TcpClient.
                    end();
                    ret.set(DataStructs.RESULT.CODE.ERROR, DataStructs.RESULT.SUBCODE.ERR_CONN,
                        "Could not connect " + name + " to " + ip + ":" + port + ". Reason: " + ex.Message);
                    // The returned result is the last attempt's error. With 3 attempts there are 3
                    // tries and two 500 ms pauses between them.
                    Manager.log("Attempt " + attempt + " failed: " + ret.detail);
                }
                // No pause after the final attempt.
                if (attempt < attempts)
                {
                    Thread.Sleep(500);
                }
            }
            return ret;
        }

        public void write(byte[] data)
        {
            byte[] message = new byte[4 + data.Length];
            // Big-endian prefix; each cast keeps the low 8 bits. For example, 300 bytes is
            // 0x0000012C, which gives 00 00 01 2C.
            message[0] = (byte) (data.Length >> 24);
            message[1] = (byte) (data.Length >> 16);
            message[2] = (byte) (data.Length >> 8);
            message[3] = (byte) data.Length;
            Buffer.BlockCopy(data, 0, message, 4, data.Length);
            // Prefix and body go out in one Write call, from a single buffer.
            stream.Write(message, 0, message.Length);
        }

        public byte[] readBytes()
        {
            byte[] length = new byte[4];
            read(length);
            // Rebuilds the length most significant byte first, so 00 00 01 2C gives 300. A first
            // byte of 0x80 or more gives a negative size, and the array creation then throws
            // OverflowException.
            byte[] data = new byte[(length[0] << 24) | (length[1] << 16) | (length[2] << 8) | length[3]];
            read(data);
            return data;
        }

        /// <summary>
        /// Fills the whole buffer; throws when the link closes first.
        /// </summary>
        public void read(byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                // Read can return fewer bytes than asked, so this loops. A return of 0 means the
                // other side closed the link.
                int got = stream.Read(buffer, done, buffer.Length - done);
                if (got <= 0)
                {
                    throw new IOException("Connection " + name + " closed by the other side");
                }
                done += got;
            }
        }

        /// <summary>
        /// Safe to call twice or before connecting.
        /// </summary>
        public void end()
        {
            if (client != null)
            {
                client.Close();
                client = null;
                stream = null;
            }
        }
    }
}
