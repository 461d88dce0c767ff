using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.CompilerServices;

namespace VNServer.Tests
{
    internal static class TestConfig
    {
        /// <summary>
        /// The test host is the process: point the configuration system at this assembly's config file.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTestAssemblyConfigFile()
        {
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", typeof(TestConfig).Assembly.Location + ".config");
        }
    }

    /// <summary>
    /// The repository's files and SQLite databases made from its SQL files.
    /// </summary>
    internal static class TestFiles
    {
        internal static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "svvnsrv.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            return root;
        }

        private static int _nextPort = 20000 + Environment.ProcessId % 10000;

        /// <summary>
        /// The connector takes its port as a short, so look for a free one below 32768.
        /// </summary>
        internal static short FreePort()
        {
            while (true)
            {
                var port = Interlocked.Increment(ref _nextPort);
                var probe = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    probe.Start();
                    probe.Stop();
                    return (short)port;
                }
                catch (SocketException)
                {
                }
            }
        }

        internal static string InRoot(params string[] parts)
        {
            return Path.Combine(Root, Path.Combine(parts));
        }

        internal static string TempPath(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        }

        /// <summary>
        /// Makes a database at the path from SQL files of the repository (relative paths) or SQL text.
        /// </summary>
        internal static string CreateDatabase(string path, params string[] sqlFilesOrText)
        {
            foreach (var sql in sqlFilesOrText)
                Execute(path, sql.EndsWith(".sql") ? File.ReadAllText(InRoot(sql)) : sql);
            return path;
        }

        internal static object Execute(string path, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + path))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    return command.ExecuteScalar();
                }
            }
        }
    }
}
