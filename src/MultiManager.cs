/*
 * Keeps several device connections that share one id, each held by its own Manager. connect starts
 * a background thread that keeps building a Manager from the current settings, tries to connect
 * it, and on success stores it in connectedDevices under a generated key. The loop runs until
 * disconnect or startStreaming clears doingConnections. The per-device methods look the key up
 * through getManager and forward the call; for an unknown key they return a default value or
 * false, or do nothing. connectedDevices is shared with the connect thread and is changed only
 * under its own lock.
 */
using corelib.network;
using corelib.util;
using System;
using System.Collections.Generic;
using System.Threading;

namespace corelib
{
    public class MultiManager
    {
        /// <summary>
        /// Given to every Manager the connect thread builds, and checked by isIdValid.
        /// </summary>
        private string id;
        /// <summary>
        /// The Manager of the attempt in progress, or null between attempts. disconnect and
        /// startStreaming close it to end a pending connect, and getLastResult() without an id
        /// reads it.
        /// </summary>
        private Manager currentManager;
        /// <summary>
        /// Loop flag of the connect thread. Only disconnect and startStreaming clear it.
        /// </summary>
        private bool doingConnections;
        /// <summary>
        /// Read again at the start of each attempt, so setSettings after connect affects only later
        /// attempts.
        /// </summary>
        private DataStructs.SETTINGS settings;
        private DataStructs.STATUS status;
        /// <summary>
        /// Guarded by its own lock, as the connect thread adds to it while callers read it.
        /// </summary>
        private Dictionary<string, Manager> connectedDevices = new Dictionary<string, Manager>();
        /// <summary>
        /// Default-initialised fallbacks for unknown device ids. dummyResult has code LOG and
        /// subCode SUCCESS, the first members of those enums, and a null detail.
        /// </summary>
        private DataStructs.SENSORS dummySensors = new DataStructs.SENSORS();
        private DataStructs.RESULT dummyResult = new DataStructs.RESULT();
        private DataStructs.DEVICE dummyDevice = new DataStructs.DEVICE();

        public MultiManager(string id)
        {
            this.id = id;
        }



        #region SETUP
        public bool isIdValid()
        {
            return Manager.isIdValid(this.id);
        }

        public void setSettings(DataStructs.SETTINGS settings)
        {
            this.settings = settings;
        }
        #endregion

