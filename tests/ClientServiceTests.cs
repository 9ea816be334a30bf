/*
 * Runs a ClientService subclass against the FileServer program on a loopback port and judges each
 * case by polling the FileInfo table until its rows show IfTransferd and Mergeing as 1. The
 * constructor rewrites FileServices.xml, empties the download storage folder and rebuilds FileInfo
 * from FileInfo.sql before each test, because the folders, settings file and database file are
 * static and shared by every test. Each test inserts rows, then Run starts the service, runs any
 * late setup and waits for a condition; Dispose stops the last service a test created.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FileUtility;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ClientService.Tests
{
    /// <summary>
    /// Runs the service as Program does, through OnStart and OnStop, with its database and
    /// settings in the tests' output folder and stubs/FileServer as its peer on 127.0.0.1.
    /// </summary>
    public class ClientServiceTests : IDisposable
    {
        /// <summary>
        /// Makes the protected OnStart and OnStop callable and records each URL given to the
        /// two-argument DownFile before passing it on to the base.
        /// </summary>
        class TestService : ClientService
        {
            public List<string> Downloads = new List<string>();
            public void Start() { OnStart(null); }
            public void Halt() { OnStop(); }
            public override void DownFile(string StrFileName, string StrUrl)
            {
                Downloads.Add(StrUrl);
                base.DownFile(StrFileName, StrUrl);
            }
        }

        /// <summary>
        /// Named in an AutoRun entry as "assembly;type"; each call to AfterTansfer is kept in the
        /// static Calls list as user, file and upload flag so the test can read it.
        /// </summary>
        public class Handler
        {
            public static List<object[]> Calls = new List<object[]>();
            public void AfterTansfer(string user, string file, bool isUp) { Calls.Add(new object[] { user, file, isUp }); }
        }

        /// <summary>
        /// The test assembly's output folder, which holds the database, FileServices.xml and local
        /// upload files.
        /// </summary>
        static readonly string Dir = Path.GetDirectoryName(typeof(TestService).Assembly.Location);
        static readonly string Served = Path.Combine(Dir, "Served");
        static readonly string Storage = Path.Combine(Dir, "DownLoaderStorage");
        /// <summary>
        /// A static initializer, so the file server is started once per test process, on first use
        /// of the class.
        /// </summary>
        static readonly string Url = StartFileServer();
        TestService service;

        /// <summary>
        /// Binding port 0 lets the OS choose a free port, which is read and released and then given
        /// to the server.
        /// </summary>
        static string StartFileServer()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // HttpListener prefixes must end in "/"; the background thread does not keep the test
            // process alive.
            new Thread(() => FileServer.Program.Main(new[] { url + "/", Served })) { IsBackground = true }.Start();
            return url;
        }

        public ClientServiceTests()
        {
            // An empty AutoRun section, so no handlers run unless a test writes its own.
            WriteSettings("");
            if (Directory.Exists(Storage))
                Directory.Delete(Storage, true);
            // Created here as well, since the server thread may not have run yet when a test
            // writes into this folder.
            Directory.CreateDirectory(Path.Combine(Served, "Upload"));
            DataBaseService.connectionString = "Data Source=" + Path.Combine(Dir, "FileInfo.db");
            DataBaseService.ExecuteSql("DROP TABLE IF EXISTS FileInfo");
            DataBaseService.ExecuteSql(File.ReadAllText(Path.Combine(Dir, "FileInfo.sql")));
        }

        public void Dispose()
        {
            service?.Halt();
        }

        [Fact]
        public void DownloadResumesAndFinishesBothRows()
        {
            // The length doubles as the seed, so each file's bytes are the same in every run.
            byte[] whole = Serve("a.bin", 3000), resumed = Serve("b.bin", 5000);
            Directory.CreateDirectory(Storage);
            // The first 2000 of b.bin's 5000 bytes already sit in storage, so only a resumed
            // download can yield the full file.
            File.WriteAllBytes(Path.Combine(Storage, "b.bin"), resumed.Take(2000).ToArray());
            Run(() => Rows().Values.All(Done));
            Assert.Equal(whole, File.ReadAllBytes(Path.Combine(Storage, "a.bin")));
            Assert.Equal(resumed, File.ReadAllBytes(Path.Combine(Storage, "b.bin")));
        }

        // Mergeing=1 is an upload cut off by a stop: the start resets it so that it is taken again.
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void UploadSendsTheRestThenDeletesTheLocalFile(int mergeing)
        {
            byte[] data;
            // The server already holds 1024 of the 3000 bytes, so only the remaining 1976 have to
            // be sent.
            string path = LocalUpload("up.bin", mergeing, out data);
            Run(() => !File.Exists(path));
            DataRow row = Rows()["up.bin"];
            Assert.True(Done(row));
            Assert.Equal("3000", row["Totaloffset"].ToString());
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Served, "Upload", "up.bin")));
        }

        // A row with no URL is passed over, and a pass that fails (here on a table that is not
        // there yet) is retried by the next one.
        [Fact]
        public void PollingGoesOnPastAnEmptyUrlAndAFailedPass()
        {
            // With the table gone the service's first pass fails; the late setup below recreates
            // it about a second after the start.
            DataBaseService.ExecuteSql("DROP TABLE FileInfo");
            Run(() => Done(Rows()["a.bin"]), () =>
            {
                Thread.Sleep(1000);
                DataBaseService.ExecuteSql(File.ReadAllText(Path.Combine(Dir, "FileInfo.sql")));
                // The test waits only for a.bin, so it passes only if this row with an empty URL
                // does not stall polling.
                Insert("empty", "empty.bin", 10, "", "Down", 0);
                Serve("a.bin", 3000);
            });
        }

        [Fact]
        public void HandlersGetTheDownloadAndBadEntriesAreSkipped()
        {
            // The first entry has no ';' and is expected to be skipped; '+' is the reflection
            // separator for a nested type.
            WriteSettings("<add value='no separator'/><add value='ClientService.Tests.dll;ClientService.Tests.ClientServiceTests+Handler'/>");
            Handler.Calls.Clear();
            Serve("a.bin", 3000);
            Run(() => Handler.Calls.Count > 0);
            // alice comes from Insert; false marks a download rather than an upload.
            Assert.Equal(new object[] { "alice", Path.Combine(Storage, "a.bin"), false }, Handler.Calls[0]);
        }

        [Fact]
        public void DownFileSkipsNamesOutsideTheStorage()
        {
            service = new TestService();
            // The one-argument overload gets a URL whose last segment is "..", and no two-argument
            // DownFile call is expected.
            service.DownFile(Url + "/files/..");
            Assert.Empty(service.Downloads);
        }

        [Fact]
        public void MissingOrLockedUploadStaysPendingAndOthersGoOn()
        {
            Insert("gone", "gone.bin", 3000, Path.Combine(Dir, "gone.bin"), "Up", 0);
            byte[] data;
            string locked = LocalUpload("locked.bin", 0, out data);
            LocalUpload("up.bin", 0, out data);
            // FileShare.None keeps the service from opening this file until the using block ends.
            using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
                Run(() => Done(Rows()["up.bin"]));
            foreach (string id in new[] { "gone", "locked.bin" })
            {
                DataRow row = Rows()[id];
                Assert.Equal("0", row["IfTransferd"].ToString());
                Assert.Equal("0", row["Mergeing"].ToString());
            }
        }

        // FileSize past int's range. Both files are sparse, and the server holds all but 1000 bytes.
        [Fact]
        public void UploadTakesAFileOverTwoGigabytes()
        {
            // 3,000,000,000 exceeds int.MaxValue (2,147,483,647).
            long size = 3000000000;
            string path = Path.Combine(Dir, "big.bin"), held = Path.Combine(Served, "Upload", "big.bin");
            using (FileStream fs = File.Create(path))
                fs.SetLength(size);
            using (FileStream fs = File.Create(held))
                fs.SetLength(size - 1000);
            Insert("big.bin", "big.bin", size, path, "Up", 0);
            Run(() => !File.Exists(path));
            Assert.Equal(size.ToString(), Rows()["big.bin"]["Totaloffset"].ToString());
            Assert.Equal(size, new FileInfo(held).Length);
            // Removes the 3 GB server copy, which no later test reads.
            File.Delete(held);
        }

        /// <summary>
        /// WebServiceUrl ends in /FileService, and the server matches only the last path segment,
        /// so posts to .../FileService/Uploadlen reach its Uploadlen branch.
        /// </summary>
        static void WriteSettings(string autoRuns)
        {
            File.WriteAllText(Path.Combine(Dir, "FileServices.xml"),
                "<UpDownServices><Config Value='ClientConfig'><add key='SQLString' value='FileInfo.db'/>" +
                "<add key='WebServiceUrl' value='" + Url + "/FileService'/></Config><Config Value='AutoRun'>" + autoRuns + "</Config></UpDownServices>");
        }

        /// <summary>
        /// The same seed always gives the same bytes, which lets tests rebuild expected contents.
        /// </summary>
        static byte[] Bytes(int seed, int length)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>
        /// RuquestUser is always 'alice'; columns not listed take the table's defaults.
        /// </summary>
        static void Insert(string id, string name, long size, string path, string type, int mergeing)
        {
            using (SqliteConnection connection = new SqliteConnection(DataBaseService.connectionString))
            using (SqliteCommand cmd = new SqliteCommand("insert into FileInfo(Id,FileName,FileSize,FilePath,RuquestUser,TransferType,Mergeing) values ($id,$name,$size,$path,'alice',$type,$mergeing)", connection))
            {
                cmd.Parameters.AddWithValue("$id", id);
                cmd.Parameters.AddWithValue("$name", name);
                cmd.Parameters.AddWithValue("$size", size);
                cmd.Parameters.AddWithValue("$path", path);
                cmd.Parameters.AddWithValue("$type", type);
                cmd.Parameters.AddWithValue("$mergeing", mergeing);
                connection.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Keyed by Id; with a duplicate Id the later row would replace the earlier one.
        /// </summary>
        static Dictionary<string, DataRow> Rows()
        {
            Dictionary<string, DataRow> rows = new Dictionary<string, DataRow>();
            foreach (DataRow row in DataBaseService.Query("select * from FileInfo").Tables[0].Rows)
                rows[row["Id"].ToString()] = row;
            return rows;
        }

        static bool Done(DataRow row)
        {
            // Compared as text, so it works whatever type SQLite returns for the flag columns.
            return row["IfTransferd"].ToString() == "1" && row["Mergeing"].ToString() == "1";
        }

        void Run(Func<bool> finished, Action started = null)
        {
            service = new TestService();
            service.Start();
            started?.Invoke();
            // At most 150 checks 200 ms apart, about 30 seconds in all.
            for (int i = 0; i < 150 && !finished(); i++)
                Thread.Sleep(200);
            // Checked once more after the loop so that a timeout fails the test.
            Assert.True(finished());
        }

        byte[] Serve(string name, int length)
        {
            byte[] data = Bytes(length, length);
            File.WriteAllBytes(Path.Combine(Served, name), data);
            // The URL is the server root plus the name, which its GET handling maps to
            // Served/name.
            Insert(name, name, length, Url + "/" + name, "Down", 0);
            return data;
        }

        // The local file, of which the server already holds the first 1024 bytes.
        string LocalUpload(string name, int mergeing, out byte[] data)
        {
            data = Bytes(3, 3000);
            string path = Path.Combine(Dir, name);
            File.WriteAllBytes(path, data);
            // The server side holds only this 1024-byte prefix before the service runs.
            File.WriteAllBytes(Path.Combine(Served, "Upload", name), data.Take(1024).ToArray());
            Insert(name, name, data.Length, path, "Up", mergeing);
            return path;
        }
    }
}
