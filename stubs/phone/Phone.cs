// A plain stand-in for the phone worn as a VR headset, which these machines lack. It plays the
// phone's side of the link on loopback addresses only: it announces itself by UDP, serves the main
// link (config out, handshake in, then lens commands and JPEG frames in) and the sensor link (head
// tracking packets out). The tests drive the same class in-process.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace phone
{
    public class Phone : IDisposable
    {
        public string Address = "127.0.0.1";
        public int VideoPort = 7777;
        public int SensorPort = 5555;
        public int Width = 1280;
        public int Height = 720;
        /// <summary>Where frames are saved as JPEG files; null saves none.</summary>
        public string SaveFolder;
        public float Yaw, Pitch, Roll;
        public sbyte[] Speeds = new sbyte[3];
        public TextWriter Out = Console.Out;

        // What the PC sent, for whoever drives this class.
        public string Handshake;
        public readonly List<int> Commands = new List<int>();
        public int FrameCount;
        public Bitmap LastFrame;
        public bool Ended;

        private TcpListener video, sensor;
        private TcpClient pc, pcSensor;
        private volatile bool connected, stopped;

        /// <summary>Binds both ports, so the PC can connect as soon as this returns.</summary>
        public void Listen()
        {
            video = new TcpListener(IPAddress.Parse(Address), VideoPort);
            video.Start();
            sensor = new TcpListener(IPAddress.Parse(Address), SensorPort);
            sensor.Start();
        }

        /// <summary>Announces itself until the PC connects, then serves it until it ends the main link.</summary>
        public void Run()
        {
            new Thread(Announce) { IsBackground = true }.Start();
            new Thread(ServeSensor) { IsBackground = true }.Start();
            try
            {
                pc = video.AcceptTcpClient();
                connected = true;
                NetworkStream link = pc.GetStream();
                Write(link, Encoding.UTF8.GetBytes(string.Format(CultureInfo.InvariantCulture,
                    "{{\"width\":{0},\"height\":{1},\"scaleX\":0.5,\"scaleY\":0.5,\"scaleInX\":0.9,\"scaleInY\":0.9," +
                    "\"screenCenterX\":0.5,\"screenCenterY\":0.5,\"warpX\":0.5,\"warpY\":0.5,\"warpZ\":0.5,\"warpW\":0.5," +
                    "\"brand\":\"stand-in\",\"version\":\"1\",\"deviceType\":\"phone stand-in\",\"ref\":\"{2}\"}}",
                    Width, Height, Address)));
                Handshake = Encoding.UTF8.GetString(Read(link));
                Out.WriteLine("handshake: " + Handshake);
                byte[] message;
                while ((message = Read(link)) != null)
                {
                    if (message.Length == 4)
                    {
                        int cmd = (message[0] << 24) | (message[1] << 16) | (message[2] << 8) | message[3];
                        lock (Commands) Commands.Add(cmd);
                        Out.WriteLine("lens command: key " + (cmd >> 24) + " value " + (cmd & 0xFFFFFF));
                        continue;
                    }
                    Bitmap frame = new Bitmap(new MemoryStream(message));
                    Out.WriteLine("frame " + (FrameCount + 1) + ": " + frame.Width + "x" + frame.Height);
                    if (SaveFolder != null)
                    {
                        File.WriteAllBytes(Path.Combine(SaveFolder, "frame" + (FrameCount + 1) + ".jpg"), message);
                    }
                    LastFrame = frame;
                    FrameCount++;
                }
                Out.WriteLine("the PC ended the link");
                Ended = true;
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                Out.WriteLine("link closed: " + e.Message);
            }
            Dispose();
        }

        /// <summary>Ends head tracking with an 'f' packet.</summary>
        public void Stop()
        {
            stopped = true;
        }

        /// <summary>Closes every port and link, as a phone that is switched off.</summary>
        public void Dispose()
        {
            connected = true;
            video.Stop();
            sensor.Stop();
            if (pc != null) pc.Close();
            if (pcSensor != null) pcSensor.Close();
        }

        private void Announce()
        {
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(Address), 0)))
            {
                while (!connected)
                {
                    udp.Send(new byte[] { 101 }, 1, "127.0.0.1", VideoPort);
                    Thread.Sleep(200);
                }
            }
        }

        private void ServeSensor()
        {
            try
            {
                pcSensor = sensor.AcceptTcpClient();
                NetworkStream link = pcSensor.GetStream();
                byte[] packet = new byte[31];
                while (!stopped)
                {
                    packet[0] = (byte) '!';
                    BitConverter.GetBytes(Yaw).CopyTo(packet, 13);
                    BitConverter.GetBytes(Pitch).CopyTo(packet, 17);
                    BitConverter.GetBytes(Roll).CopyTo(packet, 21);
                    packet[28] = (byte) Speeds[0];
                    packet[29] = (byte) Speeds[1];
                    packet[30] = (byte) Speeds[2];
                    link.Write(packet, 0, packet.Length);
                    Thread.Sleep(20);
                }
                packet = new byte[31];
                packet[0] = (byte) 'f';
                link.Write(packet, 0, packet.Length);
                Out.WriteLine("head tracking stopped ('f' sent)");
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        private static void Write(NetworkStream link, byte[] data)
        {
            byte[] length = { (byte) (data.Length >> 24), (byte) (data.Length >> 16), (byte) (data.Length >> 8), (byte) data.Length };
            link.Write(length, 0, 4);
            link.Write(data, 0, data.Length);
        }

        /// <summary>One message, or null when the PC closed the link.</summary>
        private static byte[] Read(NetworkStream link)
        {
            byte[] length = ReadFully(link, 4);
            return length == null ? null : ReadFully(link, (length[0] << 24) | (length[1] << 16) | (length[2] << 8) | length[3]);
        }

        private static byte[] ReadFully(NetworkStream link, int count)
        {
            byte[] data = new byte[count];
            for (int done = 0, got; done < count; done += got)
            {
                got = link.Read(data, done, count - done);
                if (got <= 0) return null;
            }
            return data;
        }

        public static void Main(string[] args)
        {
            Phone phone = new Phone();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--address": phone.Address = value; break;
                    case "--video-port": phone.VideoPort = int.Parse(value); break;
                    case "--sensor-port": phone.SensorPort = int.Parse(value); break;
                    case "--size":
                        phone.Width = int.Parse(value.Split('x')[0]);
                        phone.Height = int.Parse(value.Split('x')[1]);
                        break;
                    case "--save": phone.SaveFolder = value; break;
                    case "--yaw": phone.Yaw = float.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--pitch": phone.Pitch = float.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--roll": phone.Roll = float.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--speeds": phone.Speeds = Array.ConvertAll(value.Split(','), sbyte.Parse); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return;
                }
            }
            phone.Listen();
            Console.WriteLine("phone stand-in at " + phone.Address + ", video port " + phone.VideoPort + ", sensor port " +
                              phone.SensorPort + ", screen " + phone.Width + "x" + phone.Height +
                              "; press Enter to stop head tracking");
            new Thread(() => { if (Console.ReadLine() != null) phone.Stop(); }) { IsBackground = true }.Start();
            phone.Run();
        }
    }
}
