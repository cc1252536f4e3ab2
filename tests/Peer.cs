/*
 * Helpers that start Phone objects on loopback, build matching settings, and poll until a
 * condition holds or a timeout ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using corelib.util;
using phone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// Starts phone stand-ins on ports of the tests' own and waits for what they receive.
    /// </summary>
    static class Peer
    {
        private static int nextPort = 21000;

        public static int NewPort()
        {
            // Interlocked.Add returns the sum, so the first call yields 21002; each call moves by
            // 2 because a phone uses the port plus the next one for sensors.
            return Interlocked.Add(ref nextPort, 2);
        }

        public static Phone Start(string address = "127.0.0.1", int port = 0, int width = 1280, int height = 720)
        {
            port = port == 0 ? NewPort() : port;
            Phone phone = new Phone
            {
                Address = address, VideoPort = port, SensorPort = port + 1, Width = width, Height = height,
                Out = TextWriter.Null
            };
            // Listen is called before Run's thread starts and before Start returns.
            phone.Listen();
            // A background thread does not keep the process alive after the tests end.
            new Thread(phone.Run) { IsBackground = true }.Start();
            return phone;
        }

        public static DataStructs.SETTINGS SettingsFor(Phone phone, string ipAddress = null)
        {
            DataStructs.SETTINGS settings = DataStructs.SETTINGS.defaultSettings();
            settings.videoPort = phone.VideoPort;
            settings.sensorPort = phone.SensorPort;
            settings.ipAddress = ipAddress;
            return settings;
        }

        /// <summary>
        /// Polls every 20 ms for up to 10 s by default.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(20);
            }
            // The condition is checked once more after the loop, so a timeout fails the test.
            Assert.True(condition());
        }
    }
}
