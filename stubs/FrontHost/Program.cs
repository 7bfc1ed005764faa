// Stand-in of the point-of-sale front: loads its data, starts the plug-in and hands the console to the cashier.
// Arguments: [front data file, default front.json beside the program]. The plug-in's log goes to egift.log beside it.
using System;
using System.IO;

namespace FrontHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var dataFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "front.json");
            using (var front = new Front(dataFile, Console.In, Console.Out))
            {
                Console.WriteLine(Front.Help);
                front.Start(Path.Combine(AppContext.BaseDirectory, "egift.log"));
                front.Run();
            }
        }
    }
}
