/*
 * Drives one continuous analog capture session from the GUI thread. A device index is accepted by
 * querying its product ID to learn the channel count and sending WorkUnit's shared configuration
 * to it; Capture then programs the channel range, loads calibration, creates a CSV log with a
 * header row, starts the bulk stream with WorkUnit.AD_Callback, and finally starts the pacing
 * counter. The callback reports back through InvokeAsyncEvent, which posts to
 * handle_async_GUI_update_event; Stop, Exit and closing the form post an abort event that ends the
 * stream and closes the log. State is shared with WorkUnit through its static fields, and
 * WorkUnit.mMainForm, set at load, is both its lock object and the target of posted events.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AppContLog;
using System.Runtime.InteropServices;
using DetectForm;
using AIOUSB_API;

namespace MainForm
{
    /// <summary>
    ///   Main GUI Form for App_AIOUSB_LogCont.
    /// </summary>
    public class TMainForm : Form
    {
        public TMainForm()
            : base()
        {
            //
            // Required by the Windows Form Designer
            //
			InitializeComponent();
		}

        public void TMainForm_FormLoad(Object Sender, EventArgs evarg)
        {
            // Pointer size is 8 in a 64-bit process and 4 in a 32-bit one; only the label in the
            // first report line depends on it.
            int ptrSize = Marshal.SizeOf(new IntPtr()); // ptr in bytes
            String app_bitness = (ptrSize > 4) ? "64 bit" : "32 bit";

            do_append_to_report("Started App ContLog (" + app_bitness + ") \r\n");

            // Kept in a field so the delegate handed to ADC_BulkContinuousCallbackStart stays
            // referenced while the form exists; WorkUnit.mMainForm must be set before any capture
            // because WorkUnit locks on it and posts events through it.
            A2D_callback = WorkUnit.AD_Callback;
            WorkUnit.mMainForm = this;
            this.Show();

            // Init buttons
            btnExit.Enabled = true;
            btnStop.Enabled = false;
            btnDetect.Enabled = true;
            // Tries the AIOUSB.diOnly index first; if it is rejected, the detect dialog is opened
            // at once.
            btnCapture.Enabled = do_accept_device(AIOUSB_API.AIOUSB.diOnly);

            if (btnCapture.Enabled)
            { // good to go
            }
            else
            { // nothing has happened, but we need a device for something to happen
                btnDetect_Click(null, null);
            }
        }

        public void TMainForm_FormClosing(object Sender, EventArgs evarg)
        {
            // Posted rather than called, so the stop runs later on the GUI thread; when no capture
            // is running do_stop_data_capture returns without effect because Stop is disabled.
            this.InvokeAsyncEvent(ASYNC_ABORT_STREAM); // force stream
        }

        private void btnDetect_Click(object sender, EventArgs e)
        {
            TDetectForm detectForm = new TDetectForm();
            if ( detectForm.ShowDialog() == DialogResult.OK )
            {
                // Capture is enabled only when do_accept_device accepts the chosen index.
                btnCapture.Enabled = do_accept_device(detectForm.DeviceIndex);
            }
            else
            {
                // Cancelling passes AIOUSB.diNone through the same acceptance check.
                btnCapture.Enabled = do_accept_device(AIOUSB_API.AIOUSB.diNone);
            }
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            // Queues the same abort event as Stop before closing; FormClosing queues another.
            this.InvokeAsyncEvent(ASYNC_ABORT_STREAM); // force stream 
            this.Close();
        }

        public void btnStop_Click(Object Sender, EventArgs evarg)
        {
            this.InvokeAsyncEvent(ASYNC_ABORT_STREAM);
        }

        public void btnCapture_Click(Object Sender, EventArgs evarg)
        {
            do_start_data_capture();
        }

        public bool InvokeAsyncEvent(uint eventType, uint eventData1 = 0, uint eventData2 = 0)
        {
            // Invoke sync with GUI Thread...            
            Delegate handler = new Safe_GUI_Updater(handle_async_GUI_update_event);
            // Values are boxed as uint, so the casts back to uint in handle_async_GUI_update_event
            // succeed.
            Object[] eventArgs = { eventType, eventData1, eventData2 };
            // BeginInvoke returns at once and runs the handler on the GUI thread; the argument
            // array is wrapped in an outer array so the three values arrive as the handler's
            // single Object[] parameter instead of being spread over parameters.
            this.BeginInvoke(handler, new Object[] { eventArgs });
            return true;
        }

        private void handle_async_GUI_update_event( Object[] eventArgs )
        {
			// the actual receive async is in WorkUnit
            uint eventType = (uint)eventArgs[0];
            // Event codes are WM_USER plus 0x100 to 0x103, that is 0x500 to 0x503; any other code
            // is ignored.
            if (eventType == ASYNC_RCVD_SAMPLES)
            {
				uint eventParam1 = (uint)eventArgs[1]; // total num samples rcvd so far
				uint eventParam2 = (uint)eventArgs[2]; // total num scans captured so far
				String strMsg = String.Format("Samples={0}  Scans={1}", eventParam1, eventParam2);
				do_append_to_report(strMsg);
            }
            else if (eventType == ASYNC_LOST_SAMPLES)
            { 
		        uint eventParam1 = (uint)eventArgs[1];
				do_append_to_report( String.Format("Lost ({0}) Bytes", eventParam1) );
			}
            else if (eventType == ASYNC_ENDED_STREAM)
            {
				do_append_to_report("Capture Ended \r\n");
			}
            else if (eventType == ASYNC_ABORT_STREAM)
            {
				// Runs on the GUI thread, where the button state it checks and changes belongs.
				do_stop_data_capture();
			}
		}

        private bool do_append_to_report(String strLine, bool isNewLine = true )
        {
            // Each new line begins with CRLF and a timestamp in the form "HH.mm.ss.fff : ";
            // passing false appends to the current line instead.
            if (isNewLine)
            {
                ReportMemo.AppendText("\r\n");
                ReportMemo.AppendText(DateTime.Now.ToString("HH.mm.ss.fff : "));
            }

            ReportMemo.AppendText( strLine );
            return isNewLine;
        }

        private bool do_accept_device(uint deviceIndex)
        {
            // The index is stored before any check, so a rejected device still becomes the index
            // that later calls use.
            WorkUnit.mDIX = deviceIndex;

            uint deviceID = 0;
            String description = "";
            uint aretVal = AIOUSB.QueryDeviceInfo(WorkUnit.mDIX, out deviceID, out description);

            bool isCompatible = true;
            // Masking with 0xFEFF clears bit 8, so IDs 0x81xx map onto the 0x80xx cases: 0x8145
            // becomes 0x8045 and gives 64 channels. The dialog's accepted IDs, 0x8140–0x815D and
            // 0x815F, all fall within these cases.
            switch (deviceID & 0xFEFF)
            {
                case 0x8040: case 0x8041: case 0x8042: case 0x8043: case 0x8044: case 0x805F:
                    ADChannels = 16; break;
                case 0x8045: case 0x8046: case 0x8047: case 0x8048: case 0x8049:
                    ADChannels = 64; break;
                case 0x804A: case 0x804B: case 0x804C: case 0x804D: case 0x804E:
                    ADChannels = 32; break;
                case 0x804F: case 0x8050: case 0x8051: case 0x8052: case 0x8053:
                    ADChannels = 64; break;
                case 0x8054: case 0x8055: case 0x8056: case 0x8057: case 0x8058:
                    ADChannels = 96; break;
                case 0x8059: case 0x805A: case 0x805B: case 0x805C: case 0x805D:
                    ADChannels = 128; break;
                default: isCompatible = false; break; // ... catch all default ...
            }

            // An unknown ID leaves ADChannels at its previous value, but the device is refused.
            if ((aretVal != 0) || !isCompatible)
            {
                return false; // device switched had error or incompatible
            }

            // set device configuration
            aretVal = AIOUSB.ADC_SetConfig(WorkUnit.mDIX, WorkUnit.mConfig);
            if (aretVal != 0)
            {
                String strMsg = String.Format("ADC_SetConfig({0:X},_) \r\n\n", WorkUnit.mDIX);
                do_append_to_report("Error=" + aretVal + " --- FAILED! " + strMsg);
                return false;
            }
            else
            { // OK
                String strMsg = String.Format("ADC_SetConfig({0:X},_) \r\n\n", WorkUnit.mDIX);
                do_append_to_report("OK!   " + strMsg);
            }
            return true;
        }

        private bool do_stop_data_capture()
        {
            // Guards against repeated abort events: only the first one while Stop is enabled does
            // anything.
            if (!btnStop.Enabled)
                return false;

            // The log is closed first so callbacks still arriving find no file and return without
            // writing.
            WorkUnit.CloseLog();
            do_append_to_report("Stopping...");

            // End the continuous acquisition
            uint   dwIOStatus = 0;
            uint   aretVal = AIOUSB.ADC_BulkContinuousEnd(WorkUnit.mDIX, out dwIOStatus);
            // Three outcomes are reported: both codes zero, an I/O status error only, or a failed
            // end call.
            if ((aretVal == 0) && (dwIOStatus==0))
                do_append_to_report("Acquisition ended OK!");
            else if (aretVal == 0)
                do_append_to_report("Acquisition ended with IOStatus error " + dwIOStatus);
            else
                do_append_to_report("Ending acquisition with EndStatus error " + aretVal);
            
            // Done UI updates
            btnStop.Enabled = false;
            btnDetect.Enabled = true;
            btnCapture.Enabled = true; btnCapture.Focus();

            return true;
        }

        private bool do_start_data_capture()
        {
            if (!btnCapture.Enabled)
                return false;

            // Check DeviceID is valid?
            uint deviceID = 0;
            String description = "";
            // The product ID read here also becomes part of the log file name.
            uint aretVal = AIOUSB.QueryDeviceInfo(WorkUnit.mDIX, out deviceID, out description);
            if (aretVal != 0)
            {
                String strMsg = String.Format("QueryDeviceInfo({0:X},_,_) \r\n\n", WorkUnit.mDIX);
                do_append_to_report("Error=" + aretVal + " --- FAILED! " + strMsg);
                return false;
            }

            // Setup/Init device configuration - 
            { // Stop Cntr-1 clock before configuring
                double freqHz = 0; // 0Hz means Stop first if already Cntr1 was running
                aretVal = AIOUSB.CTR_StartOutputFreq(WorkUnit.mDIX, 0, ref freqHz);
                // A failure here returns before any log file is created.
                if (aretVal != 0)
                {
                    String strMsg = String.Format("CTR_StartOutputFreq({0:X},0,Hz) \r\n\n", WorkUnit.mDIX);
                    do_append_to_report("Error=" + aretVal + " --- FAILED! " + strMsg);
                    return false;
                }
    
                // scan all channels
                WorkUnit.mNumChannels = ADChannels; // the channels you want are enabled
                byte endChannel = (byte)(WorkUnit.mNumChannels - 1);
                byte startChannel = 0 & 15;
                // StartStopCh takes the end channel's low nibble in its upper half and the start
                // channel in its lower half; StartStopChEx takes the end channel's high nibble.
                // With 16 channels, end 15 gives 0xF0 and 0x00; with 64, end 63 gives 0xF0 and
                // 0x30.
                WorkUnit.mConfig.StartStopCh = (byte)((endChannel << 4) | (startChannel & 15));
                WorkUnit.mConfig.StartStopChEx = (byte)((endChannel & 0xF0) | (startChannel >> 4));
                
                // set device configuration
                aretVal = AIOUSB.ADC_SetConfig(WorkUnit.mDIX, WorkUnit.mConfig);
                if (aretVal != 0)
                {
                    String strMsg = String.Format("ADC_SetConfig({0:X},_) \r\n\n", WorkUnit.mDIX);
                    do_append_to_report("Error=" + aretVal + " --- FAILED! " + strMsg);
                    return false;
                }
                
                // Load calibration (call after ADC_SetConfig)
                { String calFileName = ":AUTO:";
                    // A calibration failure is only reported; the capture continues.
                    aretVal = AIOUSB.ADC_SetCal(WorkUnit.mDIX, calFileName);
                    if (aretVal != 0) 
                    {
                        String strMsg =  String.Format("ADC_SetCal({0:X},\"{1}\") \r\n\n", WorkUnit.mDIX, calFileName) ;
                        String strErr =  String.Format(
                                "Error=0x{0:X} ---- ", aretVal);
                        do_append_to_report(strErr + strMsg);
                    }
                }
            }

            { // Open new file if it does not already exist
                // Caps Lock on at capture start turns on per-chunk debug lines in the log and
                // gives the file an upper-case .CSV extension.
                WorkUnit.mIsLogDBG = Control.IsKeyLocked(Keys.CapsLock); 
                String newExt = (WorkUnit.mIsLogDBG) ? ".CSV" : ".csv";
                String tempTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                String newName = String.Format("PID={0:X4}_{1}{2}", deviceID, tempTime, newExt);
            
                // The log goes to the current directory as PID=<four hex
                // digits>_<yyyyMMdd_HHmmss>.csv; it is created with FileMode.Create, which
                // truncates a same-named file, then closed and reopened with FileMode.Open.
                WorkUnit.mLogPath = System.IO.Path.Combine(Environment.CurrentDirectory, newName);

                // create a new file - throw away creation & use open below
                WorkUnit.mLogFile = new System.IO.FileStream(WorkUnit.mLogPath, System.IO.FileMode.Create); 
                WorkUnit.CloseLog(); // sets mLogFile to null;

                // open the new, now existing file
                WorkUnit.mLogFile = new System.IO.FileStream(WorkUnit.mLogPath, System.IO.FileMode.Open);

                // write preamble: csv-text HEADER contains column header names: 
                WorkUnit.mLogText.Clear();
                WorkUnit.mLogText.Append("SCAN#,");
                for (uint i = 0; i < ADChannels; i++)
                {
                    // The header is SCAN# then ch00, ch01 and so on, one column per channel,
                    // ending with "_" and CRLF, matching the rows WorkUnit writes per scan.
                    WorkUnit.mLogText.Append(String.Format("ch{0:D02},", i));
                }
                WorkUnit.mLogText.Append("_\r\n");
                WorkUnit.WriteLog(WorkUnit.mLogText.ToString(), true);
                WorkUnit.mLogText.Clear();
           
                WorkUnit.mNextChannel = 0;
                WorkUnit.mNumSamples = 0;
                WorkUnit.mNumChunks = 0;
                // Scan numbering starts at 1, and the chunk and sample counters restart for each
                // capture.
                WorkUnit.mNumScans = 1;
            }
            
            // Start A2D bulk capture with callback
            uint dwTransferSize = 512; // 2 pages = 2*256 = 512
            // The 512-byte transfer holds 256 16-bit samples, matching
            // WorkUnit.NUM_SAMPLES_PER_CHUNK.
            uint dwXferCount = 64;
            uint dwUser = 0;
            aretVal = AIOUSB.ADC_BulkContinuousCallbackStart(
                        WorkUnit.mDIX, dwTransferSize, dwXferCount, dwUser, A2D_callback);
              //   Reference: Records may only be obtained in whole-page 
              //              quantities. For this reason all buffer sizes 
              //              in bytes must be a multiple of n*0x100. 
            
            if (aretVal != 0)
            {
                String strMsg = String.Format("ADC_BulkContinuousCallbackStart({0:X},,,) \r\n\n", WorkUnit.mDIX);
                do_append_to_report("Error=" + aretVal + " --- FAILED! " + strMsg);
                WorkUnit.CloseLog(); // close handle on failure to signal LOG/FILE ending    
                return false;
            }

            // Use Cntr-1 to pace A2D scanning
            {  double freqHz = WorkUnit.SAMPLING_FREQUENCY_HZ / ADChannels;
                // The 100 Hz constant is divided by the channel count: 16 channels gives 6.25 Hz,
                // 128 gives 0.78125 Hz. The counter is started only after the bulk stream is
                // running; if either start fails the log is closed and the buttons stay as they
                // were.
                aretVal = AIOUSB.CTR_StartOutputFreq(WorkUnit.mDIX, 0, ref freqHz);
                if (aretVal != 0)
                {
                    String strMsg = String.Format("CTR_StartOutputFreq({0:X},,) \r\n\n", WorkUnit.mDIX);
                    do_append_to_report("Error=" + aretVal + " --- FAILED! " + strMsg);
                    WorkUnit.CloseLog(); // close handle on failure to signal LOG/FILE ending
                    return false;
                }
            }

            // note good start
            do_append_to_report(String.Format("Started LOG ({0})", WorkUnit.mLogPath));

            // Done UI updates
            btnCapture.Enabled = false;
            // While capturing only Stop and Exit remain usable.
            btnDetect.Enabled = false;
            btnStop.Enabled = true;
            btnStop.Focus();
            return true;
        }

		#region Windows Form support defs
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.toolTip1 = new ToolTip(this.components);
            this.ControlPanel = new Panel();
            this.btnDetect = new Button();
            this.btnCapture = new Button();
            this.btnStop = new Button();
            this.btnExit = new Button();
            this.ReportMemo = new TextBox();
            this.ControlPanel.SuspendLayout();
            this.SuspendLayout();

            // ControlPanel
            this.ControlPanel.BackColor = SystemColors.ControlLight;
            this.ControlPanel.BorderStyle = BorderStyle.FixedSingle;
            this.ControlPanel.Controls.Add(this.btnDetect);
            this.ControlPanel.Controls.Add(this.btnCapture);
            this.ControlPanel.Controls.Add(this.btnStop);
            this.ControlPanel.Controls.Add(this.btnExit);
            this.ControlPanel.Location = new System.Drawing.Point(0, 0);
            this.ControlPanel.Name = "ControlPanel";
            this.ControlPanel.Size = new System.Drawing.Size(82, 411);
            this.ControlPanel.TabIndex = 0;
            this.ControlPanel.Dock = DockStyle.Left;

            // btnDetect
            this.btnDetect.BackColor = SystemColors.ButtonFace;
            this.btnDetect.Location = new System.Drawing.Point(5, 11);
            this.btnDetect.Name = "btnDetect";
            this.btnDetect.Size = new System.Drawing.Size(70, 25);
            this.btnDetect.TabIndex = 0;
            this.btnDetect.Text = "Detect ...";
            this.btnDetect.UseVisualStyleBackColor = false;
            this.btnDetect.Click += new System.EventHandler(this.btnDetect_Click);

            // btnCapture
            this.btnCapture.BackColor = SystemColors.ButtonFace;
            this.btnCapture.Location = new System.Drawing.Point(5, 47);
            this.btnCapture.Name = "btnCapture";
            this.btnCapture.Size = new System.Drawing.Size(70, 25);
            this.btnCapture.TabIndex = 1;
            this.btnCapture.Text = "Capture";
            this.btnCapture.UseVisualStyleBackColor = false;
            this.btnCapture.Click += new System.EventHandler(this.btnCapture_Click);

            // btnStop
            this.btnStop.BackColor = SystemColors.ButtonFace; 
            this.btnStop.Location = new System.Drawing.Point(5, 83);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(70, 25);
            this.btnStop.TabIndex = 2;
            this.btnStop.Text = "Stop";
            this.btnStop.UseVisualStyleBackColor = false;
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);

            // btnExit
            this.btnExit.BackColor = SystemColors.ButtonFace;
            this.btnExit.Location = new System.Drawing.Point(5, 120);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(70, 25);
            this.btnExit.TabIndex = 3;
            this.btnExit.Text = "Exit";
            this.btnExit.UseVisualStyleBackColor = false;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);

            // ReportMemo
            this.ReportMemo.BackColor = System.Drawing.Color.PaleTurquoise;
            this.ReportMemo.BorderStyle = BorderStyle.FixedSingle;
            this.ReportMemo.Location = new System.Drawing.Point(82, 0);
            this.ReportMemo.Multiline = true;
            this.ReportMemo.Name = "ReportMemo";
            this.ReportMemo.ScrollBars = ScrollBars.Vertical;
            this.ReportMemo.Size = new System.Drawing.Size(802, 411);
            this.ReportMemo.TabIndex = 2;
            this.ReportMemo.ForeColor = System.Drawing.Color.Black;
            this.ReportMemo.Font = new System.Drawing.Font("Consolas", 9.0F, System.Drawing.FontStyle.Regular,
                                                     System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.ReportMemo.Dock = DockStyle.Fill;

            // mainForm
            this.AutoScroll = true;
            this.BackColor = SystemColors.ButtonFace;
            this.ClientSize = new Size(884, 411);
            this.Controls.Add(this.ReportMemo);
            this.Controls.Add(this.ControlPanel);
            this.Font = new Font("Microsoft Sans Serif", 8F);
            this.Location = new System.Drawing.Point(415, 156);
            this.Name = "TMainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Continuous A/D Logger";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TMainForm_FormClosing);
            this.Load += new System.EventHandler(this.TMainForm_FormLoad);
            this.ControlPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }


	    public  const uint WM_USER = 0x400;
		/// <summary>
		/// Channel count set by do_accept_device to 16, 32, 64, 96 or 128; it sizes the CSV header,
		/// the scanned channel range and the counter rate.
		/// </summary>
		private uint ADChannels;

        public delegate void Safe_GUI_Updater( Object[] eventArgs );
        /// <summary>
        /// Posted from WorkUnit's callback with the running sample and scan totals; the other codes
        /// report a bad chunk size, the end of the stream, and a stop request.
        /// </summary>
        public const uint ASYNC_RCVD_SAMPLES = WM_USER + 0x100;
        public const uint ASYNC_LOST_SAMPLES = WM_USER + 0x101;
        public const uint ASYNC_ENDED_STREAM = WM_USER + 0x102;
        public const uint ASYNC_ABORT_STREAM = WM_USER + 0x103;
        AIOUSB.ADCallback A2D_callback = null;  
        public Panel ControlPanel;
        public Button btnCapture;
        public Button btnStop;
        private ToolTip toolTip1;
        private IContainer components;
        public TextBox ReportMemo;
        public Button btnDetect;
        public Button btnExit;

		#endregion // Windows Form

    }
}
