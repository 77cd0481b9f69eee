// Stands in for the MongoDB server (mongod) that the Core keeps its events, job history and saved Core states in:
// no package registry here serves one. It listens on a port of this machine (27017 unless --port says otherwise),
// keeps its databases in a folder (--data, one BSON file per collection) and serves the commands the Core's driver sends.
using System;
using System.IO;
using System.Threading;

namespace Stubs.MongoDb
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = 27017;
            var folder = Path.Combine(Environment.CurrentDirectory, "mongo-data");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": folder = args[i + 1]; break;
                    default: throw new ArgumentException("Unknown argument " + args[i] + " (known: --port N, --data FOLDER)");
                }
            }

            using (var server = new MongoServer(port, folder))
            {
                Console.WriteLine("MongoDB stand-in listening on localhost:{0}, data in {1}", server.Port, folder);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }
    }
}
