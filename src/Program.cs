/*
 * Starts the program in one of three modes chosen from the command line: as a Windows service
 * running the backend server, as a windowless background process doing the same, or as the
 * WinForms dashboard. Both server modes load AppConfig and call BackendServer.Start, and the
 * service stops the server on stop or shutdown. Any exception escaping Main is appended to a log
 * file beside the executable.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ServiceProcess;

namespace QuaraRen
{
    internal static class Program
    {
        public const string SERVICE_NAME = "CyleRiaService";
        public const string DISPLAY_NAME = "WeltaVel SQL Server API Service";

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Check if started by Windows Service manager
                bool isService = false;
                bool isSilent = false;
                // --service or -s ends the scan at once and wins over any silent flag; --silent,
                // --background and -b only set isSilent, and other arguments are ignored.
                foreach (string arg in args)
                {
                    if (arg.Equals("--service", StringComparison.OrdinalIgnoreCase) || arg.Equals("-s", StringComparison.OrdinalIgnoreCase))
                    {
                        isService = true;
                        break;
                    }
                    if (arg.Equals("--silent", StringComparison.OrdinalIgnoreCase) || arg.Equals("--background", StringComparison.OrdinalIgnoreCase) || arg.Equals("-b", StringComparison.OrdinalIgnoreCase))
                        isSilent = true;
                }

                if (isService)
                {
                    // Start as Windows Service
                    ServiceBase[] servicesToRun = new ServiceBase[] { new WeltaVelWindowsService() };
                    // ServiceBase.Run blocks until the service control manager stops the service,
                    // so Main returns only then.
                    ServiceBase.Run(servicesToRun);
                    return;
                }

                // Standard user application
                if (isSilent)
                {
                    // Start silently in background (e.g. from Windows Run registry entry)
                    AppConfig config = AppConfig.Load();
                    BackendServer.Start(config);
                    Log("Silent background server running.");
                    // Keep application alive without showing window
                    new System.Threading.ManualResetEvent(false).WaitOne();
                }
                else
                {
                    // Standard WinForms Dashboard
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // The dashboard always opens visible here; Application.Run returns when the
                    // form closes, and Main then ends.
                    Application.Run(new MainForm(false));
                }
            }
            catch (Exception ex)
            {
                Log("FATAL ERROR: " + ex.ToString());
            }
        }

        public static void Log(string msg)
        {
            try
            {
                string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cyleria.log");
                // Timestamps use local time, and a failed write is swallowed so logging never
                // throws into callers, including the catch in Main.
                File.AppendAllText(logFile, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + msg + "\r\n");
            }
            catch { }
        }
    }

    // Application context that creates the main form and shows it unless started silently.
    public class WeltaVelAppContext : ApplicationContext
    {
        private MainForm _form;

        /// <summary>
        /// The base constructor gets no form, so closing this form does not by itself end a message
        /// loop run with this context.
        /// </summary>
        public WeltaVelAppContext(bool startSilent)
        {
            _form = new MainForm(startSilent);
            if (!startSilent)
            {
                _form.Show();
            }
        }
    }

    public class WeltaVelWindowsService : ServiceBase
    {
        public WeltaVelWindowsService()
        {
            ServiceName = Program.SERVICE_NAME;
            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = false;
            // AutoLog makes ServiceBase record start and stop in the Windows Application event
            // log, in addition to the Program.Log entries.
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            AppConfig config = AppConfig.Load();
            BackendServer.Start(config);
            Program.Log("Windows Service started.");
        }

        protected override void OnStop()
        {
            BackendServer.Stop();
            Program.Log("Windows Service stopped.");
        }

        /// <summary>
        /// Stops the server as OnStop does but writes no log entry.
        /// </summary>
        protected override void OnShutdown()
        {
            BackendServer.Stop();
        }
    }
}
