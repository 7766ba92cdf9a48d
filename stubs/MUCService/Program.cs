// The MUC service stand-in's command line: MUCService [--port N] [--data FILE]
// Serves 127.0.0.1 on port 5310 unless --port says otherwise, with the data file mucservice.xml
// beside it unless --data names another. Ctrl+C (or SIGTERM) stops it.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;

namespace MUCService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 5310;
            var data = Path.Combine(AppContext.BaseDirectory, "mucservice.xml");
            var usage = args.Length % 2 != 0 || args.Length > 4;
            for (var i = 0; !usage && i < args.Length; i += 2)
            {
                if (args[i] == "--port" && int.TryParse(args[i + 1], out var p))
                {
                    port = p;
                }
                else if (args[i] == "--data")
                {
                    data = args[i + 1];
                }
                else
                {
                    usage = true;
                }
            }
            if (usage)
            {
                Console.Error.WriteLine("usage: MUCService [--port N] [--data FILE]");
                return 2;
            }

            var server = new MUCServer(XElement.Load(data), port, Console.Out);
            var stop = new ManualResetEventSlim();
            using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
            using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            server.Start();
            stop.Wait();
            server.Stop();
            return 0;
        }
    }
}
