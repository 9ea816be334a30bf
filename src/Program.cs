/*
 * Entry point that hands one ClientService instance to ServiceBase.Run, which blocks while the
 * service runs.
 */
using System.ServiceProcess;

namespace ClientService
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new ClientService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
