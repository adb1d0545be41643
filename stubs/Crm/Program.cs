// Stand-in for the Dynamics CRM server and its plug-in/workflow host (see Organization.cs and Scenario.cs).
using System;

namespace Solralia.Stubs.Crm
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "run")
            {
                var result = Scenario.Run(args[1]);
                Console.Write(Scenario.Report(result));
                return result.Error == null ? 0 : 1;
            }
            if (args.Length == 3 && args[0] == "serve")
            {
                new OrganizationServer(Organization.Load(args[2]), int.Parse(args[1])).Serve();
                return 0;
            }
            Console.Error.WriteLine("usage: Crm run SCENARIO.json | Crm serve PORT SEED.json");
            return 2;
        }
    }
}
