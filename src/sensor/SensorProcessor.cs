/*
 * Reads fixed-size head-tracking packets from a TCPConnection on a worker thread, turns them into
 * centred positions, angles and speeds, and passes each frame to its Manager through
 * setSensorData. start launches the worker and end stops it. reset asks the worker to take the
 * next frame as the new zero. It also counts delivered frames to publish a frame rate about every
 * three seconds. An 'f' or unknown first byte reports through mng.fail and ends the worker.
 */
using corelib.network;
using corelib.util;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace corelib.sensor
{
    class SensorProcessor
    {
        /// <summary>
        /// Loop flag of the worker. end clears it, and the generic catch reports errors only while
        /// it is set.
        /// </summary>
        private bool active = false;
        /// <summary>
        /// Set by reset from any thread and consumed by the worker on its next frame.
        /// </summary>
        private bool resetValues = false;
        private Thread worker = null;
        private TCPConnection connection;
        private int deliveryFrames = 0;
        private int deliveryFrameRate = 0;
        private Stopwatch deliveryWatch = new Stopwatch();

        private Manager mng;
        /// <summary>
        /// Raw values captured at the last reset, subtracted from every later frame.
        /// </summary>
        private float[] centeredValues = new float[6];

        public SensorProcessor(Manager manager)
        {
            mng = manager;
        }

        //XYZ RPY
        int[] sensorIndexes = new int[] { 0, 1, 2, 0, 1, 2 };
        /// <summary>
        /// Stores a copy, so later changes to the caller's array do not affect the mapping.
        /// </summary>
        internal void setSensorOrder(int[] sensorOrder)
        {
            sensorIndexes = (int[])sensorOrder.Clone();
        }
    
        public int getDeliveryFrameRate()
        {
            return deliveryFrameRate;
        }

        public void start(TCPConnection connection)
        {
            Manager.log("Sensor processor starting");
            this.connection = connection;
            active = true;
            deliveryWatch.Start();
            worker = new Thread(listener);
            worker.Start();

        }

        /// <summary>
        /// Clears the flag and gives the worker 100 ms to leave its loop, then aborts it if it is
        /// still alive. A call made from the worker itself skips the abort.
        /// </summary>
        public void end()
        {
            if (!active) return;
            active = false;
            Manager.log("Stopping headtracking");
            if (worker != null && worker.IsAlive)
            {
                Thread.Sleep(100);
                if (Thread.CurrentThread != worker)
                {
                    worker.Abort();
                }
                worker = null;
            }
            Manager.log("Headtracking stopped");
        }

        public void reset()
        {
            resetValues = true;
        }


        private void listener()
        {
            // Reused for every frame, like the arrays below, so slots not written in a frame keep
            // their previous contents.
            byte[] data = new byte[31];
            int[] speeds = new int[6];
            float[] values = new float[6];
            float[] angles = new float[3];


            while (active)
            {
                try
                {
                    connection.read(data); //blocking
                    if (data[0] == (byte)'f') //client stopped requesting data 
                    {
                        mng.fail(new DataStructs.RESULT(
                                DataStructs.RESULT.CODE.INFO,
                                DataStructs.RESULT.SUBCODE.SUCCESS,
                                "Client stopped requesting data"
                                ));
                        break;
                    }
                    // Every valid frame starts with '!'. Any other byte ends the worker after
                    // reporting an error.
                    if (data[0] != (byte)'!') //begin
                    {
                        mng.fail(new DataStructs.RESULT(
                                DataStructs.RESULT.CODE.ERROR,
                                DataStructs.RESULT.SUBCODE.ERR_SEN_PROC,
                                "Unexpected client response, wrong version? (" + data[0] + ")"
                                ));
                        break;
                    }

                    // Three angles, read as 4-byte floats with BitConverter's machine byte order.
                    angles[0] = BitConverter.ToSingle(data, 13);
                    angles[1] = BitConverter.ToSingle(data, 17);
                    angles[2] = BitConverter.ToSingle(data, 21);

                    // An order entry of 3 or more drops that angle. With the default order
                    // {0,1,2,0,1,2}, angles 0, 1 and 2 land in slots 3, 4 and 5.
                    if(sensorIndexes[3] < 3)
                        values[sensorIndexes[3]+ 3] = angles[0];
                    if (sensorIndexes[4] < 3)
                        values[sensorIndexes[4] + 3] = angles[1];
                    if (sensorIndexes[5] < 3)
                        values[sensorIndexes[5] + 3 ] = angles[2];



                    // Single signed bytes, so each speed ranges from -128 to 127.
                    speeds[3] = (sbyte)data[28];
                    speeds[4] = (sbyte)data[29];
                    speeds[5] = (sbyte)data[30];
                    // The reset frame becomes the new zero: after subtraction it yields all zeros,
                    // with zero speeds.
                    if (resetValues)
                    {
                        centeredValues[0] = values[0];
                        centeredValues[1] = values[1];
                        centeredValues[2] = values[2];
                        centeredValues[3] = values[3];
                        centeredValues[4] = values[4];
                        centeredValues[5] = values[5];
                        speeds[0] = 0;
                        speeds[1] = 0;
                        speeds[2] = 0;
                        speeds[3] = 0;
                        speeds[4] = 0;
                        speeds[5] = 0;
                        resetValues = false;
                    }
                    values[0] -= centeredValues[0];
                    values[1] -= centeredValues[1];
                    values[2] -= centeredValues[2];
                    values[3] -= centeredValues[3];
                    values[4] -= centeredValues[4];
                    values[5] -= centeredValues[5];
                    // Wraps the first angle slot once into -180..180. A raw 170 centred on -170
                    // gives 340, which becomes -20.
                    if (values[3] > 180) values[3] -= 360;
                    else if (values[3] < -180) values[3] += 360;

               

                    mng.setSensorData(values, speeds);
                    deliveryFrames++;

                    // 95 frames in 3200 ms give 95 / 3 = 31.
                    if (deliveryWatch.ElapsedMilliseconds > 3000)
                    {
                        // Seconds are integer-divided, so 3.9 s counts as 3 s.
                        deliveryFrameRate = (int)(deliveryFrames / (deliveryWatch.ElapsedMilliseconds / 1000));
                        deliveryFrames = 0;
                        deliveryWatch.Reset();
                        deliveryWatch.Start();
                    }


                }
                catch (ThreadAbortException)
                {
                    // Only logged. The runtime raises the abort again after the catch block, so
                    // the worker still ends.
                    Manager.log("Aborted sensor reception");

                }
                catch (Exception e)
                {
                    // Errors after end has cleared the flag, such as a read cut off by shutdown,
                    // are not reported.
                    if (active)
                    {
                        mng.fail(new DataStructs.RESULT(
                                DataStructs.RESULT.CODE.ERROR,
                                DataStructs.RESULT.SUBCODE.ERR_SEN_PROC,
                                "Could not process sensor data from client. " + e
                                ));
                    }
                }

            }
        }
    }
}
