// Stand-in for Windows' service control manager, which can't be had here: Mono's own
// ServiceController throws NotImplementedException on Linux. Not the real one: it knows the
// services listed in services.txt beside the running program (lines name=exe, the exe relative to
// that folder), runs them under mono-service, and takes a service as running while the lock file
// <name>.lock beside its exe names a live process.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped,
        Running
    }

    public class ServiceController : IDisposable
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public static ServiceController[] GetServices()
        {
            return Services().Keys.Select(name => new ServiceController(name)).ToArray();
        }

        private static Dictionary<string, string> Services()
        {
            Dictionary<string, string> services = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(Path.Combine(Folder, "services.txt")))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    services[line.Substring(0, eq).Trim()] = Path.GetFullPath(Path.Combine(Folder, line.Substring(eq + 1).Trim()));
            }
            return services;
        }

        private string Exe
        {
            get
            {
                string exe;
                if (!Services().TryGetValue(ServiceName, out exe))
                    throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                return exe;
            }
        }

        private string LockFile
        {
            get { return Path.Combine(Path.GetDirectoryName(Exe), ServiceName + ".lock"); }
        }

        /// <summary>
        /// The pid in the lock file, while that process lives; else 0.
        /// </summary>
        private int Pid
        {
            get
            {
                int pid;
                string lockFile = LockFile;
                if (!File.Exists(lockFile) || !int.TryParse(File.ReadAllText(lockFile).Trim(), out pid))
                    return 0;
                try
                {
                    return Process.GetProcessById(pid).HasExited ? 0 : pid;
                }
                catch (ArgumentException)
                {
                    return 0;
                }
            }
        }

        public ServiceControllerStatus Status
        {
            get { return Pid == 0 ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running; }
        }

        /// <summary>
        /// Starts the service under mono-service and returns without waiting for it. A stale lock
        /// file would make mono-service refuse to start, so it goes first.
        /// </summary>
        public void Start()
        {
            if (Pid != 0)
                throw new InvalidOperationException("Cannot start service " + ServiceName + ": it is running.");
            string exe = Exe, lockFile = LockFile;
            File.Delete(lockFile);
            Process.Start(new ProcessStartInfo("mono-service", "-d:" + Path.GetDirectoryName(exe) + " -l:" + lockFile + " " + exe) { UseShellExecute = false }).WaitForExit();
        }

        /// <summary>
        /// Sends the service's process SIGTERM: mono-service runs OnStop and removes the lock file.
        /// </summary>
        public void Stop()
        {
            int pid = Pid;
            if (pid == 0)
                throw new InvalidOperationException("Cannot stop service " + ServiceName + ": it is not started.");
            Process.Start(new ProcessStartInfo("kill", pid.ToString()) { UseShellExecute = false }).WaitForExit();
        }

        public void Dispose()
        {
        }
    }
}
