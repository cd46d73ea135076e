/*
 * Runs the file server's request handling against a fresh SQLite-backed files.mdb and checks the
 * exact replies. Most tests call Program.XmlParse directly with an action message built by Send,
 * while the TCP test drives Program.ClientThread over a loopback socket. Files are stored through
 * Upload, which Base64-encodes their bytes. Replies are either a bare "ok" or "false", or an XML
 * document that starts with Declaration.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Microsoft.Data.Sqlite;
using TestServer;
using Xunit;

namespace Serwer.Tests
{
    // One class, so its tests run one at a time: the server opens files.mdb in the process's working directory.
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty temp folder
        /// and database. The working directory moves there because the server opens files.mdb
        /// relative to it.
        /// </summary>
        public ProgramTests()
        {
            String schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "files.sql"));
            String folder = Directory.CreateTempSubdirectory("serwer").FullName;
            Directory.SetCurrentDirectory(folder);
            using(SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(folder, "files.mdb")))
            {
                connection.Open();
                // The schema must be applied here because the stub opens files.mdb in ReadWrite
                // mode, which does not create a missing file.
                new SqliteCommand(schema, connection).ExecuteNonQuery();
            }
        }

        private static String Send(String command, String path, String name = null, String more = "")
        {
            // The name element is left out when name is null, as in showDir and task. The more
            // text, such as newname or data, is appended raw after it.
            String nameElement = name == null ? "" : "<name>" + name + "</name>";
            return Program.XmlParse("<action><command>" + command + "</command><path>" + path + "</path>" + nameElement + more + "</action>");
        }

        private static String Upload(String path, String name, byte[] data)
        {
            // Bytes travel as Base64, so new byte[] { 1 } is sent as "AQ==".
            return Send("upload", path, name, "<data>" + Convert.ToBase64String(data) + "</data>");
        }

        private const String Declaration = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";

        [Fact]
        public void ShowDirListsTheEntriesAtThePath()
        {
            Upload("/", "a.txt", new byte[] { 1 });
            Upload("/docs/", "b.txt", new byte[] { 2 });

            Assert.Equal(Declaration + "<files><file>a.txt</file></files>", Send("showDir", "/"));
        }

        [Fact]
        public void TaskAnswersTheFullPathsOfNamesStartingWithThePrefix()
        {
            Upload("/docs/", "report.txt", new byte[] { 1 });
            Upload("/", "notes.txt", new byte[] { 2 });

            // The prefix "rep" matches report.txt but not notes.txt, and the reply gives the
            // folder path joined to the name.
            Assert.Equal(Declaration + "<files><file>/docs/report.txt</file></files>", Send("task", "rep"));
        }

        [Fact]
        public void AddDirAddsAFolderOnceAndAnswersFalseWhenItExists()
        {
            Assert.Equal("ok", Send("addDir", "/", "docs/"));
            Assert.Equal("false", Send("addDir", "/", "docs/"));
            Assert.Equal(Declaration + "<files><file>docs/</file></files>", Send("showDir", "/"));
        }

        [Fact]
        public void DownloadGivesBackTheUploadedBytes()
        {
            byte[] data = { 0, 255, 128, 10 };

            Assert.Equal("ok", Upload("/", "a.bin", data));
            // A second upload with the same name answers "false", and the download below still
            // returns the first bytes.
            Assert.Equal("false", Upload("/", "a.bin", new byte[] { 1 }));
            Assert.Equal(Declaration + "<file><data>" + Convert.ToBase64String(data) + "</data></file>", Send("download", "/", "a.bin"));
        }

        [Fact]
        public void RenameChangesTheName()
        {
            Upload("/", "a.txt", new byte[] { 1 });
            Upload("/", "c.txt", new byte[] { 2 });

            // Renaming onto an existing name is refused, so both a.txt and c.txt are still there
            // before the next rename.
            Assert.Equal("false", Send("rename", "/", "a.txt", "<newname>c.txt</newname>"));
            Assert.Equal("ok", Send("rename", "/", "a.txt", "<newname>b.txt</newname>"));
            Assert.Equal(Declaration + "<files><file>b.txt</file><file>c.txt</file></files>", Send("showDir", "/"));
        }

        [Fact]
        public void RemoveOfAFileLeavesTheRest()
        {
            Upload("/", "a.txt", new byte[] { 1 });
            Upload("/", "b.txt", new byte[] { 2 });

            Assert.Equal("ok", Send("remove", "/", "a.txt"));
            Assert.Equal(Declaration + "<files><file>b.txt</file></files>", Send("showDir", "/"));
        }

        [Fact]
        public void RemoveOfAFolderAlsoRemovesWhatLiesUnderIt()
        {
            Send("addDir", "/", "docs/");
            Send("addDir", "/docs/", "sub/");
            Upload("/docs/sub/", "a.txt", new byte[] { 1 });
            Upload("/", "docs.txt", new byte[] { 2 });

            Assert.Equal("ok", Send("remove", "/", "docs/"));
            // An empty prefix lists every file left. Only /docs.txt remains, which shows that sub/
            // and a.txt went with docs/, while a file whose name merely starts with "docs" stayed.
            Assert.Equal(Declaration + "<files><file>/docs.txt</file></files>", Send("task", ""));
        }

        private static TcpClient Connect(TcpListener listener, out Thread thread)
        {
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            // With this timeout, a missing reply fails the test instead of hanging it.
            client.Client.ReceiveTimeout = 5000;
            // The client connected first, so the listener already holds the pending connection and
            // AcceptSocket returns it without blocking.
            Socket server = listener.AcceptSocket();
            thread = new Thread(() => Program.ClientThread(server));
            thread.Start();
            return client;
        }

        [Fact]
        public void ClientThreadAnswersEachMessageOverTcp()
        {
            Upload("/", "a.txt", new byte[] { 1 });
            // Port 0 lets the system pick a free port, which Connect reads back from
            // LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            byte[] reply = new byte[4096];
            Thread thread;
            using(TcpClient client = Connect(listener, out thread))
            {
                client.Client.Send(Encoding.UTF8.GetBytes("<action><command>showDir</command><path>/</path></action>"));
                int length = client.Client.Receive(reply);
                Assert.Equal(Declaration + "<files><file>a.txt</file></files>", Encoding.UTF8.GetString(reply, 0, length));

                // a message in two pieces is answered once, whole
                client.Client.Send(Encoding.UTF8.GetBytes("<action><command>showDir</command>"));
                // The pause makes it likely that the two halves reach the server as separate
                // reads.
                Thread.Sleep(200);
                client.Client.Send(Encoding.UTF8.GetBytes("<path>/</path></action>"));
                length = client.Client.Receive(reply);
                Assert.Equal(Declaration + "<files><file>a.txt</file></files>", Encoding.UTF8.GetString(reply, 0, length));

                client.Close();
                // Closing the client should end the server thread, and Join with a timeout checks
                // that it exits.
                Assert.True(thread.Join(5000));
            }
            using(TcpClient client = Connect(listener, out thread))
            {
                // a request that fails closes the connection
                client.Client.Send(Encoding.UTF8.GetBytes("<action><command>download</command><path>/</path><name>b.txt</name></action>"));
                // Receive returning 0 means the server closed the socket without sending a reply,
                // since b.txt was never uploaded.
                Assert.Equal(0, client.Client.Receive(reply));
                Assert.True(thread.Join(5000));
            }
            listener.Stop();
        }
    }
}
