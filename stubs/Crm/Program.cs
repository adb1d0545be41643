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
            Console.Error.WriteLine("usage: Crm run SCENARIO.json");
            return 2;
        }
    }
}
