using System.ServiceProcess;

namespace Solralia.Drasavan.Clustering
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
                new TerritoryDistribution() 
            };
            // Blocks until the service stops. It works only when the Windows service control
            // manager starts the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
