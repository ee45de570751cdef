/*
 * Lists the device slots 0 to 7 reported by the AIOUSB driver, one row per slot in slot order, and
 * records which slots hold a supported product ID. The list is filled when the form loads and
 * again on each Detect click. Select accepts a row only if its slot was flagged, stores the slot
 * as the device index, and closes the dialog with OK so the caller can read DeviceIndex.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AIOUSB_API;
using AppContLog;

namespace DetectForm
{
    /// <summary> User can scan USB for devices, and we'll list them, flagging unsupported device types
    /// as ignored. If the user selects a compatible device and clicks Select, its index is
    /// returned to the parent.</summary>
    public class TDetectForm : Form
    {
        public TDetectForm()
            : base()
        {
            //
            // Required by the Windows Form Designer
            //
            this.InitializeComponent();
        }

        private void TDetectForm_FormLoad(Object sender, EventArgs evarg)
        {
            try
            {
                // List the attached devices
                UpdateDeviceList();
            }
            catch (System.Exception ex)
            {
                // A failed scan at load is only written to the console; the form still opens with
                // whatever rows were added before the failure.
                System.Console.WriteLine(ex.Message);
            }
        }

        // UI handlers 
        private void btnSelect_Click(Object sender, EventArgs evarg)
        {
            int textIndex = DeviceList.SelectedIndex;
            // Row position equals slot number because UpdateDeviceList adds exactly one row per
            // slot 0–7, so the flag array can be indexed by the selected row; -1 means nothing is
            // selected.
            if ((textIndex < 0) || !mDeviceExists[textIndex])
            { // not allowed...
                Console.Beep();
                return;
            }

            mDeviceIndexNow = (uint)textIndex; // is set, can be read via property
            DialogResult = DialogResult.OK; // return indication that we made a choice             
            this.Close(); // close to parent so it can read device index
        }

        private void btnDetect_Click(Object sender, EventArgs evarg)
        {
            UpdateDeviceList();
        }

        // Provide currently selected index as a property for reading
        public uint DeviceIndex { get { return mDeviceIndexNow; } }

        public uint UpdateDeviceList()
        {
            // Each set bit in the mask marks an occupied slot: a mask of 0x05 means devices at
            // slots 0 and 2.
            uint deviceMask      = AIOUSB.GetDevices();
            uint goodDeviceCount = 0;
            DeviceList.Items.Clear();
            for(uint deviceIndex= 0; deviceIndex<=7; deviceIndex++)
            {
                // Cleared on every pass so a slot that has become empty or unsupported since the
                // last scan can no longer be selected.
                mDeviceExists[deviceIndex] = false;
                if ((deviceMask & (1 << (int)deviceIndex)) == 0)
                    DeviceList.Items.Add(String.Format("#{0}  (no-device)", deviceIndex));
                else
                {   // ck == acceptable for us
                    uint deviceID = 0;
                    String description = "?";
                    AIOUSB.QueryDeviceInfo(deviceIndex, out deviceID, out description);
                    // Supported product IDs are 0x8140 through 0x815D plus 0x815F; any other
                    // present device is listed with "ignored" and stays unselectable.
                    bool isOK = (((deviceID >= 0x8140) && (deviceID <= 0x815D)) || 
                                 (deviceID == 0x815F)    );

                    if (isOK)
                    { // all is good
                        mDeviceExists[deviceIndex]=true;
                        goodDeviceCount++;
                        description = description + String.Format("  uPID={0:X4}", deviceID);
                    }
                    else
                    { // not supported
                        description = description + String.Format("  uPID={0:X4}  ignored", deviceID);
                    }
                    string str = String.Format("#{0}  {1}", deviceIndex, description);
                    DeviceList.Items.Add(str);
                }
            }
            
            // how are we doing 
            if (goodDeviceCount > 0)
            { 
                DeviceList.SelectedIndex = 0;
                StatusMemo.Text="Select the device you want to work with and click Go.";
            }
            else
            {
                StatusMemo.Text="No compatible devices found; your device may not be installed, or may not be installed properly. Click Redetect to check again.";
            }

            // The count of supported devices found; zero leaves the prompt to redetect in the
            // status box.
            return goodDeviceCount;
        }
        
        // Data ...
        private bool[] mDeviceExists = new bool[8];
        /// <summary>
        /// Set only when Select accepts a row; stays 0 otherwise.
        /// </summary>
        private uint mDeviceIndexNow;

        #region Data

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
            this.Panel1 = new Panel();
            this.GoButton = new Button();
            this.DetectButton = new Button();
            this.StatusMemo = new TextBox();
            this.DeviceList = new ListBox();
            this.Panel1.SuspendLayout();
            this.SuspendLayout();

            // 
            // Panel1
            // 
            this.Panel1.BackColor = SystemColors.ControlLight;
            this.Panel1.BorderStyle = BorderStyle.FixedSingle;
            this.Panel1.Controls.Add(this.GoButton);
            this.Panel1.Controls.Add(this.DetectButton);
            this.Panel1.Dock = DockStyle.Right;
            this.Panel1.Location = new System.Drawing.Point(337, 0);
            this.Panel1.Name = "Panel1";
            this.Panel1.Size = new System.Drawing.Size(100, 164);
            this.Panel1.TabIndex = 0;

            // 
            // GoButton
            // 
            this.GoButton.BackColor = SystemColors.ButtonFace;
            this.GoButton.Location = new System.Drawing.Point(4, 8);
            this.GoButton.Name = "GoButton";
            this.GoButton.Size = new System.Drawing.Size(90, 25);
            this.GoButton.TabIndex = 0;
            this.GoButton.Text = "Select Device";
            this.GoButton.UseVisualStyleBackColor = false;
            this.GoButton.Click += new System.EventHandler(this.btnSelect_Click);
            // 
            // DetectButton
            // 
            this.DetectButton.BackColor = SystemColors.ButtonFace;
            this.DetectButton.Location = new System.Drawing.Point(4, 40);
            this.DetectButton.Name = "DetectButton";
            this.DetectButton.Size = new System.Drawing.Size(90, 25);
            this.DetectButton.TabIndex = 1;
            this.DetectButton.Text = "Detect Devices";
            this.DetectButton.UseVisualStyleBackColor = false;
            this.DetectButton.Click += new System.EventHandler(this.btnDetect_Click);

            // 
            // StatusMemo
            // 
            this.StatusMemo.BackColor = System.Drawing.Color.Beige;
            this.StatusMemo.BorderStyle = BorderStyle.FixedSingle;
            this.StatusMemo.Dock = DockStyle.Bottom;
            this.StatusMemo.Location = new System.Drawing.Point(0, 164);
            this.StatusMemo.Multiline = true;
            this.StatusMemo.Name = "StatusMemo";
            this.StatusMemo.ScrollBars = ScrollBars.Vertical;
            this.StatusMemo.Size = new System.Drawing.Size(437, 57);
            this.StatusMemo.TabIndex = 2;

            // 
            // DeviceList
            // 
            this.DeviceList.BorderStyle = BorderStyle.FixedSingle;
            this.DeviceList.Dock = DockStyle.Fill;
            this.DeviceList.Font = new System.Drawing.Font("Consolas", 9.0F, System.Drawing.FontStyle.Regular, 
                                                     System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.DeviceList.ItemHeight = 14;
            this.DeviceList.Location = new System.Drawing.Point(0, 0);
            this.DeviceList.Name = "DeviceList";
            this.DeviceList.Size = new System.Drawing.Size(337, 164);
            this.DeviceList.TabIndex = 3;

            // 
            // DetectFrm
            // 
            this.AutoScroll = true;
            this.BackColor = SystemColors.ButtonFace;
            this.ClientSize = new System.Drawing.Size(437, 221);
            this.Controls.Add(this.DeviceList);
            this.Controls.Add(this.Panel1);
            this.Controls.Add(this.StatusMemo);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F);
            this.Location = new System.Drawing.Point(314, 99);
            this.Name = "TDetectForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "USB Device Selection";

            this.Load += new System.EventHandler(this.TDetectForm_FormLoad);
            
            this.Panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
        public Panel Panel1;
        public Button GoButton;
        public Button DetectButton;
        public TextBox StatusMemo;
        private ToolTip toolTip1;
        private IContainer components;
        public ListBox DeviceList;
    }
}
