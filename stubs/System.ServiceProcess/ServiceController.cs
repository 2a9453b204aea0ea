// Stand-in for the Windows service manager, which these machines lack: it only keeps each service's
// status by name (case-insensitive) for the life of the process. Every service starts Stopped.
using System.Collections;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped,
        Running
    }

    public class ServiceController
    {
        private static Hashtable statuses = new Hashtable(StringComparer.OrdinalIgnoreCase);

        private string serviceName;

        public string ServiceName
        {
            get { return serviceName; }
            set { serviceName = value; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (statuses.ContainsKey(serviceName))
                {
                    return (ServiceControllerStatus)statuses[serviceName];
                }
                return ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            statuses[serviceName] = ServiceControllerStatus.Running;
        }

        public void Start(string[] args)
        {
            Start();
        }

        public void Stop()
        {
            statuses[serviceName] = ServiceControllerStatus.Stopped;
        }

        public void Refresh()
        {
        }

        public void Close()
        {
        }
    }
}
