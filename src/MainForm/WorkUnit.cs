using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using AIOUSB_API;
using MainForm;
using System.Runtime.InteropServices;

namespace MainForm
{
    ///  Mini-WorkStation design with everything done in callback ONLY, that's all
    public sealed class WorkUnit
    {
		// Workstation setup ... vars and constants
		//
		public static TMainForm mMainForm = null;
        /// <summary>
        /// Built with 16 range bytes, all zero, and StartStopCh/StartStopChEx both zero;
        /// do_start_data_capture rewrites the channel bytes before each capture.
        /// </summary>
        public static TUSBAI1616Config mConfig = new TUSBAI1616Config(/*TrigMode*/ 0x15, /*CalibMode*/ 0, /*OverMode/Xfer*/ 0);
        public static uint mDIX = 0; // device index, #0 until a device is accepted

        /// <summary>
        /// Non-null only while a capture is logging; WriteLog and CloseLog read and swap it under
        /// lock(mMainForm).
        /// </summary>
        public static System.IO.FileStream mLogFile = null;
        /// <summary>
        /// Holds the one scan row being built; it carries over between callbacks when a scan spans
        /// two chunks.
        /// </summary>
        public static StringBuilder mLogText = new StringBuilder(256 * 5);
        public static String mLogPath = "";
        public static bool mIsLogDBG = false;

        public const double SAMPLING_FREQUENCY_HZ = 100.0; // clock of Cntr-1
        /// <summary>
        /// One slot more than a chunk; a callback with more than 257 samples is reported as lost
        /// and not copied.
        /// </summary>
        public static Int16[] mDataRcvd = new Int16[NUM_SAMPLES_PER_CHUNK + 1];
        public const int NUM_SAMPLES_PER_CHUNK = 256; // immutable!   
		public static uint mNextChannel = 0;
        public static uint mNumChannels = 0;
         public static uint mNumSamples = 0;
         public static uint mNumChunks = 0;
         public static uint mNumScans = 0;
        public const int CHUNKS_PER_GUI_UPDATE = 1;
            
        private WorkUnit() { }
         
         #region UnitCode

         //  WriteLog: Stick text on end of file, then flush to make it real
        public static int WriteLog(String strLogText, bool flushToDisk = false)
        {
            // Locks on the form, so mMainForm must be set before any write or close, or lock
            // throws on null.
            lock (mMainForm)
            {
                if (mLogFile != null)
                {
                    System.Text.ASCIIEncoding encoder = new System.Text.ASCIIEncoding();
                    Byte[] bytes = encoder.GetBytes(strLogText);
                    mLogFile.Write(bytes, 0, bytes.Length);

                    if (flushToDisk)
                    {
                        mLogFile.Flush(true); // flush
                    }
                }
            }
            // Returns the character count even when no file is open and nothing was written.
            return strLogText.Length;
        }

        // On Done==failure un Abort, close file and disallow any WriteLog() ops until reopen again
        public static long CloseLog()
        {
            // Taking the stream out under the lock and closing it afterwards means a concurrent
            // WriteLog sees null and skips instead of writing to a closed stream.
            System.IO.FileStream tempFile = null; // so we can close file when we exit the lock
            lock (mMainForm)
            {
                tempFile = mLogFile; // don't acces file after next line
                mLogFile = null;     // set to NULL forces all write atempts == no-ops 
            }

            // file is closed outside the lock
            if (tempFile == null)
                return -1;

            // Flush(true) also pushes OS buffers to disk so the length read next is the final
            // size.
            tempFile.Flush( /*incl MetaData*/ true);
            Int64 fileSize = tempFile.Length;
            tempFile.Close();
            return fileSize;
        }

        #endregion
        
        // Callback stuff


		public static void AD_Callback(IntPtr pData, uint NumDataBytes, uint Flags, uint Context)
		{ // This is the callback that the library calls from outside.
            // Nothing may escape into the native caller; any failure closes the log and tells the
            // GUI the stream ended.
            try
            {
                do_receive_async_data(pData, NumDataBytes, Flags, Context);
            }
            catch (System.Exception ex)
            {
                mLogText.Append("\r\nEXCEPTION \r\n" + ex.Message + "\r\n");
                WriteLog(mLogText.ToString());
                WorkUnit.CloseLog(); // close handle on failure to signal LOG/FILE ending
                mMainForm.InvokeAsyncEvent(TMainForm.ASYNC_ENDED_STREAM);
            }
		}

		// data is stream of 16b values, one per channel
        private static void do_receive_async_data(IntPtr pData, uint NumDataBytes, uint Flags, uint Context)
        {
            // ck for normal STOP/ABORT from GUI thread only
            if ((Flags & 2) > 0)
            {              
                // Flag bit 2 marks the stream's end; closing here turns any later write into a
                // no-op.
                CloseLog(); // This shuts the door on a mutex'ed write, close handle (closes file)
                mMainForm.InvokeAsyncEvent(TMainForm.ASYNC_ENDED_STREAM);
                return;
            }

            // Chunks arriving after Stop or a failure are dropped without counting.
            if (mLogFile == null) // log file already closed
                return; 

            // only do a GUI update every CHUNKS_PER_GUI_UPDATE
            bool isGuiUpdateNow = (++mNumChunks % CHUNKS_PER_GUI_UPDATE) == 0;
            // With CHUNKS_PER_GUI_UPDATE = 1 this fires on every chunk, so every completed row in
            // it is flushed.
            if (isGuiUpdateNow)
            	mMainForm.InvokeAsyncEvent(TMainForm.ASYNC_RCVD_SAMPLES, mNumSamples, mNumScans);

            // Caps Lock at start enables this; the file then also gets a time/size/chunk line
            // before each chunk's rows.
            if (mIsLogDBG)
                WorkUnit.WriteLog(String.Format(
                      "\r\n{0}  [{1}]  #{2} \r\n", 
                      DateTime.Now.ToString("HH.mm.ss.fff"), NumDataBytes, mNumChunks ));

			// DANGER/CAUTION: make sure callback callee puts whole-page on page boundaries  
            uint count = NumDataBytes / 2;
			// Zero bytes or more than 257 samples skips the chunk, leaving mNextChannel as is, so
			// the next rows may start mid-scan.
			if  ( (count<1) || (count > mDataRcvd.Length) )
			{ // bad : Either lost sync by not receiving even buffer, or device is bad ... stop ...
                mMainForm.InvokeAsyncEvent(TMainForm.ASYNC_LOST_SAMPLES, NumDataBytes);
				return;
			}

            // get data result into static struct                
            Marshal.Copy(pData, mDataRcvd, 0, (int)count);

			// Speed sensitive from here down

            for(uint i=0; i<count; i++)
            {
				// do smallest thing possible before doing VERY BIG THING
                if ( mLogText.Length == 0 )
                    mLogText.Append( String.Format( "{0}#,", mNumScans ) );

                // These are 16-bit data items, not 8bits
				// print a value item
				mLogText.Append(String.Format("{0},", mDataRcvd[i]));

				// Add newline every n value items
                if ((++mNextChannel) >= mNumChannels)
				{ // full scan of all channels buffered
                    // A trailing "_" closes each row to match the header's final "_" column.
                    mLogText.Append("_\r\n");
                    WriteLog(mLogText.ToString(), /*flushToDisk*/isGuiUpdateNow);
                    mNumScans++;
                    mNextChannel = 0;
                    mLogText.Clear();
				}
            }

            // Counts samples copied, including those in a partial scan still held in mLogText.
            mNumSamples += count;
		}
    }

}
