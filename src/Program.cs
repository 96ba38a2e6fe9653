using System.ServiceProcess;

namespace ZalriLor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            { 
                new ZalriLor() 
            };
            // Run blocks until the service control manager stops every service in this array, here
            // only one.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
