/*
 * Runs the system monitor from the console. It needs exactly one argument, reports monitor errors
 * to standard error, and monitors until Enter is pressed. It then stops, saving to the named file,
 * and disposes the monitor.
 */
using System;
using SystemMonitoring;

namespace Monitor
{
    /// <summary>
    /// Monitor &lt;difference file&gt;: monitors until Enter, then saves what changed.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: Monitor <difference file>");
                // Exit code 2 marks a wrong argument count, and 0 marks a finished run.
                return 2;
            }

            SystemMonitor.Instance.ErrorEvent += (sender, ex) => Console.Error.WriteLine("Error from {0}: {1}", sender, ex);
            SystemMonitor.Instance.Start();
            Console.WriteLine("Monitoring; press Enter to stop.");
            Console.ReadLine();
            SystemMonitor.Instance.Stop(args[0]);
            SystemMonitor.Instance.Dispose();
            Console.WriteLine("Difference file saved to {0}", args[0]);
            return 0;
        }
    }
}
