/*
 * Sends caller frames to the phone from a background thread. Each accepted frame is copied into a
 * private Bitmap and held in a single slot, and isReady stays false until the sender has written
 * and cleared it, so at most one frame waits. The commands queue is both the lock and the monitor.
 * queueCmd and queueFrame pulse it, and the sender waits on it and then takes every queued command
 * together with the waiting frame. It sends the commands first, then scales, encodes and writes
 * the frame. start must run before any frame is accepted; a write failure while active goes to
 * Manager.fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using corelib.network;
using corelib.util;

namespace corelib.video
{
    /// <summary>
    /// Sends the caller's frames to the phone as JPEG messages on the main link, on its own thread.
    /// Lens commands queued before a frame go out before it, as 4-byte messages.
    /// </summary>
    class ImageProcessor
    {
        /// <summary>
        /// Looked up once per process. If no JPEG encoder exists, First throws and the type's first
        /// use fails with TypeInitializationException.
        /// </summary>
        private static readonly ImageCodecInfo jpegCodec =
            ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

        /// <summary>
        /// Read without the lock by caller threads in isReady and by the sender loop.
        /// </summary>
        private volatile bool active = false;
        /// <summary>
        /// Set only from the settings here and by CMD_SET_3D or CMD_SET_2D in the sender.
        /// queueFrame reads it on the caller's thread, so a switch still in the queue does not yet
        /// affect the size notifications.
        /// </summary>
        private bool fake3d;
        private Thread worker = null;
        private TCPConnection connection;
        private Manager mng;
        private DataStructs.SETTINGS settings;
        /// <summary>
        /// Also the lock for frame and the sender's wake-up.
        /// </summary>
        private Queue<int> commands = new Queue<int>();
        /// <summary>
        /// The one waiting frame; null means the slot is free for the next one.
        /// </summary>
        private Bitmap frame = null;
        private float frameCompression;
        /// <summary>
        /// Size of the previous frame, so notifications fire only on a change. Both start at 0, so
        /// the first frame is always checked.
        /// </summary>
        private int lastWidth, lastHeight;
        private int deliveryFrames = 0;
        private int deliveryFrameRate = 0;
        private Stopwatch deliveryWatch = new Stopwatch();

        public ImageProcessor(Manager manager, DataStructs.SETTINGS settings)
        {
            mng = manager;
            this.settings = settings;
            // AUTO counts as no fake 3D until a command switches it.
            fake3d = settings.fake3DMode == DataStructs.Fake3DMode.ENABLED;
        }

        /// <summary>
        /// Frames come only through processingExtWithQueue; Manager passes null as the source.
        /// </summary>
        public void start(object source, TCPConnection connection)
        {
            Manager.log("Image processor starting");
            this.connection = connection;
            active = true;
            deliveryWatch.Start();
            // A new thread is made on each start.
            worker = new Thread(sender);
            worker.Start();
        }

        /// <summary>
        /// May be called from the sender's own thread (through Manager.fail), which then just
        /// leaves its loop.
        /// </summary>
        public void end()
        {
            // A second call, or a call before start, does nothing.
            if (!active) return;
            active = false;
            // The pulse wakes a sender blocked in Monitor.Wait so it sees active as false.
            // Otherwise it would sleep until the next command or frame.
            lock (commands)
            {
                Monitor.PulseAll(commands);
            }
            // The sender cannot wait for itself to end. When it calls end, it simply leaves its
            // loop after returning.
            if (Thread.CurrentThread != worker)
            {
                // Waits at most a second, so a sender stuck in a write may still run after end
                // returns.
                worker.Join(1000);
            }
            Manager.log("Image processor stopped");
        }

        public int getDeliveryFrameRate()
        {
            return deliveryFrameRate;
        }

        public bool isReady()
        {
            return active && frame == null;
        }

        /// <summary>
        /// CMD_SET_3D and CMD_SET_2D switch fake 3D for the frames that follow them.
        /// </summary>
        public void queueCmd(DataStructs.Command cmd)
        {
            queueCmd((int) cmd);
        }

        /// <summary>
        /// The pulse lets commands go out even when no frame is pending.
        /// </summary>
        public void queueCmd(int cmd)
        {
            lock (commands)
            {
                commands.Enqueue(cmd);
                Monitor.PulseAll(commands);
            }
        }

        /// <summary>
        /// Raw pixel rows, 4 bytes a pixel in the order blue, green, red, alpha.
        /// </summary>
        public bool processingExtWithQueue(byte[] data, int width, int height, float compression)
        {
            // A busy slot refuses the frame before any copying.
            if (!isReady()) return false;
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData bits = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // One block copy of width*height*4 bytes. This matches the rows because a 32bpp stride
            // is exactly width*4. For 320x240 that is 307200 bytes; a shorter array makes
            // Marshal.Copy throw.
            Marshal.Copy(data, 0, bits.Scan0, width * height * 4);
            bmp.UnlockBits(bits);
            return queueFrame(bmp, compression);
        }

        public bool processingExtWithQueue(Bitmap bitmap, float compression)
        {
            if (!isReady()) return false;
            // Copies the bitmap, so the caller may redraw or dispose its own at once, as the
            // example program does each frame.
            return queueFrame(new Bitmap(bitmap), compression);
        }

        /// <summary>
        /// An encoded image in any format System.Drawing reads.
        /// </summary>
        public bool processingExtWithQueue(byte[] encodedBmpData)
        {
            if (!isReady()) return false;
            using (MemoryStream ms = new MemoryStream(encodedBmpData))
            using (Image img = Image.FromStream(ms))
            {
                // The copy is made before the stream and image are disposed. A compression of 1.0
                // keeps the full videoQuality.
                return queueFrame(new Bitmap(img), 1.0f);
            }
        }

        private bool queueFrame(Bitmap bmp, float compression)
        {
            // Worked case without fake 3D on an 800x480 screen, for a 320x240 frame. The sizes
            // differ, so SCALING is sent. Then 320*480=153600 is less than 800*240=192000, so
            // RATIO_STRETCHED is sent. With fake 3D on a 1280x720 screen, a 640x480 frame gives
            // 460800 > 307200, so RATIO_SQUEEZED is sent.
            if (bmp.Width != lastWidth || bmp.Height != lastHeight)
            {
                lastWidth = bmp.Width;
                lastHeight = bmp.Height;
                int viewWidth = fake3d ? settings.device.width / 2 : settings.device.width;
                int viewHeight = settings.device.height;
                string sizes = lastWidth + "x" + lastHeight + " to " + viewWidth + "x" + viewHeight;
                if (lastWidth != viewWidth || lastHeight != viewHeight)
                {
                    Manager.notify(DataStructs.USR_MSG.SCALING, sizes);
                }
                if (lastWidth * viewHeight > viewWidth * lastHeight)
                {
                    Manager.notify(DataStructs.USR_MSG.RATIO_SQUEEZED, sizes);
                }
                else if (lastWidth * viewHeight < viewWidth * lastHeight)
                {
                    Manager.notify(DataStructs.USR_MSG.RATIO_STRETCHED, sizes);
                }
            }
            lock (commands)
            {
                // The slot is filled under the lock, and the pulse wakes the sender.
                frame = bmp;
                frameCompression = compression;
                Monitor.PulseAll(commands);
            }
            return true;
        }

        private void sender()
        {
            while (active)
            {
                int[] cmds;
                Bitmap next;
                lock (commands)
                {
                    // The loop covers wake-ups that find nothing to do and stops waiting once
                    // active is false.
                    while (active && commands.Count == 0 && frame == null)
                    {
                        Monitor.Wait(commands);
                    }
                    // Commands and frame are taken in one lock, so commands queued before a frame
                    // are handled before it. frame stays set until it is written, which keeps
                    // isReady false during encoding.
                    cmds = commands.ToArray();
                    commands.Clear();
                    next = frame;
                }
                try
                {
                    foreach (int cmd in cmds)
                    {
                        // The 3D and 2D switches are never sent. Because commands are handled
                        // first, they already shape a frame taken in the same batch.
                        if (cmd == (int) DataStructs.Command.CMD_SET_3D || cmd == (int) DataStructs.Command.CMD_SET_2D)
                        {
                            fake3d = cmd == (int) DataStructs.Command.CMD_SET_3D;
                        }
                        else
                        {
                            // Any other command goes out as its int value in a 4-byte big-endian
                            // message.
                            connection.write(new[] {(byte) (cmd >> 24), (byte) (cmd >> 16), (byte) (cmd >> 8), (byte) cmd});
                        }
                    }
                    if (next != null)
                    {
                        connection.write(encode(next, frameCompression));
                        next.Dispose();
                        // Clearing the slot only after a successful write is what makes isReady
                        // true again. If the write throws, the slot stays full.
                        frame = null;
                        countFrame();
                    }
                }
                catch (Exception e)
                {
                    // Errors that come after end has cleared active are dropped. Otherwise
                    // Manager.fail gets ERR_IMG_PROC.
                    if (active)
                    {
                        mng.fail(new DataStructs.RESULT(
                                DataStructs.RESULT.CODE.ERROR,
                                DataStructs.RESULT.SUBCODE.ERR_IMG_PROC,
                                "Could not send image to client. " + e
                                ));
                    }
                }
            }
        }

        /// <summary>
        /// Stretches the picture to the phone's screen, or to each half of it with fake 3D, and
        /// encodes it with the quality setting scaled by the compression.
        /// </summary>
        private byte[] encode(Bitmap picture, float compression)
        {
            int width = settings.device.width;
            int height = settings.device.height;
            int views = fake3d ? 2 : 1;
            using (Bitmap screen = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(screen))
            using (MemoryStream ms = new MemoryStream())
            {
                for (int v = 0; v < views; v++)
                {
                    // Draws each view stretched into its share of the screen. For a 1280x720
                    // screen with fake 3D, the picture is drawn at 640x720 at x=0 and again at
                    // x=640.
                    g.DrawImage(picture, v * width / views, 0, width / views, height);
                }
                EncoderParameters quality = new EncoderParameters(1);
                quality.Param[0] = new EncoderParameter(Encoder.Quality,
                    (long) Math.Max(1, Math.Min(100, settings.videoQuality * compression)));
                screen.Save(ms, jpegCodec, quality);
                return ms.ToArray();
            }
        }

        private void countFrame()
        {
            deliveryFrames++;
            // The rate is updated only when a frame ends a window of at least a second, so it
            // keeps its old value if frames stop. For example, 37 frames in 1230 ms gives
            // 37000/1230 = 30.
            if (deliveryWatch.ElapsedMilliseconds >= 1000)
            {
                deliveryFrameRate = (int) (deliveryFrames * 1000 / deliveryWatch.ElapsedMilliseconds);
                deliveryFrames = 0;
                deliveryWatch.Restart();
            }
        }
    }
}
