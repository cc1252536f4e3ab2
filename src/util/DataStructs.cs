/*
 * Defines the value types and enums that the library passes between its parts: connection
 * settings, device description, results, sensor readings, link status and the numeric command
 * codes. Two static helpers turn the sensor and video format enums into lowercase names. Almost
 * all of these types are structs, so assigning or returning one copies its fields, while array and
 * string fields stay shared references.
 */
using System;
using System.ComponentModel;

namespace corelib.util
{
    public partial class DataStructs
    {      
        /// <summary>
        /// Holds only a raw pointer to pixel memory with its size. It does not keep that memory
        /// alive.
        /// </summary>
        public struct BMP
        {
            public int width;
            public int height;
            public IntPtr scan0;
        }

        /// <summary>
        /// Each ABS code equals its relative counterpart plus 16: CMD_SCREEN_CENTER_X 1 maps to
        /// CMD_ABS_SCREEN_CENTER_X 17, and CMD_WARP_W 12 maps to CMD_ABS_WARP_W 28.
        /// </summary>
        public enum Command
        {
            CMD_SCREEN_CENTER_X = 1,
            CMD_SCREEN_CENTER_Y = 2,
            CMD_LENS_CENTER_X = 3,
            CMD_LENS_CENTER_Y = 4,
            CMD_SCALE_X = 5,
            CMD_SCALE_Y = 6,
            CMD_SCALE_IN_X = 7,
            CMD_SCALE_IN_Y = 8,
            CMD_WARP_X = 9,
            CMD_WARP_Y = 10,
            CMD_WARP_Z = 11,
            CMD_WARP_W = 12,
            CMD_LENS_RESET = 13,
            CMD_SENSOR_RESET = 14,
            CMD_IMAGE_RESET_FAKE3D = 15,
            CMD_IMAGE_RESET_REAL3D = 16,
            CMD_ABS_SCREEN_CENTER_X = 17,
            CMD_ABS_SCREEN_CENTER_Y = 18,
            CMD_ABS_LENS_CENTER_X = 19,
            CMD_ABS_LENS_CENTER_Y = 20,
            CMD_ABS_SCALE_X = 21,
            CMD_ABS_SCALE_Y = 22,
            CMD_ABS_SCALE_IN_X = 23,
            CMD_ABS_SCALE_IN_Y = 24,
            CMD_ABS_WARP_X = 25,
            CMD_ABS_WARP_Y = 26,
            CMD_ABS_WARP_Z = 27,
            CMD_ABS_WARP_W = 28,
            CMD_ABS_CHROMA = 29,
            CMD_ABS_YAW = 30,
            // First and last of the relative group 1..12 that resetLens walks.
            CMD_REL_INTERSCREEN = CMD_SCREEN_CENTER_X,
            CMD_REL_XRADIUS = CMD_WARP_W,
            // The image sender's own switches; they never reach the device.
            CMD_SET_3D = 100,
            CMD_SET_2D = 101
        }

        /// <summary>
        /// A new DEVICE has zero sizes and factors and null strings. MultiManager returns one for
        /// an unknown id.
        /// </summary>
        public struct DEVICE
        {
            public int width;
            public int height;
            public string videoSupport;
            public string sensorSupport;
            public string deviceType;
            public string version;
            public string brand;
            public float scaleX;
            public float scaleY;
            public float scaleInX;
            public float scaleInY;
            public float screenCenterX;
            public float screenCenterY;
            public float lensCenterX;
            public float lensCenterY;
            public float warpX;
            public float warpY;
            public float warpZ;
            public float warpW;
        }

        public enum Fake3DMode
        {
            AUTO,
            ENABLED,
            DISABLED
        }

        public enum InternalVideoMode
        {
        }

        public struct INTERNAL_SETTINGS
        {
            public InternalVideoMode videoMode;
        }

        public struct PERFORMANCE
        {
            public int fps;
            public int sps;
            public USR_MSG usrMsg;
            public string details;
        }

        public enum SensorFormat
        {
            /// <summary>
            /// The Description texts match getSensorFormatStr, but that helper switches on the
            /// value instead of reading the attribute, so a new member needs both.
            /// </summary>
            [Description("none")] NONE,
            [Description("normal")] NORMAL
        }

        /// <summary>
        /// Any value other than NORMAL, including NONE or an out-of-range cast, gives "none".
        /// </summary>
        public static string getSensorFormatStr(DataStructs.SensorFormat f)
        {
            switch(f)
            {
                case DataStructs.SensorFormat.NORMAL:
                    return "normal";
                default:
                    return "none";
            }
        }

