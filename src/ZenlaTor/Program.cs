using System.Diagnostics;
using System.ServiceProcess;


namespace ZenlaTor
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
				new ZenlaTor() 
			};

            // Sets the service to delayed automatic start on every launch. sc runs hidden and is
            // not awaited, so the service starts without waiting for it.
            Process p = new Process();
            p.StartInfo.FileName = "SC";
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo.Arguments = "config Zenlator start=delayed-auto";            
            p.Start();

            ServiceBase.Run(ServicesToRun);
        }
    }
}