        #region GENERIC
        public DataStructs.DEVICE getDeviceInfo(string deviceId)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) return mng.getDeviceInfo();
            // An all-zero DEVICE with null strings.
            return dummyDevice;
        }

        /// <summary>
        /// Returns dummyResult at once without waiting for any attempt. Progress shows up later
        /// through getStatus, getConnectedDeviceIds and getLastResult. Each Manager gets the same
        /// attempts count.
        /// </summary>
        public DataStructs.RESULT connect(int attempts = 3)
        {
            doingConnections = true;
            this.status = DataStructs.STATUS.CONNECTING;
            var thread = new System.Threading.Thread(() =>
            {
                // A fresh Manager is built for every pass, whether the previous attempt succeeded
                // or not, so devices keep being added until the flag is cleared.
                while (doingConnections)
                {
                    int devCount;
                    Manager mng;
                    lock (connectedDevices)
                    {
                        // Created and published as currentManager under the lock, so disconnect
                        // and startStreaming, which close currentManager under the same lock, can
                        // end this attempt.
                        mng = currentManager = new Manager(id);
                        mng.setSettings(settings);
                    }
                    mng.connect(null, attempts);
                    if (mng.getStatus() == DataStructs.STATUS.CONNECTED)
                    {
                        status = DataStructs.STATUS.CONNECTED;
                        // Keys come from the count before adding. With two devices stored, the
                        // next one becomes "device2".
                        devCount = connectedDevices.Count;
                        lock (connectedDevices)
                        {
                            // A device that connects after disconnect() or startStreaming() is shut
                            // like the pending attempt those end.
                            if (doingConnections) connectedDevices.Add("device" + devCount, mng);
                            else mng.disconnect();
                        }
                    }
                    // Cleared after every attempt, so getLastResult() falls back to dummyResult
                    // between attempts.
                    currentManager = null;
                }
            });
            thread.Start();
            return dummyResult;
        }

        /// <summary>
        /// Clears the flag first so the connect loop stops after its current pass. Then it closes
        /// and forgets every stored device and finally the pending attempt. Status moves from
        /// DISCONNECTING to DISCONNECTED.
        /// </summary>
        public void disconnect()
        {
            status = DataStructs.STATUS.DISCONNECTING;
            doingConnections = false;
            lock (connectedDevices)
            {
                foreach(var mng in connectedDevices.Values)
                {
                    mng.disconnect();
                }
                connectedDevices.Clear();
                if (currentManager != null) currentManager.disconnect();
                currentManager = null;
            }
            status = DataStructs.STATUS.DISCONNECTED;
        }

        /// <summary>
        /// Sets the status to IDLE even when no device has this id.
        /// </summary>
        public void resetDisconnection(string deviceId)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.resetDisconnection();
            status = DataStructs.STATUS.IDLE;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate it while the connect thread
        /// adds devices.
        /// </summary>
        public string[] getConnectedDeviceIds()
        {
            lock (connectedDevices)
            {
                string[] deviceIds = new string[connectedDevices.Count];
                connectedDevices.Keys.CopyTo(deviceIds, 0);
                return deviceIds;
            }
        }
        #endregion

        #region STREAMING
        /// <summary>
        /// Ends connecting and closes the pending attempt. Every stored device starts streaming and
        /// stays in the map for the per-device calls.
        /// </summary>
        public void startStreaming()
        {
            doingConnections = false;
            lock (connectedDevices)
            {
                if (currentManager != null) currentManager.disconnect();
                foreach (var mng in connectedDevices.Values)
                {
                    mng.startStreaming();
                }
            }
            status = DataStructs.STATUS.STREAMING;
        }

        /// <summary>
        /// Returns null for an unknown id. The lock is released before the caller uses the Manager,
        /// so forwarded calls run outside it.
        /// </summary>
        private Manager getManager(string deviceId)
        {
            lock (connectedDevices)
            {
                if (connectedDevices.ContainsKey(deviceId)) return connectedDevices[deviceId];
            }
            return null;
        }
        #endregion

        #region LINK_STATUS
        /// <summary>
        /// Holds whatever the last writer set. The connect thread sets CONNECTED after each
        /// success, even after other methods have changed it.
        /// </summary>
        public DataStructs.STATUS getStatus()
        {
            return status;
        }

        public DataStructs.RESULT getLastResult()
        {
            if (currentManager != null) return currentManager.getLastResult();
            return dummyResult;
        }

        public DataStructs.RESULT getLastResult(string deviceId)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) return mng.getLastResult();
            return dummyResult;
        }

        /// <summary>
        /// Returns "n/a" for an unknown id.
        /// </summary>
        public string getSimpleLog(string deviceId)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) return mng.getSimpleLog();
            return "n/a";
        }
        #endregion

        #region VIDEO
        /// <summary>
        /// False when the id is unknown; otherwise the device's own answer.
        /// </summary>
        public bool isReadyForFrame(string deviceId)
        {
            var mng = getManager(deviceId);
            return mng != null && mng.isReadyForFrame();
        }

        public bool sendNextFrame(string deviceId, byte[] data, int width, int height, int compression = -1)
        {
            var mng = getManager(deviceId);
            return mng != null && mng.sendNextFrame(data, width, height, compression);
        }

        public bool sendNextFrame(string deviceId, byte[] data)
        {
            var mng = getManager(deviceId);
            return mng != null && mng.sendNextFrame(data);
        }

        /// <summary>
        /// Passes -1, the same value the first overload uses when no compression is given.
        /// </summary>
        public bool sendNextFrame(string deviceId, System.Drawing.Bitmap data)
        {
            var mng = getManager(deviceId);
            return mng != null && mng.sendNextFrame(data, -1);
        }
        #endregion

        #region SENSORS
        public DataStructs.SENSORS getSensorData(string deviceId)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) return mng.getSensorData();
            return dummySensors;
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Applied to every stored device under the lock, so a device added meanwhile waits until
        /// all have been reset.
        /// </summary>
        public void resetView(int width, int height, DataStructs.Fake3DMode fake3DMode)
        {
            lock (connectedDevices)
            {
                foreach (var mng in connectedDevices.Values)
                {
                    mng.resetView(width, height, fake3DMode);
                }
            }
        }
        #endregion

        #region COMMANDS
        /// <summary>
        /// This and the commands below do nothing when no device has the given id.
        /// </summary>
        public void resetLens(string deviceId)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.resetLens();
        }

        public void setLensCorrectionPreset(string deviceId, string preset, bool noWarp = false)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.setLensCorrectionPreset(preset, noWarp);
        }

        public void setIpd(string deviceId, float val)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.setIpd(val);
        }

        public void setChroma(string deviceId, float val = 0f)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.setChroma(val);
        }

        public void setScreenCenter(string deviceId, float x = 0.5f, float y = 0.5f)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.setScreenCenter(x, y);
        }
        public void setLensCenter(string deviceId, float x = 0.5f, float y = 0.5f)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.setLensCenter(x, y);
        }

        public void setScaleX(string deviceId, float x = 0.5f)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.setScaleX(x);
        }

        public void setScaleY(string deviceId, float y = 0.5f)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.setScaleY(y);
        }

        public void setScale(string deviceId, float x = 0.5f, float y = 0.5f)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.setScale(x, y);
        }

        /// <summary>
        /// Sends the four components as separate calls in the order X, Y, Z, W.
        /// </summary>
        public void setWarp(string deviceId, float x = 0.5f, float y = 0.5f, float z = 0.5f, float w = 0.5f)
        {
            Manager mng = getManager(deviceId);
            if (mng != null)
            {
                mng.setWarpX(x);
                mng.setWarpY(y);
                mng.setWarpZ(z);
                mng.setWarpW(w);
            }
        }

        public void setWarpX(string deviceId, float val = 0.5f)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.setWarpX(val);
        }

        public void setWarpY(string deviceId, float val = 0.5f)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.setWarpY(val);
        }

        public void setWarpZ(string deviceId, float val = 0.5f)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.setWarpZ(val);
        }

        public void setWarpW(string deviceId, float val = 0.5f)
        {
            Manager mng = getManager(deviceId);
            if (mng != null) mng.setWarpW(val);
        }
        #endregion
    }
}
