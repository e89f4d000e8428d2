/*
 * Stand-in for the Arc and TM1 servers (the real ones cannot be had here): starts the in-memory
 * server on http://localhost:<port>/ with the model file given, and stops on Ctrl+C.
 * Usage: mono ArcServer.exe [model.json] [port]
 */
using System;
using System.IO;
using System.Threading;

namespace ArcServerStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var modelPath = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model.json");
            var port = args.Length > 1 ? int.Parse(args[1]) : 7070;

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };

            using (var server = new StubServer(Model.Load(File.ReadAllText(modelPath))))
            {
                server.Start(port);
                Console.WriteLine("Arc stand-in listening on " + server.Url + " with " + modelPath);
                stopped.WaitOne();
            }
            return 0;
        }
    }
}
