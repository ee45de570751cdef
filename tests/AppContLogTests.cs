/*
 * Tests the ContLog forms, WorkUnit's capture logic and the AIOUSB wrapper against a board list
 * set through an environment variable. Form tests post their body through OnUi to one STA thread
 * and block until it ends, and any failure is rethrown on the test thread. The body owns that
 * thread, so it advances the forms itself: Pump runs the message loop until a condition holds, and
 * WhenShown timers act on modal dialogs that would otherwise block it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using AIOUSB_API;
using DetectForm;
using MainForm;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppContLog.Tests
{
    public class AppContLogTests
    {
        // Every form of every test lives on this one thread, which pumps their messages.
        static readonly BlockingCollection<Action> mUiWork = new BlockingCollection<Action>();

        /// <summary>
        /// Starts, once, the thread that runs queued actions in order; it is background because the
        /// consuming loop never ends, and STA because Windows Forms needs it.
        /// </summary>
        static AppContLogTests()
        {
            Thread ui = new Thread(() => { foreach (Action work in mUiWork.GetConsumingEnumerable()) work(); });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        /// <summary>
        /// Blocks the test until body has run on the UI thread; ExceptionDispatchInfo rethrows a
        /// caught failure with its original stack trace.
        /// </summary>
        static void OnUi(Action body)
        {
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            mUiWork.Add(() =>
            {
                try { body(); }
                catch (Exception ex) { error = ex; }
                // Closing forms on success too keeps windows from lingering into the next test;
                // ToArray copies the list because closing changes OpenForms during the walk.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Close(); // after a failure
                Application.DoEvents();
                done.Set();
            });
            done.Wait();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Form events only run while this pumps, since the body holds the UI thread; it checks
        /// every 10 ms up to the limit, and a final check counts a condition met at the deadline.
        /// </summary>
        static bool Pump(Func<bool> until, int milliseconds = 8000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return until();
        }

        // Acts, from a timer of the modal loop, on the first visible form that fits.
        static IDisposable WhenShown(Func<Form, bool> fits, Action<Form> act)
        {
            // A Windows Forms timer ticks through whatever message loop runs on its thread,
            // including a modal ShowDialog loop the body is stuck in.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && fits(f));
                if (form == null || !timer.Enabled) return;
                // Stopping before act keeps a nested loop started by act, such as a click opening
                // a dialog, from re-entering this handler.
                timer.Stop();
                act(form);
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// The setting lists board IDs by device index: "8140,,8003" leaves index 1 empty, and "-"
        /// gives no compatible board; ClearDevices makes later wrapper calls see the new list.
        /// </summary>
        static void Devices(string setting)
        {
            Environment.SetEnvironmentVariable("AIOUSB_STUB_DEVICES", setting);
            AIOUSB.ClearDevices();
        }

        /// <summary>
        /// A detect dialog opened during startup runs modally inside this call, so any WhenShown
        /// must be set up first.
        /// </summary>
        static TMainForm StartMain(string setting)
        {
            Devices(setting);
            TMainForm form = new TMainForm();
            form.Show();
            return form;
        }

        /// <summary>
        /// The log file is created relative to the current directory, so a fresh one lets a test
        /// find its log as the only matching file.
        /// </summary>
        static string InTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            return dir;
        }

        // The logged rows of the stand-in's signal: channel c of scan s reads c * 256 + s % 256.
        static void AssertRows(string[] lines, int channels)
        {
            Assert.True(lines.Length > 1);
            for (int scan = 1; scan < lines.Length; scan++)
                Assert.Equal(scan + "#," + string.Concat(Enumerable.Range(0, channels).Select(c => (c * 256 + scan % 256) + ",")) + "_",
                             lines[scan]);
        }

        static void Chunk(uint flags, params short[] samples)
        {
            // Pinning keeps the address fixed while AD_Callback reads it; the byte count is twice
            // the sample count, so Chunk(0, 10, 11, 12, 20) passes 8 bytes.
            GCHandle pinned = GCHandle.Alloc(samples, GCHandleType.Pinned);
            WorkUnit.AD_Callback(pinned.AddrOfPinnedObject(), (uint)samples.Length * 2, flags, 0);
            pinned.Free();
        }

        [Fact]
        public void Start_AcceptsTheOnlyBoard_ElseOpensDetect()
        {
            // One 8140 is taken without a dialog; a lone 8003, listed as ignored, opens the detect
            // dialog, and closing it without Go leaves capture disabled.
            OnUi(() =>
            {
                TMainForm form = StartMain("8140");
                Assert.True(form.btnCapture.Enabled);
                Assert.False(form.btnStop.Enabled);
                Assert.Contains("Started App ContLog", form.ReportMemo.Text);
                Assert.Contains("OK!   ADC_SetConfig(FFFFFFFD,_)", form.ReportMemo.Text);
                form.Close();

                bool detectShown = false;
                WhenShown(f => f is TDetectForm, f => { detectShown = true; f.Close(); });
                form = StartMain("8003");
                Assert.True(detectShown);
                Assert.False(form.btnCapture.Enabled);
                form.Close();
            });
        }

        [Fact]
        public void Detect_ListsBoards_AndSelectsOnlyACompatibleOne()
        {
            OnUi(() =>
            {
                string[] rows = null;
                // 9 matches neither expected count, so the asserts fail if the handler never ran.
                uint good = 9, none = 9;
                string noneStatus = null;
                bool openAfterEmptyRow = false;
                WhenShown(f => f is TDetectForm, f =>
                {
                    TDetectForm dialog = (TDetectForm)f;
                    rows = dialog.DeviceList.Items.Cast<string>().ToArray();
                    good = dialog.UpdateDeviceList();
                    Devices("-");
                    none = dialog.UpdateDeviceList();
                    noneStatus = dialog.StatusMemo.Text;
                    // UpdateDeviceList returned the compatible count, 1 then 0; a compatible board
                    // is restored so that Go on row 0 succeeds after Go on the empty row 1 leaves
                    // the dialog open.
                    Devices("8140,,8003");
                    dialog.DetectButton.PerformClick();
                    dialog.DeviceList.SelectedIndex = 1;
                    dialog.GoButton.PerformClick();
                    openAfterEmptyRow = dialog.Visible && dialog.DialogResult != DialogResult.OK;
                    dialog.DeviceList.SelectedIndex = 0;
                    dialog.GoButton.PerformClick();
                });
                TMainForm form = StartMain("8140,,8003");
                Assert.Equal(8, rows.Length);
                Assert.Matches(@"^#0  \S.*  uPID=8140$", rows[0]);
                Assert.Equal("#1  (no-device)", rows[1]);
                Assert.Matches(@"^#2  \S.*  uPID=8003  ignored$", rows[2]);
                Assert.Equal(1u, good);
                Assert.Equal(0u, none);
                Assert.StartsWith("No compatible devices found", noneStatus);
                Assert.True(openAfterEmptyRow);
                Assert.True(form.btnCapture.Enabled);
                Assert.Contains("OK!   ADC_SetConfig(0,_)", form.ReportMemo.Text);
                form.Close();
            });
        }

        /// <summary>
        /// Runs once per board, with 16 and 64 channels; Single requires exactly one log named
        /// after the board.
        /// </summary>
        [Theory]
        [InlineData("8140", 16)]
        [InlineData("8145", 64)]
        public void CaptureAndStop_LogsEveryChannelOfEachScan(string board, int channels)
        {
            OnUi(() =>
            {
                string dir = InTempDir();
                TMainForm form = StartMain(board);
                form.btnCapture.PerformClick();
                Assert.Contains("Started LOG", form.ReportMemo.Text);
                // More than two scans are awaited so the file has rows; Stop completes later,
                // reported by "Capture Ended", hence the second Pump.
                Assert.True(Pump(() => WorkUnit.mNumScans > 2));
                form.btnStop.PerformClick();
                Assert.True(Pump(() => form.ReportMemo.Text.Contains("Capture Ended")));
                Assert.Contains("Acquisition ended OK!", form.ReportMemo.Text);
                Assert.True(form.btnCapture.Enabled);
                Assert.False(form.btnStop.Enabled);
                form.Close();

                string[] lines = File.ReadAllLines(Directory.GetFiles(dir, "PID=" + board + "_*.csv").Single());
                Assert.Equal("SCAN#," + string.Concat(Enumerable.Range(0, channels).Select(c => "ch" + c.ToString("D2") + ",")) + "_", lines[0]);
                AssertRows(lines, channels);
            });
        }

        [Fact]
        public void ExitWhileCapturing_EndsTheAcquisitionAndClosesTheLog()
        {
            OnUi(() =>
            {
                string dir = InTempDir();
                TMainForm form = StartMain("8140");
                form.btnCapture.PerformClick();
                Assert.True(Pump(() => WorkUnit.mNumScans > 1), form.ReportMemo.Text);
                form.btnExit.PerformClick();
                Pump(() => WorkUnit.mLogFile == null, 1000);
                Assert.False(form.Visible);
                Assert.Null(WorkUnit.mLogFile);
                uint ioStatus;
                Assert.NotEqual(0u, AIOUSB.ADC_BulkContinuousEnd(WorkUnit.mDIX, out ioStatus)); // none left running
                AssertRows(File.ReadAllLines(Directory.GetFiles(dir).Single()), 16);
            });
        }

        [Fact]
        public void Callback_JoinsSplitScans_DropsBadChunks_EndsAndFails()
        {
            OnUi(() =>
            {
                // mNextChannel carries the position across chunks: with three channels, 10, 11, 12
                // finish scan 1, 20 starts scan 2, and 21, 22 finish it.
                TMainForm form = StartMain("8140");
                string path = Path.Combine(InTempDir(), "log.csv");
                WorkUnit.mLogFile = new FileStream(path, FileMode.Create);
                WorkUnit.mLogText.Clear();
                WorkUnit.mNumChannels = 3;
                WorkUnit.mNextChannel = 0;
                WorkUnit.mNumScans = 1;
                Chunk(0, 10, 11, 12, 20);
                Chunk(0, 21, 22);
                // The empty chunk and the 258-sample chunk add no rows; the memo reports them as
                // Lost (0) and Lost (516) Bytes.
                Chunk(0);
                Chunk(0, new short[258]);
                // With mIsLogDBG set, a blank line and a timestamp line carrying the byte count
                // [6] and a chunk number equal to mNumChunks precede the row.
                WorkUnit.mIsLogDBG = true;
                Chunk(0, 30, 31, 32);
                WorkUnit.mIsLogDBG = false;
                uint chunks = WorkUnit.mNumChunks;
                // Flag 2 ends the capture and closes the log, so the later 40, 41, 42 chunk
                // neither writes nor counts.
                Chunk(2);
                Chunk(0, 40, 41, 42);
                Assert.Null(WorkUnit.mLogFile);
                Assert.Equal(chunks, WorkUnit.mNumChunks);
                Assert.Matches(@"^1#,10,11,12,_\r\n2#,20,21,22,_\r\n\r\n\d\d\.\d\d\.\d\d\.\d{3}  \[6\]  #" + chunks + @" \r\n3#,30,31,32,_\r\n$",
                               File.ReadAllText(path));
                Assert.True(Pump(() => form.ReportMemo.Text.Contains("Capture Ended")));
                Assert.Contains("Lost (0) Bytes", form.ReportMemo.Text);
                Assert.Contains("Lost (516) Bytes", form.ReportMemo.Text);

                WorkUnit.mLogFile = new FileStream(path, FileMode.Create);
                // A null pointer makes the callback fail inside; it writes EXCEPTION to the log
                // and closes it, and nothing escapes to the caller.
                WorkUnit.AD_Callback(IntPtr.Zero, 4, 0, 0);
                Assert.Null(WorkUnit.mLogFile);
                Assert.StartsWith("\r\nEXCEPTION \r\n", File.ReadAllText(path));
                form.Close();
            });
        }

        [Fact]
        public void EscapedException_IsReportedInTemp()
        {
            OnUi(() =>
            {
                Devices("8140");
                string dir = InTempDir();
                string box = null;
                TMainForm main = null;
                WhenShown(f => f is TMainForm, f =>
                {
                    main = (TMainForm)f;
                    WhenShown(b => !(b is TMainForm), b => { box = b.Text; b.Close(); });
                    // The directory is empty, so it deletes, and the capture click can no longer
                    // create its log file.
                    Directory.Delete(dir); // the log file cannot be created
                    main.btnCapture.PerformClick();
                });
                // The second of slack allows for file time resolution; the filter and latest-file
                // pick ignore older reports.
                DateTime since = DateTime.Now.AddSeconds(-1);
                typeof(TMainForm).Assembly.GetType("AppContLog.Program").GetMethod("Main").Invoke(null, new object[] { new string[0] });
                main.Close();
                Assert.Equal("FATAL EXCEPTION", box);
                Func<string> report = () => File.ReadAllText(new DirectoryInfo(Path.GetTempPath()).GetFiles("exception_*.TXT")
                                .Where(f => f.LastWriteTime >= since).OrderBy(f => f.LastWriteTime).Last().FullName);
                Assert.Contains("at MainForm.TMainForm.do_start_data_capture", report());

                Exception inner;
                try { throw new InvalidOperationException("inner"); } catch (Exception ex) { inner = ex; }
                // Checks the layout for nested exceptions: outer message, its trace, a !INNER
                // marker, then the inner trace naming this test; using stops the closing timer.
                using (WhenShown(b => true, b => b.Close()))
                    typeof(TMainForm).Assembly.GetType("AppContLog.Program").GetMethod("Report_Unhandled_Exception")
                        .Invoke(null, new object[] { new Exception("outer", inner) });
                Assert.Matches(@"^outer\r\n.*\r\n !INNER \r\n.*EscapedException_IsReportedInTemp", report());
            });
        }

        [Fact]
        public void Wrapper_EnumeratesBoards()
        {
            // 5 is binary 101: boards at indices 0 and 2 with index 1 empty, which is why querying
            // index 1 fails.
            Devices("8140,,8003");
            Assert.Equal(5u, AIOUSB.GetDevices());
            uint pid;
            string name;
            Assert.Equal(0u, AIOUSB.QueryDeviceInfo(2, out pid, out name));
            Assert.Equal(0x8003u, pid);
            Assert.Contains("8003", name);
            Assert.NotEqual(0u, AIOUSB.QueryDeviceInfo(1, out pid, out name));
            // diOnly fails while two boards exist and succeeds with one; diNone fails and diFirst
            // resolves to index 0.
            Assert.NotEqual(0u, AIOUSB.QueryDeviceInfo(AIOUSB.diOnly, out pid, out name));
            Assert.NotEqual(0u, AIOUSB.QueryDeviceInfo(AIOUSB.diNone, out pid, out name));
            Assert.Equal(0u, AIOUSB.QueryDeviceInfo(AIOUSB.diFirst, out pid, out name));
            Assert.Equal(0x8140u, pid);
            ulong serial0, serial2;
            AIOUSB.GetDeviceSerialNumber(0, out serial0);
            AIOUSB.GetDeviceSerialNumber(2, out serial2);
            Assert.NotEqual(serial0, serial2);
            Devices("8145");
            Assert.Equal(0u, AIOUSB.QueryDeviceInfo(AIOUSB.diOnly, out pid, out name));
            Assert.Equal(0x8145u, pid);
        }

        [Fact]
        public void Wrapper_ConfiguresTheScannedChannels()
        {
            Devices("8140");
            // ToBytes writes the range bytes (16 zeros by default), then the second, first and
            // third constructor arguments with StartStopCh before the third, then StartStopChEx.
            TUSBAI1616Config config = new TUSBAI1616Config(0x15, 1, 2);
            config.StartStopCh = 0x32; // channels 2 to 3
            config.StartStopChEx = 0;
            Assert.Equal(new byte[16].Concat(new byte[] { 1, 0x15, 0x32, 2, 0 }), TUSBAI1616Config.ToBytes(config));
            Assert.Equal(0u, AIOUSB.ADC_SetConfig(0, config));
            ushort[] data = new ushort[6];
            uint left;
            // 12 bytes are 6 samples, three scans of channels 2 and 3; scans count from 1, so
            // channel c of scan s reads c * 256 + s.
            Assert.Equal(0u, AIOUSB.ADC_BulkAcquire(0, 12, data));
            Assert.Equal(0u, AIOUSB.ADC_BulkPoll(0, out left));
            Assert.Equal(0u, left);
            Assert.Equal(new ushort[] { 2 * 256 + 1, 3 * 256 + 1, 2 * 256 + 2, 3 * 256 + 2, 2 * 256 + 3, 3 * 256 + 3 }, data);

            TUSBAI1616Config ranged = new TUSBAI1616Config(0x15, 1, 2, new byte[] { 7, 8 });
            Assert.Equal(new byte[] { 7, 8, 1, 0x15, 0, 2, 0 }, TUSBAI1616Config.ToBytes(ranged));
            Assert.NotEqual(0u, AIOUSB.ADC_SetConfig(0, ranged)); // too few bytes for the board
        }

        [Fact]
        public void Wrapper_LoadsCalibration()
        {
            Devices("8140");
            string calFile = Path.GetTempFileName();
            Assert.Equal(0u, AIOUSB.ADC_SetCal(0, ":AUTO:"));
            Assert.Equal(0u, AIOUSB.ADC_SetCal(0, calFile));
            File.Delete(calFile);
            Assert.NotEqual(0u, AIOUSB.ADC_SetCal(0, calFile));
            Assert.Equal(0u, AIOUSB.ADC_QueryCal(0));
            Assert.NotEqual(0u, AIOUSB.ADC_QueryCal(1));
        }

        [Fact]
        public void Wrapper_RunsAClockedStream()
        {
            Devices("8140");
            double hz = 3e6;
            // Hz comes back as the rate set, in both cases 1e7 divided by a whole number: 3e6
            // becomes 1e7 / 3 and 300 becomes 1e7 / 33333.
            Assert.Equal(0u, AIOUSB.CTR_StartOutputFreq(0, 0, ref hz));
            Assert.Equal(1e7 / 3, hz, 6);
            uint dataBytes = 0, endFlags = 0, context = 0;
            AIOUSB.ADCallback callback = (pData, numBytes, flags, ctx) =>
            {
                // Flags 0 carries data and any other value marks the end, delivered as 2; context
                // echoes the 7 passed at start.
                if (flags == 0) dataBytes += numBytes; else endFlags = flags;
                context = ctx;
            };
            hz = 300;
            Assert.Equal(0u, AIOUSB.ADC_BulkContinuousCallbackStartClocked(0, 512, 64, 7, callback, ref hz));
            Assert.Equal(1e7 / 33333, hz, 6);
            Assert.True(SpinWait.SpinUntil(() => dataBytes > 0, 5000));
            uint ioStatus;
            Assert.Equal(0u, AIOUSB.ADC_BulkContinuousEnd(0, out ioStatus));
            Assert.Equal(0u, ioStatus);
            Assert.Equal(2u, endFlags);
            Assert.Equal(7u, context);
            Assert.Equal(0u, dataBytes % 512);
            // Native code holds only a pointer to the delegate, so it stays reachable until the
            // stream has ended.
            GC.KeepAlive(callback);
        }

        [Fact]
        public void Wrapper_RefusesABlockSizeNotInPages()
        {
            Devices("8140");
            Assert.NotEqual(0u, AIOUSB.AIOUSB_SetStreamingBlockSize(0, 300));
            Assert.Equal(0u, AIOUSB.AIOUSB_SetStreamingBlockSize(0, 512));
        }
    }
}
