// Stand-in of the certificate service: serves until the process is stopped (Ctrl+C).
// Arguments: [port, default 5080] [certificates file, default certificates.json beside the program].
using System;
using System.IO;
using System.Threading;

namespace EgiftService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var file = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "certificates.json");
            using (new CertificateServer(port, file))
            {
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
