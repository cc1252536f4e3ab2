/*
 * Drives Manager against an in-process Phone on loopback ports, then checks what the Phone
 * recorded and what the Manager reports through getStatus and getLastResult. Helpers give a
 * manager that is connected (Connect), merely configured for a port with nothing listening
 * (WithPort), or streaming (Stream). The tests cover detection and direct connection, frame
 * delivery, fake 3D, lens commands, head tracking, and each way a session ends. Sending and
 * receiving run on other threads, so results are awaited through Peer.WaitFor.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using corelib;
using corelib.util;
using Newtonsoft.Json.Linq;
using phone;
using Xunit;
using RESULT = corelib.util.DataStructs.RESULT;
using STATUS = corelib.util.DataStructs.STATUS;

namespace tests
{
    public class ManagerTests
    {
        /// <summary>
        /// sensorOrder replaces the settings' order only when given. The CONNECTED assert stops a
        /// test at once if connecting fails.
        /// </summary>
        private static Manager Connect(Phone phone, string id = "myproject", string ipAddress = null, int[] sensorOrder = null)
        {
            Manager manager = new Manager(id);
            DataStructs.SETTINGS settings = Peer.SettingsFor(phone, ipAddress);
            settings.sensorOrder = sensorOrder ?? settings.sensorOrder;
            manager.setSettings(settings);
            manager.connect();
            Assert.Equal(STATUS.CONNECTED, manager.getStatus());
            return manager;
        }

        /// <summary>
        /// Uses default settings with the sensor port one above the video port. A null address
        /// leaves connect to detection, as WithPort(port).connectAsync relies on below.
        /// </summary>
        private static Manager WithPort(int videoPort, string ipAddress = null)
        {
            Manager manager = new Manager("myproject");
            DataStructs.SETTINGS settings = DataStructs.SETTINGS.defaultSettings();
            settings.videoPort = videoPort;
            settings.sensorPort = videoPort + 1;
            settings.ipAddress = ipAddress;
            manager.setSettings(settings);
            return manager;
        }

        private static Manager Stream(Phone phone, int[] sensorOrder = null)
        {
            Manager manager = Connect(phone, sensorOrder: sensorOrder);
            manager.startStreaming();
            Assert.Equal(STATUS.STREAMING, manager.getStatus());
            return manager;
        }

        /// <summary>A picture whose left half is red and right half blue.</summary>
        internal static Bitmap RedBlue(int width, int height)
        {
            Bitmap picture = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(picture))
            {
                g.FillRectangle(Brushes.Red, 0, 0, width / 2, height);
                // The right half uses width - width/2, so an odd width is fully covered; a width
                // of 5 gives 2 red and 3 blue columns.
                g.FillRectangle(Brushes.Blue, width / 2, 0, width - width / 2, height);
            }
            return picture;
        }

        /// <summary>With fake 3D the phone's screen holds two views, so 60% across is red, not blue.</summary>
        internal static bool ShowsTwoViews(Bitmap frame)
        {
            // On a 1280-wide screen, 60% is x=768. With two views that falls in the second view at
            // its 20%, which is red; with one view it is in the blue half. The threshold of 128
            // allows for JPEG error.
            return frame.GetPixel(frame.Width * 6 / 10, frame.Height / 2).R > 128;
        }

        /// <summary>
        /// "  ab  " passes with six characters while "abcd" fails with four, so blanks count toward
        /// the length; five blanks alone still fail.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData("     ", false)]
        [InlineData("abcd", false)]
        [InlineData("  ab  ", true)]
        public void Project_id_needs_five_characters_not_all_blank(string id, bool valid)
        {
            Assert.Equal(valid, new Manager(id).isIdValid());
        }

        [Fact]
        public void Detection_connects_and_an_invalid_id_asks_for_test_mode()
        {
            using (Phone phone = Peer.Start(width: 800, height: 480))
            {
                // Connects by detection, since no address is given. The invalid id must still
                // connect and must put TEST MODE into the handshake along with the Phone's sensor
                // port.
                Manager manager = Connect(phone, "abc");
                Assert.Equal("H3", manager.getLastResult().detail);
                DataStructs.DEVICE device = manager.getDeviceInfo();
                Assert.Equal(800, device.width);
                Assert.Equal(480, device.height);
                Assert.Equal("phone stand-in", device.deviceType);
                // Handshake is set on the Phone's own thread, so it may arrive after connect
                // returns.
                Peer.WaitFor(() => phone.Handshake != null);
                JObject handshake = JObject.Parse(phone.Handshake);
                Assert.Equal("TEST MODE", (string) handshake["stroverlay"]);
                Assert.Equal(phone.SensorPort, (int) handshake["sensorport"]);
                manager.disconnect();
            }
        }

        [Fact]
        public void Set_address_connects_and_a_valid_id_is_sent_as_the_project()
        {
            using (Phone phone = Peer.Start())
            {
                // With an explicit address the manager connects straight to it.
                Manager manager = Connect(phone, "myproject", "127.0.0.1");
                Peer.WaitFor(() => phone.Handshake != null);
                JObject handshake = JObject.Parse(phone.Handshake);
                // A valid id sends no overlay and is passed on as the project.
                Assert.Null(handshake["stroverlay"]);
                Assert.Equal("myproject", (string) handshake["project"]);
                manager.disconnect();
            }
        }

        [Fact]
        public void Connect_with_nothing_listening_fails_and_can_be_reset()
        {
            Manager manager = WithPort(Peer.NewPort(), "127.0.0.1");
            // Nothing listens on the fresh port, so connecting must end in ERR_CONN and
            // DISCONNECTED. resetDisconnection must then return the status to IDLE.
            RESULT result = manager.connect(null, 2);
            Assert.Equal(RESULT.CODE.ERROR, result.code);
            Assert.Equal(RESULT.SUBCODE.ERR_CONN, result.subCode);
            Assert.Equal(STATUS.DISCONNECTED, manager.getStatus());
            manager.resetDisconnection();
            Assert.Equal(STATUS.IDLE, manager.getStatus());
        }

        [Fact]
        public void ConnectAsync_returns_at_once_refuses_a_second_connect_and_connects_in_the_background()
        {
            int port = Peer.NewPort();
            Manager manager = WithPort(port);
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            // Detection runs in the background: the call returns at once with CONNECTING, and a
            // second connect meanwhile gets ERR_GEN. The Phone started later announces itself by
            // UDP to its video port every 200 ms until it is connected.
            manager.connectAsync();
            Assert.True(watch.ElapsedMilliseconds < 2000);
            Assert.Equal(STATUS.CONNECTING, manager.getStatus());
            Assert.Equal(RESULT.SUBCODE.ERR_GEN, manager.connect().subCode);
            using (Peer.Start(port: port))
            {
                Peer.WaitFor(() => manager.getStatus() == STATUS.CONNECTED);
                manager.disconnect();
            }
        }

        [Fact]
        public void Streaming_delivers_each_frame_form_at_the_phone_screen_size()
        {
            using (Phone phone = Peer.Start(width: 800, height: 480))
            using (Bitmap picture = RedBlue(320, 240))
            using (MemoryStream png = new MemoryStream())
            {
                picture.Save(png, ImageFormat.Png);
                // Every fourth byte, the alpha in BGRA order, is 255; the rest are 144. This makes
                // an opaque grey of 144 in each colour, 307200 bytes in all.
                byte[] grey = Enumerable.Range(0, 320 * 240 * 4).Select(i => (byte) (i % 4 == 3 ? 255 : 144)).ToArray();
                Manager manager = Stream(phone);
                // The four forms are zeroed raw pixels with compression 80, a Bitmap, PNG bytes,
                // and grey raw pixels with no compression.
                Func<bool>[] forms =
                {
                    () => manager.sendNextFrame(new byte[320 * 240 * 4], 320, 240, 80),
                    () => manager.sendNextFrame(picture),
                    () => manager.sendNextFrame(png.ToArray()),
                    () => manager.sendNextFrame(grey, 320, 240)
                };
                for (int i = 0; i < forms.Length; i++)
                {
                    // Each form waits for a free slot, since a busy one refuses the frame. Every
                    // frame must reach the Phone at its 800x480 screen size whatever the source
                    // size.
                    Peer.WaitFor(manager.isReadyForFrame);
                    Assert.True(forms[i]());
                    Peer.WaitFor(() => phone.FrameCount == i + 1);
                    Assert.Equal(new Size(800, 480), phone.LastFrame.Size);
                }
                // Raw pixels with no compression given use the stored one, not 1% of the quality.
                Assert.InRange(phone.LastFrame.GetPixel(400, 240).G, 140, 148);
                manager.disconnect();
            }
        }

        [Fact]
        public void ResetView_switches_fake_3D_for_the_frames_that_follow()
        {
            using (Phone phone = Peer.Start())
            using (Bitmap picture = RedBlue(200, 100))
            {
                Manager manager = Stream(phone);
                // ENABLED must draw the red and blue picture twice across the screen.
                manager.resetView(200, 100, DataStructs.Fake3DMode.ENABLED);
                Peer.WaitFor(manager.isReadyForFrame);
                manager.sendNextFrame(picture);
                Peer.WaitFor(() => phone.FrameCount == 1);
                Assert.True(ShowsTwoViews(phone.LastFrame));
                // AUTO leaves a picture twice as wide as high, two views already, as it is.
                manager.resetView(200, 100, DataStructs.Fake3DMode.AUTO);
                // Under the rule in Utils.determineFake3d, 200 < 100*2 fails, so AUTO gives one
                // view.
                Peer.WaitFor(manager.isReadyForFrame);
                manager.sendNextFrame(picture);
                Peer.WaitFor(() => phone.FrameCount == 2);
                Assert.False(ShowsTwoViews(phone.LastFrame));
                manager.disconnect();
            }
        }

        [Fact]
        public void Lens_commands_reach_the_phone_as_key_and_value()
        {
            using (Phone phone = Peer.Start())
            {
                Manager manager = Stream(phone);
                Assert.Contains("Cardboard Small", manager.lensCorrectionPresetList());
                manager.setLensCorrectionPreset("Cardboard Small");
                manager.setLensCorrectionPreset("No such headset");
                manager.setLensCorrectionPreset("Cardboard Small", true);
                manager.setLensCorrection(DataStructs.Command.CMD_ABS_WARP_X, 1.5f);
                manager.setLensCorrection(DataStructs.Command.CMD_SET_3D, 0.5f);
                manager.setChroma(0.25f);
                manager.resetLens();

                // Each expected entry is (key << 24) + value; key 21 with 151928 gives 352321536 +
                // 151928 = 352473464. The order follows the calls: the preset's twelve values,
                // nothing for the unknown name, the second preset call's twelve, then one entry
                // each for the warp and chroma calls. The last twelve are keys 1 to 12. No entry
                // is expected for CMD_SET_3D, and exact equality also means nothing else may be
                // sent.
                int[] keys = { 21, 22, 23, 24, 17, 18, 19, 20, 25, 26, 27, 28 };
                int[] preset = { 151928, 250000, 2530000, 1980000, 515000, 495000, 451325, 500000, 2300000, 220000, 240000, 0 };
                int[] noWarp = { 101285, 166666, 2530000, 1980000, 515000, 495000, 451325, 500000, 3425000, 325000, 370000, 0 };
                var expected = keys.Select((k, i) => (k << 24) + preset[i])
                    .Concat(keys.Select((k, i) => (k << 24) + noWarp[i]))
                    .Concat(new[] { (25 << 24) + 1000000, (29 << 24) + 250000 })
                    .Concat(Enumerable.Range(1, 12).Select(k => (k << 24) + 500000)).ToList();
                // Commands fill on the Phone's thread, so the test waits for the full count before
                // comparing.
                Peer.WaitFor(() => phone.Commands.Count >= expected.Count);
                Assert.Equal(expected, phone.Commands);
                manager.disconnect();
            }
        }

        [Fact]
        public void Head_tracking_reports_the_phone_angles_wrapped_with_motion_level()
        {
            using (Phone phone = Peer.Start())
            {
                phone.Yaw = 200;
                phone.Pitch = -3;
                phone.Roll = 1.5f;
                phone.Speeds = new sbyte[] { 120, -100, 90 };
                Manager manager = Stream(phone);
                // Waits for a sensor packet to have arrived before reading the values.
                Peer.WaitFor(() => manager.getSensorData().pitch == -3);
                DataStructs.SENSORS sensors = new DataStructs.SENSORS();
                manager.getSensorData(ref sensors);
                // A yaw of 200 is reported as 200 - 360 = -160, while roll passes unchanged.
                Assert.Equal(-160, sensors.yaw);
                Assert.Equal(1.5f, sensors.roll);
                Assert.Equal(0.7f, sensors.motionLevel);
                // The default sensor scale keeps the motion a caller scales with it.
                Assert.Equal(-3, sensors.pitch * DataStructs.SETTINGS.defaultSettings().sensorScale.pitch);
                manager.disconnect();
            }
        }

        [Fact]
        public void Sensor_order_moves_the_phone_axes_to_other_slots()
        {
            using (Phone phone = Peer.Start())
            {
                phone.Yaw = 10;
                phone.Pitch = 20;
                phone.Speeds = new sbyte[] { 127, 127, 127 };
                // With this order the Phone's pitch shows up as yaw and its yaw as pitch. Speeds
                // of 127 on every axis must give a motion level of 1.
                Manager manager = Stream(phone, new[] { 0, 1, 2, 1, 0, 2 });
                Peer.WaitFor(() => manager.getSensorData().yaw == 20);
                Assert.Equal(10, manager.getSensorData().pitch);
                Assert.Equal(1f, manager.getSensorData().motionLevel);
                manager.disconnect();
            }
        }

        [Theory]
        [InlineData(true, "INFO:SUCCESS:Client stopped requesting data")]
        [InlineData(false, "ERROR:ERR_SEN_PROC:Could not process sensor data")]
        public void The_phone_stop_packet_or_a_broken_sensor_link_ends_the_session(bool stopPacket, string result)
        {
            using (Phone phone = Peer.Start())
            {
                Manager manager = Stream(phone);
                // Stop makes the Phone send its 'f' packet, while Dispose closes every link. The
                // first must end the session as a success and the second as ERR_SEN_PROC.
                if (stopPacket) phone.Stop();
                else phone.Dispose();
                // fail() stores its result just after disconnect() has set DISCONNECTED.
                Peer.WaitFor(() => manager.getStatus() == STATUS.DISCONNECTED && manager.getLastResult().ToString().StartsWith(result));
            }
        }

        [Fact]
        public void A_broken_main_link_fails_with_ERR_IMG_PROC()
        {
            using (Phone phone = Peer.Start())
            using (Bitmap picture = RedBlue(64, 48))
            {
                Manager manager = new Manager("myproject");
                DataStructs.SETTINGS settings = Peer.SettingsFor(phone);
                // With no sensor format, the session cannot end through the sensor link first, as
                // it does in the test above.
                settings.sensorFormat = DataStructs.SensorFormat.NONE;
                manager.setSettings(settings);
                manager.connect();
                manager.startStreaming();
                phone.Dispose();
                // Frames keep being offered because the break only shows when a write on the
                // closed link fails.
                Peer.WaitFor(() =>
                {
                    if (manager.isReadyForFrame()) manager.sendNextFrame(picture);
                    return manager.getStatus() == STATUS.DISCONNECTED;
                });
                Assert.Equal(RESULT.SUBCODE.ERR_IMG_PROC, manager.getLastResult().subCode);
            }
        }

        [Fact]
        public void Disconnect_ends_the_phone_link_and_is_logged()
        {
            using (Phone phone = Peer.Start())
            {
                Manager manager = Stream(phone);
                manager.disconnect();
                Assert.Equal(STATUS.DISCONNECTED, manager.getStatus());
                // After disconnect the manager must take no more frames.
                Assert.False(manager.isReadyForFrame());
                // Ended is set once the Phone's read finds the main link closed by the PC.
                Peer.WaitFor(() => phone.Ended);
                Assert.Contains("Disconnecting", manager.getSimpleLog());
            }
        }

        [Fact]
        public void Disconnect_cancels_a_waiting_detection()
        {
            Manager manager = WithPort(Peer.NewPort());
            manager.connectAsync();
            // Nothing announces on the fresh port, so detection is still waiting when disconnect
            // cancels it.
            manager.disconnect();
            Peer.WaitFor(() => manager.getLastResult().detail == "Cancelled detect");
            Assert.Equal(STATUS.DISCONNECTED, manager.getStatus());
        }

        [Fact]
        public void Detection_on_a_port_held_by_another_program_fails_with_ERR_ALREADY_USE()
        {
            int port = Peer.NewPort();
            using (Socket holder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Mono shares ports between its own sockets unless told not to; other programs don't.
                holder.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                // Holds the UDP port that WithPort's detection uses as its video port. Connecting
                // must then fail with ERR_ALREADY_USE.
                holder.Bind(new IPEndPoint(IPAddress.Any, port));
                RESULT result = WithPort(port).connect();
                Assert.Equal(RESULT.CODE.ERROR, result.code);
                Assert.Equal(RESULT.SUBCODE.ERR_ALREADY_USE, result.subCode);
            }
        }
    }
}
