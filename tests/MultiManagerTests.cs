/*
 * Tests MultiManager, which reaches several phones through one settings object. The first test
 * runs two Phone objects that share one port pair but sit on different loopback addresses. It
 * checks that the manager finds both, gives each a device id, and sends frames and commands only
 * to the phone that id names. It also checks that sensor data comes back from the right phone and
 * that unknown ids get default answers. The second test runs this assembly as a program so that
 * Main can check disconnect while no phone answers.
 */
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using corelib;
using corelib.util;
using phone;
using Xunit;

namespace tests
{
    public class MultiManagerTests
    {
        /// <summary>
        /// The test host keeps a thread's unhandled exception from ending its process, so this runs
        /// in a process of its own, where such an exception ends it with a non-zero code.
        /// </summary>
        public static int Main()
        {
            // No Phone is started in this process, so connect has nothing to reach and is still
            // waiting when disconnect is called 500 ms later; the exit code is 0 only if the
            // status reads DISCONNECTED one second after that.
            MultiManager multi = new MultiManager("multiproject");
            DataStructs.SETTINGS settings = DataStructs.SETTINGS.defaultSettings();
            settings.videoPort = Peer.NewPort();
            multi.setSettings(settings);
            multi.connect();
            Thread.Sleep(500);
            multi.disconnect();
            Thread.Sleep(1000);
            return multi.getStatus() == DataStructs.STATUS.DISCONNECTED ? 0 : 2;
        }

        [Fact]
        public void Two_phones_are_found_and_each_device_id_reaches_only_its_own()
        {
            int port = Peer.NewPort();
            // Both phones share one port, so the manager can tell them apart only by address;
            // their different sizes let the test later work out which device id belongs to which
            // phone.
            using (Phone first = Peer.Start("127.0.0.2", port, 1280, 720))
            using (Phone second = Peer.Start("127.0.0.3", port, 800, 480))
            using (Bitmap picture = ManagerTests.RedBlue(200, 100))
            {
                // Distinct yaw values show later which phone each device id reads its sensor data
                // from.
                first.Yaw = 10;
                second.Yaw = 20;
                MultiManager multi = new MultiManager("multiproject");
                // Settings come from the first phone only, with a null ipAddress; because the
                // second phone shares those ports, the same settings reach it too.
                multi.setSettings(Peer.SettingsFor(first));
                multi.connect();
                Peer.WaitFor(() => multi.getConnectedDeviceIds().Length == 2);
                // The order in which the two phones are discovered is not fixed, so the ids are
                // sorted here and mapped to phones by width on the next line.
                Assert.Equal(new[] { "device0", "device1" }, multi.getConnectedDeviceIds().OrderBy(id => id));
                string a = multi.getDeviceInfo("device0").width == 1280 ? "device0" : "device1";
                string b = a == "device0" ? "device1" : "device0";
                Assert.Equal(480, multi.getDeviceInfo(b).height);
                Assert.Equal(DataStructs.RESULT.SUBCODE.SUCCESS, multi.getLastResult(a).subCode);

                multi.startStreaming();
                Assert.Equal(DataStructs.STATUS.STREAMING, multi.getStatus());
                multi.resetView(200, 100, DataStructs.Fake3DMode.ENABLED);
                Peer.WaitFor(() => multi.isReadyForFrame(a));
                Assert.True(multi.sendNextFrame(a, picture));
                Peer.WaitFor(() => first.FrameCount == 1);
                Peer.WaitFor(() => multi.isReadyForFrame(b));
                Assert.True(multi.sendNextFrame(b, picture));
                Peer.WaitFor(() => second.FrameCount == 1);
                // The first phone still counts one frame after the send to b, which shows that b's
                // frame did not reach it.
                Assert.Equal(1, first.FrameCount);
                // ENABLED fake 3D makes each sent frame show two views.
                Assert.True(ManagerTests.ShowsTwoViews(first.LastFrame) && ManagerTests.ShowsTwoViews(second.LastFrame));

                multi.setChroma(b, 0.5f);
                Peer.WaitFor(() => second.Commands.Count == 1);
                Assert.Empty(first.Commands);
                Peer.WaitFor(() => multi.getSensorData(a).yaw == 10 && multi.getSensorData(b).yaw == 20);

                // An id the manager never gave out returns defaults (false, yaw 0, "n/a") rather
                // than throwing.
                Assert.False(multi.isReadyForFrame("device7"));
                Assert.Equal(0, multi.getSensorData("device7").yaw);
                Assert.Equal("n/a", multi.getSimpleLog("device7"));

                multi.disconnect();
                Assert.Equal(DataStructs.STATUS.DISCONNECTED, multi.getStatus());
                Peer.WaitFor(() => first.Ended && second.Ended);
            }
        }

        [Fact]
        public void Disconnect_while_waiting_for_a_phone_ends_cleanly()
        {
            // The assembly path is taken from the CodeBase URI and quoted, then mono runs it as a
            // program so that Main executes in a separate process.
            Process run = Process.Start(new ProcessStartInfo("mono", "\"" + new System.Uri(typeof(MultiManagerTests).Assembly.CodeBase).LocalPath + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            string output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
            run.WaitForExit();
            // The child's combined output becomes the failure message.
            Assert.True(run.ExitCode == 0, output);
        }
    }
}
