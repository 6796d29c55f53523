// A replacement for SQL Server for this project, not a SQL Server: the program start. It listens
// on 127.0.0.1, speaks TDS to SqlClient (Tds*.cs) and hands the statements to the engine over
// SQLite (Engine*.cs).
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 14330;
            string? schema = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--schema") schema = args[++i];
            }
            IEngine engine = new Engine(schema);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            bool stopping = false;
            Action<PosixSignalContext> stop = ctx => { ctx.Cancel = true; stopping = true; listener.Stop(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
            using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
            Console.WriteLine($"listening on 127.0.0.1:{port}");
            Console.Out.Flush();
            while (!stopping)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) when (stopping) { break; }
                catch (SocketException) { continue; }
                client.NoDelay = true;
                new Thread(() => new TdsSession(client, engine).Run()) { IsBackground = true }.Start();
            }
            return 0;
        }
    }
}
