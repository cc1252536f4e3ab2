/*
 * Manager runs one streaming session with a remote viewer. connect finds the peer's address (from
 * settings, a USB address on a matching subnet, or a UDP discovery wait), opens the main TCP link
 * and runs a JSON handshake over it. startStreaming then hands that link to an ImageProcessor for
 * video and opens a second TCP link for a SensorProcessor. status moves through CONNECTING,
 * CONNECTED, STREAMING, DISCONNECTING and DISCONNECTED, and connect refuses to start from anything
 * but IDLE or DISCONNECTED. lastResult is a shared progress and error record that every step
 * updates; fail() disconnects and then records the error. Frames come in through sendNextFrame,
 * lens tuning goes out as packed integer commands, and sensor readings arrive through
 * setSensorData, while a static lock-guarded text log is shared by all instances and by
 * DetectConnection.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using corelib.network;
using corelib.sensor;
using corelib.util;
using corelib.video;
using Newtonsoft.Json.Linq;
using SETTINGS = corelib.util.DataStructs.SETTINGS;
using STATUS = corelib.util.DataStructs.STATUS;
using RESULT = corelib.util.DataStructs.RESULT;
using DEVICE = corelib.util.DataStructs.DEVICE;
using SENSORS = corelib.util.DataStructs.SENSORS;

#endregion

namespace corelib
{
    /**
     * Manager
     * 
     * File:
     * Management
     *	 Holds info on current status: IDLE / CONNECTED / STREAMING / ERROR
     *   Holds last known instance of RESULT structure
     *   
     */
    public class Manager
    {
        #region Privates
        /// <summary>
        /// Filled by setSettings; connect writes the resolved ipAddress back into it, and handshake
        /// writes the device values the peer reports.
        /// </summary>
        private SETTINGS settings;
        /// <summary>
        /// Created by startStreaming only when video is enabled; until then every lens, view and
        /// frame call finds it null and does nothing.
        /// </summary>
        private ImageProcessor imageProcessor;
        /// <summary>
        /// Created only when the sensor link in startStreaming connects; disconnect ends it if
        /// present.
        /// </summary>
        private SensorProcessor sensorProcessor;
        /// <summary>
        /// Static, so every Manager writes to one shared log; log() replaces it when it grows past
        /// its limit.
        /// </summary>
        private static StringBuilder simpleLog;
        private static readonly object logLock = new object();
        /// <summary>
        /// Counts frames offered by the caller, plus polls of isReadyForFrame that found the
        /// processor busy; startStreaming and resetCounters set it together with restarting
        /// captureWatch.
        /// </summary>
        private int captureFrames;
        /// <summary>
        /// Changed through setStatus, and directly by resetDisconnection; connect and connectAsync
        /// only proceed from IDLE or DISCONNECTED.
        /// </summary>
        private STATUS status;
        /// <summary>
        /// Callers poll this through getLastResult; the detail strings C1 to C4 and H1/H3 show how
        /// far connect and handshake got.
        /// </summary>
        private RESULT lastResult = new RESULT(RESULT.CODE.INFO, RESULT.SUBCODE.SUCCESS, null);
        /// <summary>
        /// mainConnection carries the handshake and then the video stream, sensorConnection is
        /// replaced by a new instance in each startStreaming, and detectConnection is used only
        /// when no address is known.
        /// </summary>
        private TCPConnection mainConnection = new TCPConnection();
        private TCPConnection sensorConnection = new TCPConnection();
        private DetectConnection detectConnection = new DetectConnection();
        /// <summary>
        /// Latest pose and motion level, written by setSensorData and copied out by both
        /// getSensorData overloads.
        /// </summary>
        private SENSORS sensorData;
        private int[] dataRates = new int[2];
        private float[] dataRatesAndTips = new float[4];
        private Stopwatch captureWatch = new Stopwatch();
        private static readonly Dictionary<string, int[]> presets;
        /// <summary>
        /// Compression factor used by sendNextFrame when its extCompression argument is -1.
        /// </summary>
        private float compression = 1.0f;
        /// <summary>
        /// Replaced by the constructor argument; sent as the project in the handshake and checked
        /// by isIdValid.
        /// </summary>
        private string projectId = "unitybasic";

        /// <summary>
        /// Builds the named lens presets once for all instances. Each array has twelve values that
        /// setLensCorrectionPreset sends in index order: scale X/Y, scale-in X/Y, screen center
        /// X/Y, lens center X/Y, then warp X/Y/Z/W. The largest is 3540000, below the 16777216
        /// limit that sendCmd's 24-bit value field imposes.
        /// </summary>
        static Manager()
        {
            simpleLog = new StringBuilder();

            presets = new Dictionary<string, int[]>();
            presets.Add("Cardboard Small", new[] {151928, 250000, 2530000, 1980000, 515000, 495000, 451325, 500000, 2300000, 220000, 240000, 0});
            presets.Add("Cardboard Large", new[] {176928, 275000, 2530000, 1980000, 530000, 495000, 451325, 500000, 2300000, 220000, 240000, 0});
            presets.Add("Dive Small", new[] {171928, 245000, 2530000, 1980000, 515000, 485000, 451325, 500000, 2250000, 0, 55000, 0});
            presets.Add("Dive Large", new[] {171928, 245000, 2530000, 1980000, 515000, 485000, 456325, 500000, 2250000, 0, 55000, 0});
            presets.Add("Homido Small", new[] {161928, 235000, 2530000, 1980000, 475000, 495000, 406325, 500000, 2400000, 200000, 10000, 0});
            presets.Add("Homido Medium", new[] {151928, 225000, 2530000, 1980000, 505000, 495000, 406325, 500000, 2400000, 200000, 10000, 0});
            presets.Add("Homido Large", new[] {181928, 240000, 2530000, 1980000, 455000, 495000, 406325, 500000, 2345000, 285000, 10000, 0});
            presets.Add("Freefly Small", new[] {181928, 285000, 2450000, 1700000, 485000, 500000, 506325, 500000, 1935000, 165000, 70000, 0});
            presets.Add("Freefly Medium", new[] {166928, 285000, 2450000, 1700000, 510000, 500000, 466325, 500000, 1870000, 525000, 0, 0});
            presets.Add("Freefly Large", new[] {156928, 310000, 2450000, 1700000, 510000, 500000, 481325, 500000, 1900000, 845000, 70000, 0});
            presets.Add("VR One (A)", new[] {81928, 205000, 2450000, 1700000, 505000, 500000, 486325, 500000, 2780000, 1050000, 860000, 0});
            presets.Add("VR One (B)", new[] {81928, 185000, 2450000, 1700000, 505000, 500000, 486325, 500000, 3540000, 930000, 110000, 0});
        }

        #endregion

        /// <summary>
        /// projectId comes only from here; a null, blank or short id still connects, but the
        /// handshake then asks the peer to show a TEST MODE overlay.
        /// </summary>
        public Manager(string lk)
        {
            projectId = lk;
        }

        /// <summary>
        /// Writes the string, its four-digit code from doCrc and the string again, both to the
        /// shared log and to the console.
        /// </summary>
        private void test(string s)
        {
            log(s + " " + doCrc(s) + s);
            Console.WriteLine(s + " " + doCrc(s) + s);
        }

        public bool isIdValid()
        {
            return isIdValid(projectId);
        }

        /// <summary>
        /// An id passes when it is non-null, not blank after trimming, and at least five characters
        /// long counting surrounding spaces; "  abc " (length 6) passes, while "abcd" fails.
        /// </summary>
        public static bool isIdValid(string id)
        {
            if (id == null || id.Trim().Equals("") || id.Length < 5)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Computes the CRC32 of the UTF-8 bytes, writes it in decimal and keeps the digits at
        /// positions 0, 3, 7 and 2 in that order; a decimal form of 1234567890 gives 1483. The
        /// decimal form needs at least eight digits for these picks.
        /// </summary>
        private string doCrc(string s)
        {
            CRC32 crc = new CRC32();
            var buffer = Encoding.UTF8.GetBytes(s);
            UInt32 crcM = crc.ComputeChecksum(buffer);
            string r = crcM.ToString();
            r = r.Substring(0, 1) + r.Substring(3, 1) + r.Substring(7, 1) + r.Substring(2, 1);

            return r;
        }

        public STATUS getStatus()
        {
            return status;
        }

        private void setStatus(STATUS s)
        {
            status = s;
        }

        /// <summary>
        /// Lets a caller acknowledge a finished teardown; only DISCONNECTED becomes IDLE, any other
        /// state is left as it is.
        /// </summary>
        public void resetDisconnection()
        {
            if (status == STATUS.DISCONNECTED)
            {
                status = STATUS.IDLE;
            }
        }

        #region LAST RESULT
        public RESULT getLastResult()
        {
            return lastResult;
        }

        /// <summary>
        /// Replaces the shared record with the given instance and returns it, so callers can end
        /// with return setLastResult(...).
        /// </summary>
        private RESULT setLastResult(RESULT res)
        {
            lastResult = res;
            return lastResult;
        }

        /// <summary>
        /// Changes the existing record's fields in place rather than replacing it; rates and any
        /// other fields keep their earlier values.
        /// </summary>
        private RESULT setLastResult(RESULT.CODE code, RESULT.SUBCODE subCode, string detail)
        {
            lastResult.code = code;
            lastResult.subCode = subCode;
            lastResult.detail = detail;
            return lastResult;
        }

        /// <summary>
        /// In-place update like the detail overload, but sets rates and leaves the earlier detail
        /// untouched.
        /// </summary>
        private RESULT setLastResult(RESULT.CODE code, RESULT.SUBCODE subCode, int[] rates)
        {
            lastResult.code = code;
            lastResult.subCode = subCode;
            lastResult.rates = rates;
            return lastResult;
        }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Call before connect or startStreaming, which read the address, ports, formats and sensor
        /// order from these settings.
        /// </summary>
        public void setSettings(SETTINGS settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// The device values are filled by handshake from the peer's config, so they reflect the
        /// peer only after a successful connect.
        /// </summary>
        public DEVICE getDeviceInfo()
        {
            return settings.device;
        }

        /**
         * Initiate async communication with server
         * @returns the current result instance 
         */
        public RESULT connectAsync(int attempts = 3)
        {
            // Checked here as well so a bad state is reported at once rather than only inside the
            // worker thread.
            if (getStatus() != STATUS.IDLE && getStatus() != STATUS.DISCONNECTED)
            {
                return
                    setLastResult(new RESULT(RESULT.CODE.INFO, RESULT.SUBCODE.ERR_GEN,
                        "Invalid state, should be IDLE (but is " + getStatus() + ")"));
            }

            // connect runs on a background thread with no extra device parameters. The 200 ms
            // pause gives it time to record early progress, so the returned result is whatever it
            // has stored by then, which may be an intermediate C step rather than the outcome;
            // callers poll getStatus or getLastResult afterwards.
            new Thread(() => { connect(null, attempts); }).Start();
            Thread.Sleep(200);

            return getLastResult();
        }

        /**
         * Handles all socket connection and negotiation
         * Returns last know result instance
         * @returns the current result instance 
         */
        public RESULT connect(Dictionary<String, String> extraDeviceParams = null, int attempts = 3)
        {
            if (getStatus() != STATUS.IDLE && getStatus() != STATUS.DISCONNECTED)
            {
                return
                    setLastResult(new RESULT(RESULT.CODE.INFO, RESULT.SUBCODE.ERR_GEN,
                        "Invalid state, should be IDLE/DISCONNECTED (but is " + getStatus() + ")"));
            }
            // CONNECTING makes any second connect or connectAsync call return an error until this
            // attempt ends.
            setStatus(STATUS.CONNECTING);

            RESULT conRes = new RESULT(RESULT.CODE.INFO, RESULT.SUBCODE.SUCCESS, null);

            // The C1 to C4 markers let a connectAsync caller see how far the attempt got before it
            // finished or failed.
            conRes.detail = "C1";
            setLastResult(conRes);

            // First source of the address is settings itself; if none is set, the USB address is
            // used when Utils reports its subnet as matching.
            if (settings.ipAddress == null)
            {
                string usbIp = Utils.getUsbAddress();
                if (Utils.usbSubNetMatch(usbIp))
                {
                    settings.ipAddress = usbIp;
                }
            }

            conRes.detail = "C2";
            setLastResult(conRes);

            // Last resort: wait over UDP on the video port for the peer to announce itself, and
            // take the sender's address from detail. A cancelled or failed wait leaves conRes
            // unsuccessful, which skips the TCP step and ends in fail().
            if (settings.ipAddress == null)
            {
                log("Connection detect");
                detectConnection.setup(settings.videoPort);
                conRes = detectConnection.requestConnection();
                setLastResult(conRes);
                if (conRes.subCode == RESULT.SUBCODE.SUCCESS)
                {
                    settings.ipAddress = conRes.detail;
                }
            }

            // conRes is still the initial success here when the address came from settings or USB.
            if (conRes.subCode == RESULT.SUBCODE.SUCCESS)
            {
                conRes.detail = "C3";
                setLastResult(conRes);
                log("Attempting connection to " + settings.ipAddress);
                // The attempts count from connect or connectAsync is passed through to
                // TCPConnection together with the "config" label.
                mainConnection.setup(settings.ipAddress, settings.videoPort, "config", attempts);
                conRes = mainConnection.requestConnection();
                if (conRes.subCode == RESULT.SUBCODE.SUCCESS)
                {
                    conRes.detail = "C4(" + settings.ipAddress + ")";
                    setLastResult(conRes);
                    // handshake records its own progress and result; its outcome decides the final
                    // status below.
                    conRes = handshake(mainConnection, extraDeviceParams);
                }
                else
                {
                    conRes.detail = "ERR";
                    setLastResult(conRes);
                }
            }
            // Only full success marks the session CONNECTED; any failure goes through fail(),
            // which disconnects and then stores the failing result.
            if (conRes.subCode == RESULT.SUBCODE.SUCCESS)
            {
                setStatus(STATUS.CONNECTED);
            }
            else
            {
                fail(conRes);
            }
            return setLastResult(conRes);
        }

        /**
         * Handles normal trinus handshake based on protocol version 2 tag
         */

        internal RESULT handshake(TCPConnection connection, Dictionary<String, String> extraDeviceParams)
        {
            // Reads the peer's JSON config as one message, copies its screen and lens values into
            // settings.device, then writes back a JSON reply describing the requested streams and
            // this process. Any exception, including a missing required key, turns into an
            // ERR_HANDSHAKE result and fail().
            RESULT handRes = new RESULT(RESULT.CODE.INFO, RESULT.SUBCODE.SUCCESS, null);
            handRes.detail = "H1";
            setLastResult(handRes);
            log("Starting handshake");
            try
            {
                string config = Encoding.UTF8.GetString(connection.readBytes());
                JObject response = JObject.Parse(config);

                log("Received config, target resolution " + response.GetValue("width") + "x" +
                    response.GetValue("height"));
                // Each key read here outside its own try is required; if one is missing, the
                // handshake ends in the outer catch.
                settings.device.width = response.GetValue("width").Value<int>();
                settings.device.height = response.GetValue("height").Value<int>();
                settings.device.scaleX = response.GetValue("scaleX").Value<float>();
                settings.device.scaleY = response.GetValue("scaleY").Value<float>();
                settings.device.scaleInX = response.GetValue("scaleInX").Value<float>();
                settings.device.scaleInY = response.GetValue("scaleInY").Value<float>();
                settings.device.screenCenterX = response.GetValue("screenCenterX").Value<float>();
                settings.device.screenCenterY = response.GetValue("screenCenterY").Value<float>();
                settings.device.warpX = response.GetValue("warpX").Value<float>();
                settings.device.warpY = response.GetValue("warpY").Value<float>();
                settings.device.warpZ = response.GetValue("warpZ").Value<float>();
                settings.device.warpW = response.GetValue("warpW").Value<float>();
                // brand is optional: if it is missing or unreadable, the error is ignored and the
                // previous brand stays.
                try
                {
                    settings.device.brand = response.GetValue("brand").Value<string>();
                }
                catch
                {
                }
                settings.device.version = response.GetValue("version").Value<string>();
                settings.device.deviceType = response.GetValue("deviceType").Value<string>();

                handRes.detail = "H3";
                setLastResult(handRes);

                JObject handshake = new JObject();
                handshake.Add("version", "std2");
                // The code field is produced by Utils.getKey from the peer's ref value and a fixed
                // string.
                handshake.Add("code", Utils.getKey((string) response.GetValue("ref"), "defaulttglibva"));
                handshake.Add("videostream", DataStructs.getVideoFormatStr(settings.videoFormat));
                handshake.Add("sensorstream", DataStructs.getSensorFormatStr(settings.sensorFormat));
                handshake.Add("sensorport", settings.sensorPort);
                handshake.Add("motionboost", settings.motionBoost);
                handshake.Add("nolens", settings.clientNoLens);
                handshake.Add("convertimage", settings.convertImage);
                handshake.Add("source", "trilib");
                // The project is the constructor id when non-blank; otherwise the directory of
                // this assembly, then the process id, then "unknown", each tried only if the one
                // before threw.
                if (projectId != null && (!projectId.Trim().Equals("")))
                {
                    handshake.Add("project", projectId);
                }
                else
                {
                    try
                    {
                        string _exe_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
                        // GetDirectoryName on the CodeBase URI can keep a file:\ prefix; it is cut
                        // off so only the path is sent.
                        if (_exe_path.StartsWith(@"file:\")){
                            _exe_path = _exe_path.Substring(@"file:\".Length);
                        }
                        handshake.Add("project", _exe_path);
                    }
                    catch
                    {
                        try
                        {
                            handshake.Add("project", Process.GetCurrentProcess().Id);
                        }
                        catch
                        {
                            handshake.Add("project", "unknown");
                        }
                    }

                }

                try
                {
                    handshake.Add("proc", Process.GetCurrentProcess().ProcessName);
                }
                catch
                {
                    handshake.Add("proc", "unknown");
                }
                // The overlay request depends only on the null, blank and length test in
                // isIdValid.
                if (!isIdValid())
                {
                    handshake.Add("stroverlay", "TEST MODE");
                }
                // Caller-supplied keys go in last; one that repeats a key already added makes
                // JObject.Add throw, which fails the handshake.
                if (extraDeviceParams != null)
                {
                    foreach (string parKey in extraDeviceParams.Keys)
                    {
                        handshake.Add(parKey, extraDeviceParams[parKey]);
                    }
                }

                // The reply goes out as one UTF-8 JSON write on the same connection that later
                // carries video.
                connection.write(Encoding.UTF8.GetBytes(handshake.ToString()));

                log("Streaming video " + (settings.videoFormat != DataStructs.VideoFormat.NONE) + " and sensor " +
                    (settings.sensorFormat != DataStructs.SensorFormat.NONE));

                handRes.detail = "H3";
            }
            catch (Exception ex)
            {
                handRes = new RESULT(RESULT.CODE.ERROR, RESULT.SUBCODE.ERR_HANDSHAKE, ex.ToString());
                fail(handRes);
            }
            return setLastResult(handRes);
        }

        /**
         * Handles socket connections and starts threads for video and sensor communication
         */
        public RESULT startStreaming()
        {
            // Restarts the frame counter and stopwatch so capture figures cover only this stream.
            captureWatch.Reset();
            captureWatch.Start();
            captureFrames = 0;

            RESULT conRes = new RESULT(RESULT.CODE.INFO, RESULT.SUBCODE.SUCCESS, null);

            // Video reuses the already-handshaken mainConnection; NONE and LIMELIGHT both skip the
            // ImageProcessor, leaving lens and frame calls without effect.
            if (settings.videoFormat != DataStructs.VideoFormat.NONE &&
                settings.videoFormat != DataStructs.VideoFormat.LIMELIGHT)
            {
                imageProcessor = new ImageProcessor(this, settings);
                imageProcessor.start(null, mainConnection);
            }
            else
            {
                log("Video streaming disabled");
            }

            if (settings.sensorFormat != DataStructs.SensorFormat.NONE)
            {
                // A fresh TCPConnection each time, with a single attempt, to the sensor port that
                // was announced in the handshake.
                sensorConnection = new TCPConnection();
                sensorConnection.setup(settings.ipAddress, settings.sensorPort, "sensor", 1);
                conRes = sensorConnection.requestConnection();
                if (conRes.subCode == RESULT.SUBCODE.SUCCESS)
                {
                    sensorProcessor = new SensorProcessor(this);
                    sensorProcessor.setSensorOrder(settings.sensorOrder);
                    sensorProcessor.start(sensorConnection);
                    // STREAMING is set only on this branch, so with sensors disabled the status
                    // stays CONNECTED even while video runs.
                    setStatus(STATUS.STREAMING);
                }
                else
                {
                    // A failed sensor link tears down the whole session, video included, through
                    // fail().
                    fail(conRes);
                }
            }
            else
            {
                log("Sensor streaming disabled");
            }
            // With sensors disabled, conRes is still the initial success, so this returns success.
            return setLastResult(conRes);
        }

        /**
         * Sets resolution for image processing in execution thread
         * @params width the new width
         * @params height the new height
         * @params fake3DMode the new (or existing default) fake3DMode
         */
        public void resetView(int width, int height, DataStructs.Fake3DMode fake3DMode)
        {
            // width and height only feed the fake-3D decision and the log line; the ImageProcessor
            // just receives a set-3D or set-2D command.
            bool is3d = Utils.determineFake3d(fake3DMode, width, height);

            if (imageProcessor != null)
            {
                imageProcessor.queueCmd(is3d ? DataStructs.Command.CMD_SET_3D : DataStructs.Command.CMD_SET_2D);
            }
            log("Resolution set at " + width + "x" + height + ", Fake3D: " + is3d);
        }

        /// <summary>
        /// Packs the command id into the top 8 bits and the value into the low 24: key 3 with value
        /// 500000 gives 3 × 16777216 + 500000 = 50831648. Values must stay below 16777216 to keep
        /// clear of the key bits.
        /// </summary>
        private void sendCmd(int key, int value)
        {
            if (imageProcessor != null)
            {
                int cmdVal = (key << 24) + value;
                imageProcessor.queueCmd(cmdVal);
            }
        }

        /**
         * Resets all lens correction values 
         */
        public void resetLens()
        {
            // Relies on the command ids from CMD_REL_INTERSCREEN to CMD_REL_XRADIUS being
            // consecutive; each gets 500000, the same packed value setLensCorrection sends for
            // 0.5.
            for (int cmd = (int) DataStructs.Command.CMD_REL_INTERSCREEN;
                cmd <= (int) DataStructs.Command.CMD_REL_XRADIUS;
                cmd++)
            {
                sendCmd(cmd, 500000);
            }
            log("Lens reset");
        }

        /// <summary>
        /// Unknown preset names are ignored. noWarp divides scale X and Y by 1.5 and truncates
        /// (Cardboard Small's 151928 becomes 101285) and replaces the four warp values with fixed
        /// ones.
        /// </summary>
        public void setLensCorrectionPreset(string preset, bool noWarp = false)
        {
            if (presets.ContainsKey(preset))
            {
                int[] p = presets[preset];
                sendCmd((int) DataStructs.Command.CMD_ABS_SCALE_X, noWarp ? (int) (p[0]/1.5f) : p[0]);
                sendCmd((int) DataStructs.Command.CMD_ABS_SCALE_Y, noWarp ? (int) (p[1]/1.5f) : p[1]);
                sendCmd((int) DataStructs.Command.CMD_ABS_SCALE_IN_X, p[2]);
                sendCmd((int) DataStructs.Command.CMD_ABS_SCALE_IN_Y, p[3]);
                sendCmd((int) DataStructs.Command.CMD_ABS_SCREEN_CENTER_X, p[4]);
                sendCmd((int) DataStructs.Command.CMD_ABS_SCREEN_CENTER_Y, p[5]);
                sendCmd((int) DataStructs.Command.CMD_ABS_LENS_CENTER_X, p[6]);
                sendCmd((int) DataStructs.Command.CMD_ABS_LENS_CENTER_Y, p[7]);
                sendCmd((int) DataStructs.Command.CMD_ABS_WARP_X, noWarp ? 3425000 : p[8]);
                sendCmd((int) DataStructs.Command.CMD_ABS_WARP_Y, noWarp ? 325000 : p[9]);
                sendCmd((int) DataStructs.Command.CMD_ABS_WARP_Z, noWarp ? 370000 : p[10]);
                sendCmd((int) DataStructs.Command.CMD_ABS_WARP_W, noWarp ? 0 : p[11]);
            }
        }

        /// <summary>
        /// Returns the preset names in a new array, usable as input to setLensCorrectionPreset.
        /// </summary>
        public string[] lensCorrectionPresetList()
        {
            var list = new string[presets.Keys.Count];
            presets.Keys.CopyTo(list, 0);
            return list;
        }

        /// <summary>
        /// Clamps value to 0..1 and sends it in millionths: 0.25 becomes 250000, -0.2 becomes 0,
        /// 1.7 becomes 1000000. Keys outside CMD_REL_INTERSCREEN..CMD_ABS_YAW, and any call made
        /// while no ImageProcessor exists, are dropped.
        /// </summary>
        public void setLensCorrection(DataStructs.Command key, float value)
        {
            if (imageProcessor != null)
            {
                if (value < 0)
                {
                    value = 0;
                }
                if (value > 1)
                {
                    value = 1;
                }
                if (key >= DataStructs.Command.CMD_REL_INTERSCREEN && key <= DataStructs.Command.CMD_ABS_YAW)
                {
                    sendCmd((int) key, (int) (value*1000000));
                }
            }
        }

        public void setChroma(float val = 0.0f)
        {
            setLensCorrection(DataStructs.Command.CMD_ABS_CHROMA, val);
        }

        /// <summary>
        /// IPD uses the screen center X command, so it and the x of setScreenCenter overwrite each
        /// other.
        /// </summary>
        public void setIpd(float val = 0.5f)
        {
            setLensCorrection(DataStructs.Command.CMD_ABS_SCREEN_CENTER_X, val);
        }

        public void setScreenCenter(float x = 0.5f, float y = 0.5f)
        {
            setLensCorrection(DataStructs.Command.CMD_ABS_SCREEN_CENTER_X, x);
            setLensCorrection(DataStructs.Command.CMD_ABS_SCREEN_CENTER_Y, y);
        }

        public void setLensCenter(float x = 0.5f, float y = 0.5f)
        {
            setLensCorrection(DataStructs.Command.CMD_ABS_LENS_CENTER_X, x);
            setLensCorrection(DataStructs.Command.CMD_ABS_LENS_CENTER_Y, y);
        }

        /// <summary>
        /// Every scale X change also sets scale-in X to 0.9, sent as 900000; setScaleY and setScale
        /// do the same for their axes.
        /// </summary>
        public void setScaleX(float x = 0.5f)
        {
            setLensCorrection(DataStructs.Command.CMD_ABS_SCALE_X, x);
            setLensCorrection(DataStructs.Command.CMD_ABS_SCALE_IN_X, 0.9f);
        }

        public void setScaleY(float y = 0.5f)
        {
            setLensCorrection(DataStructs.Command.CMD_ABS_SCALE_Y, y);
            setLensCorrection(DataStructs.Command.CMD_ABS_SCALE_IN_Y, 0.9f);
        }

        public void setScale(float x = 0.5f, float y = 0.5f)
        {
            setLensCorrection(DataStructs.Command.CMD_ABS_SCALE_X, x);
            setLensCorrection(DataStructs.Command.CMD_ABS_SCALE_Y, y);
            setLensCorrection(DataStructs.Command.CMD_ABS_SCALE_IN_X, 0.9f);
            setLensCorrection(DataStructs.Command.CMD_ABS_SCALE_IN_Y, 0.9f);
        }

        public void setWarp(float x = 0.5f, float y = 0.5f, float z = 0.5f, float w = 0.5f)
        {
            setWarpX(x);
            setWarpY(y);
            setWarpZ(z);
            setWarpW(w);
        }

        public void setWarpX(float val = 0.5f)
        {
            setLensCorrection(DataStructs.Command.CMD_ABS_WARP_X, val);
        }

        public void setWarpY(float val = 0.5f)
        {
            setLensCorrection(DataStructs.Command.CMD_ABS_WARP_Y, val);
        }

        public void setWarpZ(float val = 0.5f)
        {
            setLensCorrection(DataStructs.Command.CMD_ABS_WARP_Z, val);
        }

        public void setWarpW(float val = 0.5f)
        {
            setLensCorrection(DataStructs.Command.CMD_ABS_WARP_W, val);
        }

        /// <summary>
        /// The DISCONNECTING check keeps a second call from repeating the teardown while one is
        /// running. Processors are ended before the connections they use, and detect is ended too,
        /// which cancels a pending UDP wait in connect. lastResult is not changed here.
        /// </summary>
        public RESULT disconnect()
        {
            if (status != STATUS.DISCONNECTING)
            {
                log("Disconnecting");
                setStatus(STATUS.DISCONNECTING);

                if (imageProcessor != null)
                {
                    imageProcessor.end();
                }
                if (sensorProcessor != null)
                {
                    sensorProcessor.end();
                }
                detectConnection.end();
                mainConnection.end();
                sensorConnection.end();

                setStatus(STATUS.DISCONNECTED);
                log("Disconnected " + getLastResult());
            }
            return getLastResult();
        }

        /// <summary>
        /// Counts the frame, stores the processor's delivery frame rate as the result detail, then
        /// queues the buffer. extCompression is a percentage, so 80 becomes 0.8, and -1 uses the
        /// compression field; returns false when there is no ImageProcessor.
        /// </summary>
        public bool sendNextFrame(byte[] data, int width, int height, int extCompression = -1)
        {
            captureFrames++;
            if (imageProcessor != null)
            {
                setLastResult(RESULT.CODE.INFO, RESULT.SUBCODE.SUCCESS,
                    imageProcessor.getDeliveryFrameRate().ToString());
                return imageProcessor.processingExtWithQueue(data, width, height,
                    extCompression == -1 ? compression : extCompression/100.0f);
            }
            return false;
        }

        /// <summary>
        /// Same path as the byte-array overload, for a Bitmap.
        /// </summary>
        public bool sendNextFrame(Bitmap bitmap, int extCompression = -1)
        {
            captureFrames++;
            if (imageProcessor != null)
            {
                setLastResult(RESULT.CODE.INFO, RESULT.SUBCODE.SUCCESS,
                    imageProcessor.getDeliveryFrameRate().ToString());
                return imageProcessor.processingExtWithQueue(bitmap, extCompression == -1 ? compression : extCompression/100.0f);
            }
            return false;
        }

        /// <summary>
        /// Already-encoded data is queued without any compression factor.
        /// </summary>
        public bool sendNextFrame(byte[] encodedBmpData)
        {
            captureFrames++;
            if (imageProcessor != null)
            {
                setLastResult(RESULT.CODE.INFO, RESULT.SUBCODE.SUCCESS,
                    imageProcessor.getDeliveryFrameRate().ToString());
                return imageProcessor.processingExtWithQueue(encodedBmpData);
            }
            return false;
        }

        /// <summary>
        /// A not-ready answer is counted in captureFrames, so that counter includes frames the
        /// caller had to skip.
        /// </summary>
        public bool isReadyForFrame()
        {
            bool ready = imageProcessor != null && imageProcessor.isReady();
            if (!ready)
            {
                captureFrames++;
            }
            return ready;
        }

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Logs, tears every connection down, then stores failStatus last so it is the result
        /// callers read afterwards.
        /// </summary>
        internal void fail(RESULT failStatus)
        {
            log("*ERROR* " + failStatus);
            disconnect();
            setLastResult(failStatus);
        }

        internal static void log(string msg)
        {
            // The log is dropped and restarted once it passes 5000 characters. It keeps only
            // recent entries; logLock keeps threads that log at once from mixing their text.
            lock (logLock)
            {
                if (simpleLog == null || simpleLog.Length > 5000)
                {
                    simpleLog = new StringBuilder();
                    // C# lock is re-entrant on the same thread, so this nested call does not
                    // deadlock; the builder is empty by then, so it appends the start marker
                    // without resetting again.
                    log("LOG START");
                }
                if (simpleLog != null) simpleLog.Append((msg + "\r\n"));
            }
        }

        /// <summary>
        /// Reads a snapshot under the same lock that log() uses; "n/a" only when the builder is
        /// null.
        /// </summary>
        public string getSimpleLog()
        {
            lock (logLock)
            {
                if (simpleLog != null)
                {
                    return simpleLog.ToString();
                }
            }
            return "n/a";
        }

        /// <summary>
        /// Reads six entries from sensorValues (x, y, z, yaw, pitch, roll) and speedData[3..5],
        /// whose absolute values are summed into a motion band. For example 150 + |-120| + 40 = 310
        /// is over 300 and gives 0.7; 250 or less gives 0.
        /// </summary>
        internal void setSensorData(float[] sensorValues, int[] speedData)
        {
            sensorData.x = sensorValues[0];
            sensorData.y = sensorValues[1];
            sensorData.z = sensorValues[2];
            sensorData.yaw = sensorValues[3];
            sensorData.pitch = sensorValues[4];
            sensorData.roll = sensorValues[5];
            int motionSensor = Math.Abs(speedData[3]) + Math.Abs(speedData[4]) + Math.Abs(speedData[5]);
            if (motionSensor > 350)
            {
                sensorData.motionLevel = 1f;
            }
            else if (motionSensor > 300)
            {
                sensorData.motionLevel = 0.7f;
            }
            else if (motionSensor > 250)
            {
                sensorData.motionLevel = 0.3f;
            }
            else
            {
                sensorData.motionLevel = 0;
            }
        }

        /// <summary>
        /// Only writes the message type and text to the shared log.
        /// </summary>
        internal static void notify(DataStructs.USR_MSG usrMsg, string p = null)
        {
            log(usrMsg + ": " + p);
        }

        public SENSORS getSensorData()
        {
            return sensorData;
        }

        //for unity
        public void getSensorData(ref SENSORS outputSensorData)
        {
            // Copies each field into the caller's instance, so the caller does not hold onto this
            // object's data.
            outputSensorData.x = sensorData.x;
            outputSensorData.y = sensorData.y;
            outputSensorData.z = sensorData.z;
            outputSensorData.yaw = sensorData.yaw;
            outputSensorData.pitch = sensorData.pitch;
            outputSensorData.roll = sensorData.roll;
            outputSensorData.motionLevel = sensorData.motionLevel;
        }

        internal float getMotionLevel()
        {
            return sensorData.motionLevel;
        }

        /// <summary>
        /// Turning on runs netsh twice: first it sets the hosted network's name and key, then
        /// starts it only if that step exited with 0. ssid and pwd must pass isSafeCmdArg and are
        /// placed after ssid= and key=. Any non-zero exit returns an error whose detail is the
        /// captured output.
        /// </summary>
        public RESULT setHotspot(bool active, string ssid = null, string pwd = null)
        {
            string cmdLine = null;
            int ret = -1;
            StringBuilder strOut = new StringBuilder();
            if (active)
            {
                if (!isSafeCmdArg(ssid) || !isSafeCmdArg(pwd))
                {
                    return setLastResult(new RESULT(RESULT.CODE.ERROR, RESULT.SUBCODE.ERR_GEN,
                        "Invalid characters in hotspot name or key"));
                }

                cmdLine = ("netsh wlan set hostednetwork mode=allow ssid=" + ssid + " key=" + pwd);

                ret = executeCmd(cmdLine, strOut);
                if (ret == 0)
                {
                    ret = executeCmd("netsh wlan start hostednetwork", strOut);
                }
            }
            else
            {
                ret = executeCmd("netsh wlan stop hostednetwork", strOut);
            }

            if (ret != 0)
            {
                return setLastResult(new RESULT(RESULT.CODE.ERROR, RESULT.SUBCODE.ERR_GEN,
                    strOut != null ? strOut.ToString() : "n/a"));
            }
            return setLastResult(new RESULT(RESULT.CODE.INFO, RESULT.SUBCODE.SUCCESS, null));
        }

        /// <summary>
        /// Lets null through and rejects a value containing any listed character, each of which has
        /// special meaning to cmd.exe or breaks the line.
        /// </summary>
        private static bool isSafeCmdArg(string arg)
        {
            return arg == null ||
                   arg.IndexOfAny(new[] {'&', '|', '<', '>', '^', '"', '%', '!', '(', ')', '\r', '\n'}) < 0;
        }

        /// <summary>
        /// Runs the command through cmd.exe /C with standard output redirected and waits up to 6
        /// seconds. The exit code is returned only if the process has ended; one still running
        /// after the wait gives -1. An exception's message is added to strResult.
        /// </summary>
        private static int executeCmd(String cmd, StringBuilder strResult = null)
        {
            String resultStr = null;
            Process runBatPro = new Process();
            try
            {
                runBatPro.StartInfo.UseShellExecute = false;
                runBatPro.StartInfo.FileName = "cmd.exe";
                runBatPro.StartInfo.Arguments = "/C " + cmd;
                runBatPro.StartInfo.RedirectStandardOutput = true;
                runBatPro.StartInfo.CreateNoWindow = true;
                runBatPro.Start();
                runBatPro.WaitForExit(6000);

                resultStr = runBatPro.StandardOutput.ReadToEnd();
            }
            catch (Exception e)
            {
                resultStr = e.Message + " " + resultStr;
            }
            if (strResult != null)
            {
                strResult.Append(resultStr);
            }
            int exitCode = runBatPro.HasExited ? runBatPro.ExitCode : -1;
            runBatPro.Dispose();
            return exitCode;
        }

        /// <summary>
        /// Sets captureFrames to lostFrames and restarts the capture stopwatch from zero.
        /// </summary>
        public void resetCounters(int lostFrames = 0)
        {
            captureFrames = lostFrames;
            captureWatch.Reset();
            captureWatch.Start();
        }

        #endregion
    }
}
