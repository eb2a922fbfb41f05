using System.ServiceProcess;

namespace UCRecorder
{
    static class Program
    {
        /// <summary>
        /// Runs the service; the service control manager (or mono-service) starts and stops it.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new RecorderService());
        }
    }
}
