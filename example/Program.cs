/*
 * Runs the example: an optional first argument of flight or tracking picks the scene, every other
 * argument goes through Play.Act in order, and the first ArgumentException ends the run with exit
 * code 1 and no report.
 */
using System;
using System.Linq;

namespace Example
{
    /// <summary>dotnet run --project example -- [flight|tracking] ACTION...  (see README.md)</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scene = args.Length > 0 && (args[0] == "flight" || args[0] == "tracking") ? args[0] : "flight";
            Play.Start(scene);
            foreach (string action in args.Skip(args.Length > 0 && args[0] == scene ? 1 : 0))
            {
                try { Play.Act(action); }
                catch (ArgumentException e) { Console.WriteLine("action " + action + ": " + e.Message); return 1; }
            }
            Console.WriteLine(Play.Report());
            return 0;
        }
    }
}
