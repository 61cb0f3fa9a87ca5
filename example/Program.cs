// An example caller of the library: lists the installed products and, given a simulator's address
// ("host" or "host:port"), reads that simulator's status and platform.
using System;

using Lleap.Simulator.Update.Library;
using Lleap.Simulator.Update.Library.APIClients;

using UnifiedTools;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Enum.GetValues gives each declared member of InstallationEnum, and None is skipped,
            // so only real products are queried and printed.
            foreach (InstallationManager.InstallationEnum product in Enum.GetValues(typeof(InstallationManager.InstallationEnum)))
            {
                if (product == InstallationManager.InstallationEnum.None)
                {
                    continue;
                }
                // The version is printed only when info.Installed is true; otherwise the product
                // is reported as not installed.
                InstallationProductInfo info = InstallationManager.Instance.GetInstallation(product);
                Console.WriteLine(product + ": " + (info.Installed ? "installed, version " + info.Version : "not installed"));
            }

            // With no argument the program stops after the product list, and no simulator is
            // contacted.
            if (args.Length == 0)
            {
                return;
            }

            // args[0] is passed as both the first and the second constructor argument, followed by
            // 80 and null.
            using (var client = new ServerObjectHttpClient(args[0], args[0], 80, null))
            {
                // Each request goes through Print, so a failed status call still lets the platform
                // call run.
                Print("Simulator", () =>
                {
                    ServiceStatusDto status = client.GetStatus().Result;
                    return status.simulator_name + ", " + status.status + ", " + ModuleStatusModel.Module_LLEAP + " " + (status.GetLLEAPModuleVersion() ?? "not installed");
                });
                Print("Platform", () => client.GetPlatform().Result);
            }
        }

        /// <summary>
        /// Calls the delegate inside a try block, so any exception becomes a "failed" line for that
        /// label instead of ending the program.
        /// </summary>
        private static void Print(string label, Func<string> call)
        {
            try
            {
                Console.WriteLine(label + ": " + call());
            }
            catch (Exception ex)
            {
                // .Result wraps a task's failure in an AggregateException, so the inner
                // exception's message is shown when there is one, and the outer exception's
                // otherwise.
                Console.WriteLine(label + ": failed: " + (ex.InnerException ?? ex).Message);
            }
        }
    }
}
