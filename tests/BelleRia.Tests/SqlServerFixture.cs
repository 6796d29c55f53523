// The SQL Server stand-in (stubs/SqlServer) for the test run, and direct access to its databases.
//
//   SqlServerFixture   started once (by the first Web call or [Collection("Web")]) on a free loopback
//                      port with sql/schema.sql; the run's site is a folder of its own (SiteDir, in the
//                      temp folder: Web.config from web/Web.config for that port, bin/ the assemblies
//                      of the test output). Stopped by its process id, and the site folder removed,
//                      when the collection ends or the test domain unloads.
//   Db.Execute(database, sql, values...)   a statement with values as @p0, @p1...; rows affected
//   Db.Query(database, sql, values...)     the rows, as a DataTable
//   Db.ConnectionString(database)          "Main" is the site's main database; any other name
//                                          (Branch1, History, BPM...) is its own, made on first use
//   Db.Encrypt(plain[, key])               a connection string as System_ParamValue keeps it (the AES
//                                          that PublicFuction.Decrypt reads, key DecryptKey), or a
//                                          request package under another key
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BelleRia.Tests
{
    public class SqlServerFixture : IDisposable
    {
        public const string DecryptKey = "BelleRiaTests-DecryptKey-0123456";
        public static int Port;
        public static string SiteDir;
        private static Process process;

        public SqlServerFixture() { Start(); }

        public void Dispose() { Stop(); }

        private static string Setting(string name)
        {
            return typeof(SqlServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == name).Value;
        }

        public static void Start()
        {
            lock (typeof(SqlServerFixture))
            {
                if (process != null)
                    return;
                string dll = Setting("StandIn"), schema = Setting("Schema");
                if (!File.Exists(dll))
                    throw new InvalidOperationException("the stand-in is not built: " + dll);
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                ProcessStartInfo info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                    "\"" + dll + "\" --port " + Port + " --schema \"" + schema + "\"");
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                process = Process.Start(info);
                AppDomain.CurrentDomain.DomainUnload += delegate { Stop(); };
                AppDomain.CurrentDomain.ProcessExit += delegate { Stop(); };
                StringBuilder errors = new StringBuilder();
                ManualResetEvent listening = new ManualResetEvent(false);
                process.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
                process.OutputDataReceived += (s, e) => { if (e.Data == null || e.Data.Contains("listening on 127.0.0.1:" + Port)) listening.Set(); };
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                if (!listening.WaitOne(60000) || process.HasExited)
                {
                    process.WaitForExit(2000);
                    Stop();
                    lock (errors) throw new InvalidOperationException("the stand-in is not listening: " + errors);
                }

                // The site of this run: its own folder, as ASP.NET restarts a site whose Web.config changes.
                string output = AppDomain.CurrentDomain.BaseDirectory;
                SiteDir = Path.Combine(Path.GetTempPath(), "BelleRia.Tests-" + Port) + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(Path.Combine(SiteDir, "bin"));
                foreach (string file in Directory.GetFiles(output, "*.dll"))
                    File.Copy(file, Path.Combine(SiteDir, "bin", Path.GetFileName(file)), true);
                string config = File.ReadAllText(Path.Combine(output, "web", "Web.config"));
                File.WriteAllText(Path.Combine(SiteDir, "Web.config"), config.Replace("{port}", Port.ToString()).Replace("{root}", SiteDir).Replace("{oa}", Db.Encrypt(Db.ConnectionString("OA"))));
            }
        }

        public static void Stop()
        {
            lock (typeof(SqlServerFixture))
            {
                if (process == null)
                    return;
                try
                {
                    if (!process.HasExited)
                        process.Kill();
                }
                catch (InvalidOperationException) { }
                process.Dispose();
                process = null;
                try
                {
                    Directory.Delete(SiteDir, true);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    public static class Db
    {
        public static string ConnectionString(string database)
        {
            return "Server=127.0.0.1," + SqlServerFixture.Port + ";Database=" + database + ";User ID=sa;Password=x;";
        }

        public static int Execute(string database, string sql, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString(database)))
            using (SqlCommand cmd = Command(conn, sql, values))
            {
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        public static DataTable Query(string database, string sql, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString(database)))
            using (SqlCommand cmd = Command(conn, sql, values))
            {
                DataTable dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                return dt;
            }
        }

        private static SqlCommand Command(SqlConnection conn, string sql, object[] values)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }

        public static string Encrypt(string plain, string key = SqlServerFixture.DecryptKey)
        {
            RijndaelManaged aes = new RijndaelManaged();
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.PKCS7;
            byte[] bytes = Encoding.UTF8.GetBytes(plain);
            return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
        }
    }
}
