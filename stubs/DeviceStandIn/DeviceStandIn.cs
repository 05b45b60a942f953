// A plain stand-in for the measuring device, not the device itself: it answers the library's RPC
// frames over HTTP on the loopback URL it is given, with the serial number and readings given at its start.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace com.valvinix.rnd.tools.dll.MeDeviceRPC.Stubs
{
    public class DeviceStandIn
    {
        private HttpListener mListener = new HttpListener();
        private byte[] mSerialNumber = null;
        private ushort mVoltage = 0;
        private ushort mCurrent = 0;
        private ushort mTemperature = 0;
        private byte[] mRandomNo = null;
        private bool mAuthenticated = false;
        private bool mTestMode = false;
        private bool mBusy = false;
        private byte[] mPendingAnswer = Frame(0x01, 0x00, 0x00, 0x00, null);

        public static void Main(string[] pArgs)
        {
            new DeviceStandIn(pArgs[0], pArgs[1], ushort.Parse(pArgs[2]), ushort.Parse(pArgs[3]), ushort.Parse(pArgs[4]));
            Console.WriteLine("Device stand-in listening on " + pArgs[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public DeviceStandIn(string pUrl, string pSerialNumber, ushort pVoltage, ushort pCurrent, ushort pTemperature)
        {
            mSerialNumber = Encoding.ASCII.GetBytes(pSerialNumber);
            mVoltage = pVoltage;
            mCurrent = pCurrent;
            mTemperature = pTemperature;
            mListener.Prefixes.Add(pUrl);
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Close();
        }

        private void Serve()
        {
            while (mListener.IsListening)
            {
                try
                {
                    HttpListenerContext context = mListener.GetContext();
                    MemoryStream frame = new MemoryStream();
                    context.Request.InputStream.CopyTo(frame);
                    context.Response.Close(Answer(frame.ToArray()), true);
                }
                catch (Exception)
                {
                    // the listener was stopped while a frame was under way
                }
            }
        }

        // Every frame but GetResponse is acknowledged at once; its result waits for GetResponse.
        private byte[] Answer(byte[] pFrame)
        {
            byte requestId = pFrame[3];
            byte modifier = pFrame[4];
            if (requestId == 0x01 && modifier == 0x00)
            {
                if (mBusy)
                {
                    mBusy = false;
                    return Frame(mPendingAnswer[3], mPendingAnswer[4], 0x01, 0x00, null);
                }
                return mPendingAnswer;
            }
            mBusy = requestId == 0x10 || requestId == 0x20;
            mPendingAnswer = Result(requestId, modifier, pFrame);
            return Frame(requestId, modifier, 0x00, 0x00, null);
        }

        private byte[] Result(byte pRequestId, byte pModifier, byte[] pFrame)
        {
            switch ((pRequestId << 8) | pModifier)
            {
                case 0x0200:
                    mRandomNo = RandomNumberGenerator.GetBytes(8);
                    return Frame(pRequestId, pModifier, 0x00, 0x03, mRandomNo);

                case 0x0201:
                    mAuthenticated = mRandomNo != null && pFrame.Length == 8 + mRandomNo.Length;
                    for (int i = 0; mAuthenticated && i < mRandomNo.Length; i++)
                    {
                        mAuthenticated = pFrame[8 + i] == (byte)~mRandomNo[i];
                    }
                    return Frame(pRequestId, pModifier, (byte)(mAuthenticated ? 0x00 : 0x04), 0x00, null);

                case 0x0300:
                    mTestMode = mAuthenticated;
                    return Frame(pRequestId, pModifier, (byte)(mTestMode ? 0x00 : 0x08), 0x00, null);

                case 0x0301:
                    byte status = (byte)(mTestMode ? 0x00 : 0x07);
                    mTestMode = false;
                    return Frame(pRequestId, pModifier, status, 0x00, null);

                // DataDef: DataType UInt16 (bits 0-1), factor 10^0 (bits 2-3), Unit (bits 4-5), Measure (bits 6-7)
                case 0x1001:
                    return Reading(pRequestId, pModifier, mVoltage, 0x01 | 0x10 | 0x40);

                case 0x1002:
                    return Reading(pRequestId, pModifier, mCurrent, 0x01 | 0x20 | 0x80);

                case 0x1003:
                    return Reading(pRequestId, pModifier, mTemperature, 0x01 | 0xC0);

                case 0x2000:
                    return mTestMode ? Frame(pRequestId, pModifier, 0x00, 0x02, mSerialNumber) : Frame(pRequestId, pModifier, 0x08, 0x00, null);
            }
            return Frame(pRequestId, pModifier, 0x13, 0x00, null);
        }

        private byte[] Reading(byte pRequestId, byte pModifier, ushort pValue, byte pDataDef)
        {
            if (!mTestMode)
            {
                return Frame(pRequestId, pModifier, 0x08, 0x00, null);
            }
            return Frame(pRequestId, pModifier, 0x00, pDataDef, new byte[] { (byte)pValue, (byte)(pValue >> 8) });
        }

        // Header: total length big-endian at 0, RequestId at 3, Modifier at 4, Status at 5, DataDef at 6.
        private static byte[] Frame(byte pRequestId, byte pModifier, byte pStatus, byte pDataDef, byte[] pData)
        {
            byte[] frame = new byte[8 + (pData == null ? 0 : pData.Length)];
            frame[0] = (byte)(frame.Length >> 8);
            frame[1] = (byte)frame.Length;
            frame[3] = pRequestId;
            frame[4] = pModifier;
            frame[5] = pStatus;
            frame[6] = pDataDef;
            if (pData != null)
            {
                Array.Copy(pData, 0, frame, 8, pData.Length);
            }
            return frame;
        }
    }
}
