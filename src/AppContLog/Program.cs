using System;
using System.Windows.Forms; 
using AppContLog;

namespace AppContLog
{
    /// <summary>
    /// Entry point; routes every unhandled exception to a text report in TEMP.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // These two calls must run before the first window is created, or
            // SetCompatibleTextRenderingDefault throws.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            try
            {
                // Add handler for .NET GUI thread exceptions --- OTHERWISE It's just MessageBox of error ... NOT SPECIFIC ERR INFO
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
                // With ThrowException mode, UI-thread exceptions propagate to the catch below
                // instead of the default dialog, so this handler may not be reached.
                Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(handle_GUI_Thread_Exceptions);
                
                // Add handler for Non-UI thread exceptions (various threads we don't control in GUI app)
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(handle_Non_GUI_Thread_Exceptions);

                // Start main form as if a single application
                Application.Run(new MainForm.TMainForm());
            }
            catch (Exception ex)
            {
                // Display (extended) message with the log filename
                Report_Unhandled_Exception(ex);
            }
        }

        /// <summary>
        /// Reports exceptions raised on the GUI thread.
        /// </summary>
        private static void handle_GUI_Thread_Exceptions(Object sender, System.Threading.ThreadExceptionEventArgs ev_args)
        {
            Report_Unhandled_Exception(ev_args.Exception);
        }

        /// <summary>
        /// ExceptionObject may be a non-Exception object, in which case this cast throws.
        /// </summary>
        private static void handle_Non_GUI_Thread_Exceptions(Object sender, UnhandledExceptionEventArgs ev_args)
        {
            Report_Unhandled_Exception((System.Exception)ev_args.ExceptionObject);
        }

        /// <summary>
        /// Writes message and stack trace to exception_yyyyMMdd_HHmmss.TXT in TEMP and shows the
        /// same text.
        /// </summary>
        public static void Report_Unhandled_Exception(System.Exception ex)
        {
            // Unhandled exception report: write message and stack trace to a text file in TEMP, then show it
            string  timeStamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string  logText  = ex.Message + "\r\n" + ex.StackTrace;
            string  path = System.IO.Path.Combine (System.IO.Path.GetTempPath(), "exception_" + timeStamp + ".TXT"); 
            System.IO.StreamWriter log;
            log = new System.IO.StreamWriter( path );
            log.Write(logText);
            if (ex.InnerException != null)
            {
                // Only the inner exception's stack trace is written, not its message.
                log.Write( "\r\n !INNER \r\n" + ex.InnerException.StackTrace );
            }
            log.Close();
            // Blocks until dismissed; the file is already closed by then.
            System.Windows.Forms.MessageBox.Show( "LOGGED: " + path + "\r\n\n" + logText, "FATAL EXCEPTION");
        }
    }
}
