using System;
using System.IO;
using System.ServiceProcess;
using System.Diagnostics;
using System.Management;
using System.Threading;

namespace TelbeLio
{
    public partial class Service1 : ServiceBase
    {
        private static Process _waProcess;
        private readonly string _waCommand;
        private static string _pathWA;
        private static string _currentPath;
        private static int _port;
        private static int _npmProcessId;
        private static bool isClosed;
        public Service1()
        {
            InitializeComponent();
            _waCommand = "npm run win-start";
        }

        protected override void OnStart(string[] args)
        {
            // The args passed to OnStart are replaced by the process command line, so the port
            // comes from the arguments the service executable was launched with, not from start
            // parameters given at service start.
            args = Environment.GetCommandLineArgs();
            _currentPath = AppDomain.CurrentDomain.BaseDirectory;
            _port = 3125;
            WriteToFile("PathWhatsappJs Args, " + string.Join(", ", args), LogStatus.Information);
            // Every argument that parses as an integer overwrites the port, so the last numeric
            // argument wins; with none, 3125 is kept.
            foreach (var arg in args)
            {
                int portTemp;
                if (int.TryParse(arg, out portTemp))
                {
                    _port = portTemp;
                }
            }
            if (!string.IsNullOrEmpty(_currentPath) && Directory.Exists(_currentPath) == true)
            {
                _pathWA = _currentPath;
                _waProcess = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c " + _waCommand,
                        WorkingDirectory = _pathWA,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                // PORT and WEBHOOK are set on the shared StartInfo, so the restart in the Exited
                // handler reuses the same values.
                _waProcess.StartInfo.Environment["PORT"] = _port.ToString();
                _waProcess.StartInfo.Environment["WEBHOOK"] = "http://localhost:" + _port.ToString() + "/php-simple/webhook.php";
                WriteToFile("PathWhatsappJs Exist, path=" + _currentPath, LogStatus.Information);
            }
            else
            {
                WriteToFile("PathWhatsappJs not exist, path=" + _currentPath, LogStatus.Error);
            }

            if (_waProcess != null)
            {
                _waProcess.EnableRaisingEvents = true;
                // Restarts on every exit, including a crash right after starting, after a pause so
                // that an app that exits at once is not restarted in a busy loop.
                _waProcess.Exited += new EventHandler((object sender, EventArgs eventArgs) =>
                {
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                    // Set by OnStop so that the exit caused by killing the process there does not
                    // trigger a restart.
                    if (isClosed)
                        return;

                    //RESTART ON EXITED
                    WriteToFile("Restarting service", LogStatus.Information);
                    try
                    {
                        // Leftover node processes are cleared first; the process has already
                        // exited here, so Kill may throw, and the empty catch keeps that from
                        // skipping the restart.
                        StopNode();
                        _waProcess.Kill();
                    }
                    catch (Exception)
                    {

                    }
                    _waProcess.Start();
                    // Recorded so StopNode can tell the node processes started under it.
                    _npmProcessId = _waProcess.Id;
                    WriteToFile(string.Format("Service Running on port: {0}", _port), LogStatus.Information);

                });

                _waProcess.Start();
                _npmProcessId = _waProcess.Id;
                WriteToFile(string.Format("Running on port: {0}", _port), LogStatus.Information);
            }
            else
            {
                WriteToFile("Failed Running _waProcess is null", LogStatus.Information);
                // With no working directory there is nothing to supervise, so the service stops
                // itself.
                Stop();
            }
        }
        private void StopNode()
        {
            try
            {
                // Kills the node processes started by this service; node programs that others
                // started are left running.
                Process[] procs = Process.GetProcessesByName("node");
                foreach (Process proc in procs)
                {
                    try
                    {
                        if (StartedHere(proc.Id))
                        {
                            // Killing cmd.exe alone does not end the node children npm started, so
                            // they are killed here.
                            proc.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteToFile("Error Stopping Node " + ex.Message, LogStatus.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToFile("Error Stopping Node " + ex.Message, LogStatus.Error);
            }
        }
        // True when the recorded cmd.exe or this service is among the process's ancestors. A child
        // of an exited cmd.exe keeps its id as parent on Windows; on Linux it passes to the first
        // process of its PID namespace, which is this service when it runs in a namespace of its own.
        private static bool StartedHere(int id)
        {
            int serviceId = Process.GetCurrentProcess().Id;
            // Bounded, as on Windows a reused id can make the parents run in a circle.
            for (int depth = 0; id > 0 && depth < 64; depth++)
            {
                if (id == _npmProcessId || id == serviceId)
                    return true;
                id = Environment.OSVersion.Platform == PlatformID.Unix ? UnixParentId(id) : WindowsParentId(id);
            }
            return false;
        }

        private static int UnixParentId(int id)
        {
            // /proc/<id>/stat reads "id (name) state parent ..."; the name may hold spaces.
            string stat = File.ReadAllText("/proc/" + id + "/stat");
            return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
        }

        private static int WindowsParentId(int id)
        {
            using (ManagementObject process = new ManagementObject("Win32_Process.Handle='" + id + "'"))
            {
                return Convert.ToInt32(process["ParentProcessId"]);
            }
        }

        protected override void OnStop()
        {
            isClosed = true;

            if (_waProcess != null)
            {
                if (!_waProcess.HasExited)
                {
                    _waProcess.Kill();
                    StopNode();
                    WriteToFile("Process stopped", LogStatus.Information);
                }
                else
                {
                    WriteToFile("_waProcess alreaady stopped", LogStatus.Information);
                }

            }
            else
            {
                WriteToFile("Can't stop process _waProcess is null", LogStatus.Information);
            }

        }

        public void WriteToFile(string Message, LogStatus status = LogStatus.Information)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // The date format follows the current culture; slashes are replaced because they
            // cannot appear in a file name, giving one log file per day.
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
            String msgToFile = @"[" + status.ToString() + @"] " + DateTime.Now.ToString("g") + " " + Message;

            // File.AppendText also creates a missing file, so both branches produce the same
            // result.
            if (!File.Exists(filepath))
            {
                // Create a file to write to.   
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine(msgToFile);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(msgToFile);
                }
            }
        }

        public enum LogStatus
        {
            Varbose,
            Information,
            Warning,
            Error
        }
    }
}
