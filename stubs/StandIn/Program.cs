// STAND-IN, not the real services: the command line of StandInServer (see there for what it stands in for).
//   mono StandIn.exe --port P [--tcp-port T] [--update-dir DIR --update-version V]
// Listens on 127.0.0.1 only and prints one line per request until it is stopped (Ctrl+C).
namespace StandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 0; int? tcpPort = null; string updateDir = null, updateVersion = null;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port" when int.TryParse(value, out var p) && p > 0: port = p; i++; break;
                    case "--tcp-port" when int.TryParse(value, out var t) && t > 0: tcpPort = t; i++; break;
                    case "--update-dir" when value != null: updateDir = value; i++; break;
                    case "--update-version" when value != null: updateVersion = value; i++; break;
                    default: return Usage("unknown or incomplete argument: " + args[i]);
                }
            }
            if (port == 0) return Usage("--port is required");
            if ((updateDir == null) != (updateVersion == null)) return Usage("--update-dir and --update-version go together");

            using var server = new StandInServer { Log = Console.WriteLine };
            try { server.Start(port, tcpPort, updateDir, updateVersion); }
            catch (Exception ex) { Console.Error.WriteLine("stand-in: " + ex.Message); return 1; }

            Console.WriteLine("Stand-in listening on " + server.BaseUrl);
            Console.WriteLine("  cloud_api_url   " + server.BaseUrl + "   (always refuses)");
            Console.WriteLine("  update_api_url  " + server.BaseUrl + "/api/update_check.php" + (updateDir == null ? "   (no update offered)" : "   version " + server.UpdateVersion + ", sha256 " + server.UpdateSha256));
            Console.WriteLine("  fiscal_api_url  " + server.BaseUrl + "/fiscal   (REST API, Beko API)");
            if (tcpPort != null) Console.WriteLine("  fiscal TCP      127.0.0.1 port " + server.TcpPort);

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            return 0;
        }

        static int Usage(string error)
        {
            Console.Error.WriteLine("stand-in: " + error);
            Console.Error.WriteLine("usage: mono StandIn.exe --port P [--tcp-port T] [--update-dir DIR --update-version V]");
            return 2;
        }
    }
}
