/*
 * Exposes the device driver as static methods that forward to DLL_API and return its uint status
 * codes, where ERR_SUCCESS (0) means success and each call names its device by the index uDI. Most
 * methods pass their arguments straight through. Three add conversion: QueryDeviceInfo decodes a
 * byte buffer into a string, ADC_SetConfig turns a TUSBAI1616Config into bytes, and ADC_SetCal
 * builds a zero-terminated char array from the file name. The continuous-acquisition methods hand
 * an ADCallback delegate to the driver.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AIOUSB_API
{
    public sealed class AIOUSB
    {
        //Define some common constants
        public const uint MAX_NUM_DEVICES = 7;
        public const uint MAX_DEV_NAME_LNG = 99;
        /// <summary>
        /// These are computed properties, not consts, so a new value is returned on each read and
        /// they cannot appear in constant expressions or switch case labels.
        /// </summary>
        public static uint diNone { get { return 0xFFFFFFFF; } }
        public static uint diFirst { get { return 0xFFFFFFFE; } }
        public static uint diOnly { get { return 0xFFFFFFFD; } }
        public const uint ERR_SUCCESS = 0;
        public const uint ERR_FAILURE = 1;
        //Define Callback delegate
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ADCallback(IntPtr pData, uint NumDataBytes, uint Flags, uint Context);

        //Make constructor private so we cannot instantiate the class
        private AIOUSB()
        {

        }
        public static uint ClearDevices()
        {
            return DLL_API.ClearDevices();
        }
        public static uint GetDevices()
        {
            return DLL_API.GetDevices();
        }
        public static uint GetDeviceSerialNumber(uint uDI, out ulong SerNum)
        {
            return DLL_API.GetDeviceSerialNumber(uDI, out SerNum);
        }

        public static uint AIOUSB_SetStreamingBlockSize(uint uDI, uint blockSize)
        {
            return DLL_API.AIOUSB_SetStreamingBlockSize(uDI, blockSize);
        }

        public static uint ADC_QueryCal(uint uDI)
        {
            return DLL_API.ADC_QueryCal(uDI);
        }
        public static uint ADC_BulkPoll(uint uDI, out uint numBytesLeft)
        {
            return DLL_API.ADC_BulkPoll(uDI, out numBytesLeft);
        }
        public static uint ADC_BulkAcquire(uint uDI, uint numBytesLeft, UInt16[] pDataAD)
        {
            return DLL_API.ADC_BulkAcquire(uDI, numBytesLeft, pDataAD);
        }

        /// <summary>
        /// Convenience overload that throws away the DIO byte and counter counts; the initial
        /// uNameLng of 0 is overwritten before the call.
        /// </summary>
        public static uint QueryDeviceInfo(uint uDI, out uint uPID, out string strDevName)
        {
            uint dataBytes, counters;
            uint uNameLng = 0;
            return (QueryDeviceInfo(uDI, out uPID, ref uNameLng, out strDevName, out dataBytes, out counters));
        }
        public static uint QueryDeviceInfo(uint uDI, out uint uPID,
                                    ref uint uNameLng, out string strDevName,
                                    out uint uDIObytes, out uint uCounters)
        {

            strDevName = "";
            // uNameLng is in-out: it tells the driver the buffer capacity, and afterwards gives
            // the number of name bytes to decode.
            uNameLng = MAX_DEV_NAME_LNG; // Set Maximum length we can accept
            // One byte more than announced, so the buffer is 100 bytes for a capacity of 99.
            byte[] nameData = new byte[uNameLng + 1];
            uint result = DLL_API.QueryDeviceInfo(uDI, out uPID, ref uNameLng, nameData, out uDIObytes, out uCounters);
            if (result == ERR_SUCCESS)
            {
                // Only the first uNameLng bytes are decoded; if the call fails, the name stays
                // empty.
                strDevName = Encoding.UTF8.GetString(nameData, 0, (int)uNameLng);

            }
            return result;
        }

        public static uint ADC_SetConfig(uint uDI, TUSBAI1616Config aConfigBuf)
        {
            byte[] configData = TUSBAI1616Config.ToBytes(aConfigBuf);
            uint configSize = (uint)configData.Length;
            // configSize is passed by ref so the byte overload can write a size back; this
            // overload discards it.
            return ADC_SetConfig(uDI, configData, ref configSize);
        }

        public static uint ADC_SetConfig(uint uDI, Byte[] configData, ref uint configSize)
        {
            return DLL_API.ADC_SetConfig(uDI, configData, ref configSize);
        }
        public static uint ADC_SetCal(uint uDI, string configFileName)
        {
            int fileLen = configFileName.Length;
            // For "cal.txt" (length 7) the array holds 8 chars, and the last one keeps its default
            // '\0' as the terminator.
            char[] charFile = new char[fileLen + 1];
            configFileName.CopyTo(0, charFile, 0, fileLen);
            return DLL_API.ADC_SetCal(uDI, charFile);
        }

        public static uint CTR_StartOutputFreq(uint uDI, uint uBlockIndex, ref double HzFreq)
        {
            // By ref, so after the call HzFreq holds whatever value the driver writes back.
            return DLL_API.CTR_StartOutputFreq(uDI, uBlockIndex, ref HzFreq);
        }

        public static uint ADC_BulkContinuousCallbackStartClocked(uint uDI, uint uBufSize,
                                                uint uBaseBufCount, uint uContext,
                                                ADCallback callback, ref double pHz)
        {
            return DLL_API.ADC_BulkContinuousCallbackStartClocked(uDI, uBufSize, uBaseBufCount, uContext, callback, ref pHz);
        }

        public static uint ADC_BulkContinuousCallbackStart(uint uDI, uint uBufSize,
                                                uint uBaseBufCount, uint uContext, ADCallback callback)
        {
            return DLL_API.ADC_BulkContinuousCallbackStart(uDI, uBufSize, uBaseBufCount, uContext, callback);
        }

        public static uint ADC_BulkContinuousEnd(uint uDI, out uint aIOStatus)
        {
            return (DLL_API.ADC_BulkContinuousEnd(uDI, out aIOStatus));
        }

    }
}
