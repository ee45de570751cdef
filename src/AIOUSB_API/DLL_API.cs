/*
 * Declares the native entry points of AIOUSB.dll that the AIOUSB wrapper calls. Each returns a
 * uint status, which the tests treat as success when it is 0. Results come back through out and
 * ref parameters or caller-supplied arrays, so array lengths and size arguments must agree before
 * a call.
 */
using System;
using System.Runtime.InteropServices;

namespace AIOUSB_API
{
    /// <summary> Declarations of the board's driver library, as AIOUSB forwards to them </summary>
    internal static class DLL_API
    {
        [DllImport("AIOUSB.dll")]
        public static extern uint ClearDevices();
        [DllImport("AIOUSB.dll")]
        public static extern uint GetDevices();
        [DllImport("AIOUSB.dll")]
        public static extern uint GetDeviceSerialNumber(uint DeviceIndex, out ulong SerNum);
        [DllImport("AIOUSB.dll")]
        public static extern uint AIOUSB_SetStreamingBlockSize(uint DeviceIndex, uint BlockSize);
        [DllImport("AIOUSB.dll")]
        public static extern uint ADC_QueryCal(uint DeviceIndex);
        [DllImport("AIOUSB.dll")]
        public static extern uint ADC_BulkPoll(uint DeviceIndex, out uint BytesLeft);
        [DllImport("AIOUSB.dll")]
        public static extern uint ADC_BulkAcquire(uint DeviceIndex, uint BufSize, UInt16[] pBuf);
        [DllImport("AIOUSB.dll")]
        public static extern uint QueryDeviceInfo(uint DeviceIndex, out uint PID, ref uint NameSize,
                                                  byte[] Name, out uint DIOBytes, out uint Counters);
        [DllImport("AIOUSB.dll")]
        public static extern uint ADC_SetConfig(uint DeviceIndex, byte[] ConfigBuf, ref uint ConfigBufSize);
        /// <summary>
        /// With CharSet.Ansi the char array is marshalled as single-byte characters, and no
        /// terminator is added, so any ending zero must already be in the array.
        /// </summary>
        [DllImport("AIOUSB.dll", CharSet = CharSet.Ansi)]
        public static extern uint ADC_SetCal(uint DeviceIndex, [MarshalAs(UnmanagedType.LPArray)] char[] CalFileName);
        [DllImport("AIOUSB.dll")]
        public static extern uint CTR_StartOutputFreq(uint DeviceIndex, uint BlockIndex, ref double Hz);
        /// <summary>
        /// Native code holds only a pointer to the delegate, so the caller must keep it reachable
        /// until ADC_BulkContinuousEnd returns; Hz can be written back.
        /// </summary>
        [DllImport("AIOUSB.dll")]
        public static extern uint ADC_BulkContinuousCallbackStartClocked(uint DeviceIndex, uint BufSize,
                                    uint BaseBufCount, uint Context, AIOUSB.ADCallback Callback, ref double Hz);
        [DllImport("AIOUSB.dll")]
        public static extern uint ADC_BulkContinuousCallbackStart(uint DeviceIndex, uint BufSize,
                                    uint BaseBufCount, uint Context, AIOUSB.ADCallback Callback);
        [DllImport("AIOUSB.dll")]
        public static extern uint ADC_BulkContinuousEnd(uint DeviceIndex, out uint IOStatus);
    }
}
