// Stand-in for the head office's file web service host: serves a folder until Enter (on a terminal) or SIGTERM/SIGINT.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace HeadOfficeFiles
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var url = "http://127.0.0.1:5080/";
            var root = Directory.GetCurrentDirectory();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--url" && i + 1 < args.Length) url = args[++i];
                else if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else
                {
                    Console.Error.WriteLine("usage: HeadOfficeFiles [--url http://127.0.0.1:5080/] [--root folder]");
                    return 2;
                }
            }
            using var stop = new ManualResetEventSlim();
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
            using var server = new FileServer(url, root);
            server.Start();
            Console.WriteLine($"Serving {Path.GetFullPath(root)} at {url}GetFileRequest");
            if (!Console.IsInputRedirected)
            {
                Console.WriteLine("Press Enter to stop.");
                new Thread(() => { Console.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
            }
            stop.Wait();
            server.Stop();
            return 0;
        }
    }
}
