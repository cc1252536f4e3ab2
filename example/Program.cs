/*
 * Connects to a phone through a Manager built from default settings, with an optional project id
 * and address taken from the arguments, then streams 36 drawn frames and disconnects. After
 * connecting it starts streaming, turns fake 3D on for 640x480 frames and picks a lens preset.
 * Each frame waits until the manager can take one, and every twelfth frame prints the head
 * tracking. The loop also stops once the status leaves STREAMING, and a failed connection returns
 * 1 after printing the log.
 */
using System;
using System.Drawing;
using System.Threading;
using corelib;
using corelib.util;

namespace example
{
    /// <summary>
    /// A caller's part: connects to a phone, streams a few dozen drawn frames with a lens preset,
    /// reads the head tracking back and disconnects.
    /// Usage: example [projectId] [phoneAddress]; with no address it waits for the phone's broadcast.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the id is null, which ManagerTests counts as invalid.
            Manager manager = new Manager(args.Length > 0 ? args[0] : null);
            DataStructs.SETTINGS settings = DataStructs.SETTINGS.defaultSettings();
            if (args.Length > 1)
            {
                settings.ipAddress = args[1];
            }
            manager.setSettings(settings);
            Console.WriteLine("Project id valid: " + manager.isIdValid());
            Console.WriteLine(args.Length > 1 ? "Connecting to " + args[1] : "Waiting for the phone's broadcast");

            DataStructs.RESULT result = manager.connect();
            // Success is judged by the status; the returned RESULT is printed only when connecting
            // fails.
            if (manager.getStatus() != DataStructs.STATUS.CONNECTED)
            {
                Console.WriteLine("Connection failed: " + result);
                Console.WriteLine(manager.getSimpleLog());
                return 1;
            }
            DataStructs.DEVICE device = manager.getDeviceInfo();
            Console.WriteLine("Connected to " + device.deviceType + " " + device.width + "x" + device.height);

            Console.WriteLine("Streaming: " + manager.startStreaming());
            manager.resetView(640, 480, DataStructs.Fake3DMode.ENABLED);
            manager.setLensCorrectionPreset("Cardboard Small");

            using (Bitmap picture = new Bitmap(640, 480))
            using (Graphics g = Graphics.FromImage(picture))
            {
                // The counter advances only after a frame is sent, so waiting turns don't use up
                // the 36 frames.
                for (int frame = 0; frame < 36 && manager.getStatus() == DataStructs.STATUS.STREAMING; )
                {
                    if (!manager.isReadyForFrame())
                    {
                        Thread.Sleep(5);
                        continue;
                    }
                    g.Clear(Color.Navy);
                    // x runs 0, 15, …, 525, so the last 100-wide circle ends at 625, inside the
                    // 640-pixel width.
                    g.FillEllipse(Brushes.Orange, frame * 15, 190, 100, 100);
                    manager.sendNextFrame(picture);
                    frame++;
                    // Prints after frames 12, 24 and 36.
                    if (frame % 12 == 0)
                    {
                        DataStructs.SENSORS sensors = manager.getSensorData();
                        Console.WriteLine("Frame " + frame + ": yaw " + sensors.yaw + ", pitch " + sensors.pitch +
                                          ", roll " + sensors.roll + ", motion " + sensors.motionLevel);
                    }
                    Thread.Sleep(30);
                }
            }
            Console.WriteLine("Last result: " + manager.getLastResult());
            manager.disconnect();
            // The log is read after disconnect so it also holds the disconnect entries.
            Console.WriteLine("Log:");
            Console.WriteLine(manager.getSimpleLog());
            return 0;
        }
    }
}
