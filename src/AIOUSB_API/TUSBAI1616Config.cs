/*
 * Holds a device configuration as one range byte per channel plus five single-byte settings, and
 * flattens it into a byte array with the ranges first and the five settings after them in a fixed
 * order.
 */
using System;

namespace AIOUSB_API
{
    /// <summary> Put config in memory so it can be easily written back to 
    /// unit </summary>
    public struct TUSBAI1616Config
    {
        public Byte[] ChannelsRange; // ary of bytes giving range of each channel
        public Byte CalibMode;
        public Byte TrigMode;
        public Byte StartStopCh;
        public Byte Oversample;
        public Byte StartStopChEx;

        // Convert to byte array 
        public static Byte[] ToBytes(TUSBAI1616Config aConfig)
        {
            // Room for every range byte plus the five settings: with the default 16 ranges that is
            // 21 bytes, ranges at 0–15 and StartStopChEx last at 20.
            Byte[] retAry = new Byte[aConfig.ChannelsRange.Length + 5];

            aConfig.ChannelsRange.CopyTo(retAry, 0);
            // Starts one before the first free slot because each write below pre-increments.
            int index = aConfig.ChannelsRange.Length-1;
            retAry[++index] = aConfig.CalibMode;
            retAry[++index] = aConfig.TrigMode;
            retAry[++index] = aConfig.StartStopCh;
            retAry[++index] = aConfig.Oversample;
            retAry[++index] = aConfig.StartStopChEx;

            return retAry;
        }

        public TUSBAI1616Config(byte trigMode, byte calibMode, byte overMode, byte[] ranges = null)
        {
            // A null ranges argument gives 16 range bytes, all zero.
            int n = (ranges == null) ? 16 : ranges.Length;
            this.ChannelsRange = new Byte[n];
            for (int i = 0; i < this.ChannelsRange.Length; i++)
			{
                    this.ChannelsRange[i] = (ranges == null) ? (byte)0X00 : ranges[i];
            }
            this.TrigMode = trigMode;
            this.CalibMode = calibMode;
            this.Oversample = overMode;
            this.StartStopCh = 0;
            this.StartStopChEx = 0;
        }
    }
}