        /// <summary>
        /// Because RESULT is a struct, set and setDetail change the variable they are called on and
        /// return a copy of it. Calling them on a copy leaves the original unchanged.
        /// </summary>
        public struct RESULT
        {
            public CODE code;
            public SUBCODE subCode;
            public string detail;
            public int[] rates;
            public enum CODE
            {
                LOG, INFO, WARN, ERROR
            };
            public enum SUBCODE
            {
                SUCCESS, ERR_CONN, ERR_ALREADY_USE, ERR_IMG_PROC, ERR_SEN_PROC, ERR_HANDSHAKE, ERR_GEN
            }

            /// <summary>
            /// Leaves rates null. Neither set nor setDetail ever assigns it.
            /// </summary>
            public RESULT(CODE code, SUBCODE subCode = SUBCODE.SUCCESS, string detail = null)
            {
                this.code = code;
                this.subCode = subCode;
                this.detail = detail;
                this.rates = null;
            }

            public RESULT set(CODE code, SUBCODE subCode, string detail = null)
            {
                this.code = code;
                this.subCode = subCode;
                this.detail = detail;
                return this;
            }

            public RESULT setDetail(string detail)
            {
                this.detail = detail;
                return this;
            }

            /// <summary>
            /// A null detail concatenates as empty, so an error with no detail prints as
            /// "ERROR:ERR_CONN:".
            /// </summary>
            public override string ToString()
            {
                return code + ":" + subCode + ":" + detail;
            }
        }

        public struct SENSORS
        {
            public float x, y, z, yaw, pitch, roll, motionLevel;

            /// <summary>
            /// Unlike new SENSORS(), which leaves every field 0.
            /// </summary>
            public static SENSORS init()
            {
                SENSORS s = new SENSORS();
                s.x = s.y = s.z = s.yaw = s.pitch = s.roll = 1;
                s.motionLevel = 0;
                return s;
            }
        }

        /// <summary>
        /// Copying SETTINGS copies every field, but both copies share the same sensorOrder array.
        /// </summary>
        public struct SETTINGS
        {
            public int videoPort;
            public int sensorPort;
            public int[] sensorOrder;
            public bool motionBoost;
            public bool clientNoLens;
            public bool convertImage;
            public Fake3DMode fake3DMode;
            public string ipAddress;
            public int videoQuality;
            public VideoSource videoSource;
            public VideoFormat videoFormat;
            public INTERNAL_SETTINGS internalSettings;
            public SensorFormat sensorFormat;
            public SENSORS sensorScale;
            public DEVICE device;

            /// <summary>
            /// Fields not set here keep their defaults: clientNoLens and convertImage false, and
            /// the DEVICE fields all zero or null.
            /// </summary>
            public static SETTINGS defaultSettings()
            {
                SETTINGS settings = new SETTINGS();
                settings.videoPort = 7777;
                settings.sensorPort = 5555;
                // The same order SensorProcessor starts with, mapping each angle to its own slot.
                settings.sensorOrder = new int[] { 0, 1, 2, 0, 1, 2 };
                settings.motionBoost = false;
                settings.fake3DMode = Fake3DMode.AUTO;
                settings.ipAddress = null;
                settings.videoQuality = 50;
                settings.videoSource = VideoSource.INTERNAL;
                settings.videoFormat = VideoFormat.MJPEG;
                settings.internalSettings = new INTERNAL_SETTINGS();
                settings.sensorFormat = SensorFormat.NORMAL;
                // SENSORS.init() sets the axes to 1, so the default scale leaves values unchanged.
                settings.sensorScale = SENSORS.init();
                settings.device = new DEVICE();
                return settings;
            }
        }

        /// <summary>
        /// MultiManager moves through CONNECTING, CONNECTED, then STREAMING or DISCONNECTING and
        /// DISCONNECTED. resetDisconnection returns it to IDLE.
        /// </summary>
        public enum STATUS
        {
            IDLE, CONNECTING, CONNECTED, STREAMING, DISCONNECTING, DISCONNECTED
        }

        public enum USR_MSG
        {
            NONE, RATIO_SQUEEZED, RATIO_STRETCHED, SCALING
        }

        /// <summary>
        /// As with SensorFormat, these Description texts are duplicated in getVideoFormatStr's
        /// switch.
        /// </summary>
        public enum VideoFormat { [Description("none")]NONE, [Description("mjpeg")]MJPEG, [Description("limelight")]LIMELIGHT, [Description("h264")]H264 }
        public enum VideoSource { EXTERNAL, INTERNAL }

        /// <summary>
        /// NONE and any unlisted value give "none".
        /// </summary>
        public static string getVideoFormatStr(VideoFormat f)
        {
            switch (f)
            {
                case VideoFormat.MJPEG:
                    return "mjpeg";
                case VideoFormat.LIMELIGHT:
                    return "limelight";
                case VideoFormat.H264:
                    return "h264";
                default:
                    return "none";
            }
        }
    }
}
