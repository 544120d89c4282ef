using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ZenlaTor.Tests
{
    /// <summary>
    /// What a scan needs, set up as the README does: the SQL Server stand-in with Database.sql and three profiles,
    /// one with no share folder, one for a server of the test's own and one for another server, configuration.dat from the installer
    /// stand-in, and the share folder of the test's server under /?/UNC/
    /// </summary>
    internal sealed class ScanEnvironment : IDisposable
    {
        internal const string StreamName = "FSRM{ef88c031-5950-4164-ab92-eec5f16005a5}";

        private readonly Process _sqlServer;
        private readonly int _port;

        internal ScanEnvironment()
        {
            Run = new ServiceRun();
            Server = "ZT" + Guid.NewGuid().ToString("N").Substring(0, 8);
            ShareFolder = "/?/UNC/" + Server + "/Finance";
            Directory.CreateDirectory(ShareFolder);

            var profiles = Path.Combine(Run.Folder, "profiles.sql");
            File.WriteAllText(profiles, "INSERT INTO tblProfileInfo (profiledata) VALUES (N'<profile><name>Empty</name><dataset><username>user</username></dataset></profile>')\n" + Profile("Finance", Server) + Profile("Other", "OTHERSERVER"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _sqlServer = Python("sqlserver.py", _port + " " + Quote(Path.Combine(Run.Folder, "sqlserver.db")) + " "
                + Quote(Path.Combine(ServiceRun.RepositoryRoot, "src", "ZenlaTor", "Database.sql")) + " " + Quote(profiles), true);
            var started = _sqlServer.StandardOutput.ReadLine();
            if (started == null || !started.StartsWith("SQL Server stand-in")) throw new InvalidOperationException("SQL Server stand-in: " + _sqlServer.StandardError.ReadToEnd());
            WriteConfiguration(Server);
        }

        internal ServiceRun Run { get; private set; }

        /// <summary>
        /// Name of the test's file server, the one written to configuration.dat
        /// </summary>
        internal string Server { get; private set; }

        /// <summary>
        /// The share \\Server\Finance that the server's profile names
        /// </summary>
        internal string ShareFolder { get; private set; }

        /// <summary>
        /// Writes configuration.dat beside ZenlaTor.exe with the installer stand-in
        /// </summary>
        internal void WriteConfiguration(string server)
        {
            using (var installer = Python("installer.py", Quote(Run.Folder) + " " + server + " " + Quote(ConnectionString("LepideConfig")) + " " + Quote(ConnectionString("LepideRisk")), false))
                installer.WaitForExit();
        }

        /// <summary>
        /// Writes, unless stream is null, a classification stream and then its file in the share folder:
        /// a watched folder queues the file as soon as it is written
        /// </summary>
        /// <returns>path of the file</returns>
        internal string Classify(string relativePath, string stream)
        {
            var path = Path.Combine(ShareFolder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (stream != null) File.WriteAllText(path + ":" + StreamName, stream);
            File.WriteAllText(path, "content");
            return path;
        }

        /// <summary>
        /// Waits, at most 60 seconds, until RiskAnalysis holds the given number of rows and no cache file is left
        /// </summary>
        internal void WaitForUpload(int rows)
        {
            ServiceRun.WaitFor(() => Query("select count(*) from RiskAnalysis")[0][0] == rows.ToString()
                && Directory.GetFiles(Run.Folder, "*.dag", SearchOption.AllDirectories).Length == 0, 60, rows + " rows and no cache file");
        }

        /// <summary>
        /// Runs a query through the SQL Server stand-in, every value as a string
        /// </summary>
        internal List<string[]> Query(string sql)
        {
            var rows = new List<string[]>();
            using (var connection = new SqlConnection(ConnectionString("LepideRisk") + ";Pooling=false"))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new string[reader.FieldCount];
                        for (var i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetString(i);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Stops the SQL Server stand-in, as when the database goes offline
        /// </summary>
        internal void StopDatabase()
        {
            _sqlServer.Kill();
            _sqlServer.WaitForExit();
        }

        public void Dispose()
        {
            try
            {
                Run.Dispose();
            }
            finally
            {
                if (!_sqlServer.HasExited) _sqlServer.Kill();
                Directory.Delete("/?/UNC/" + Server, true);
            }
        }

        private string ConnectionString(string catalog)
        {
            return "Data Source=127.0.0.1," + _port + ";Initial Catalog=" + catalog + ";User ID=sa;Password=stand-in";
        }

        private static string Profile(string folderPath, string server)
        {
            return "INSERT INTO tblProfileInfo (profiledata) VALUES (N'<profile><name>" + folderPath + "</name><dataset><username>user</username><password></password>"
                + "<sharefolder><folderpath>" + folderPath + "</folderpath><server>" + server + "</server></sharefolder></dataset></profile>')\n";
        }

        private static Process Python(string stub, string arguments, bool redirect)
        {
            return Process.Start(new ProcessStartInfo("python3", Quote(Path.Combine(ServiceRun.RepositoryRoot, "stubs", stub)) + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirect,
                RedirectStandardError = redirect
            });
        }

        private static string Quote(string argument)
        {
            return "\"" + argument + "\"";
        }
    }
}
