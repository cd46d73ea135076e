/*
 * Runs a TCP file server on port 9050 that keeps file names, directory paths and file contents in
 * the "files" table of the Access database files.mdb. Main accepts connections forever and gives
 * each client its own thread running ClientThread. ClientThread gathers bytes until a message ends
 * in "</action>", passes the text to XmlParse and sends back the string it returns. XmlParse picks
 * an operation from action/command, opens its own database connection for that request and answers
 * with an XML document, "ok" or "false". The clients share no state in memory, only the database
 * file.
 */
using System;
using System.Linq;
using System.Text;

using System.Xml;

using System.Data;
using System.Data.OleDb;


using System.Net;
using System.Net.Sockets;

using System.Threading;
using System.IO;




namespace TestServer
{
    class Program
    {
        static void Main(string[] args)
        {
            // Listens on every local IPv4 interface, with a backlog of 10 pending connections.
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, 9050);
            Socket serverSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            serverSock.Bind(ep);
            serverSock.Listen(10);

            Console.WriteLine("Server has successfully started.");

            // The loop never ends. Because client is declared inside the loop, each lambda
            // captures its own socket rather than one shared variable.
            while(true)
            {
                var client = serverSock.Accept();
                Thread t = new Thread(()=>ClientThread(client));
                t.Start();
            }
            
        }

        /// <summary>
        /// Expects a root "action" element with "command" and "path" children. If a node is
        /// missing, SelectSingleNode returns null and InnerText throws, and ClientThread's catch
        /// then closes the connection. An unknown command returns the empty string.
        /// </summary>
        public static string XmlParse(String xml)
        {
            String response = "";

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xml);
            String action = xmldoc.SelectSingleNode("action/command").InnerText;
            String path = xmldoc.SelectSingleNode("action/path").InnerText;


            if(action == "showDir")
            {
                OleDbConnection myAccessConn = null;
                OleDbDataReader myReader = null;

                myAccessConn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0; User Id=; Password=; Data Source=files.mdb");
                myAccessConn.Open();

                OleDbCommand myAccessCommand = myAccessConn.CreateCommand();
                // OLE DB binds "?" placeholders by position, so the parameter names are ignored
                // and only the order of the Add calls matters.
                myAccessCommand.CommandText = "SELECT name FROM files WHERE path=?";
                myAccessCommand.Parameters.AddWithValue("@path", path);
                myReader = myAccessCommand.ExecuteReader();


                xmldoc = new XmlDocument();
                XmlNode decl = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                xmldoc.AppendChild(decl);

                XmlNode files = xmldoc.CreateElement("files");
                xmldoc.AppendChild(files);

                // When no rows match, the reply is an empty files element.
                while(myReader.Read() == true)
                {
                    XmlNode writeFile = xmldoc.CreateElement("file");
                    writeFile.InnerText = myReader.GetString(0);
                    files.AppendChild(writeFile);
                }

                myAccessConn.Close();

                response = xmldoc.OuterXml;

                    
            }

            else if(action == "task")
            {
                OleDbConnection myAccessConn = null;
                OleDbDataReader myReader = null;

                myAccessConn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0; User Id=; Password=; Data Source=files.mdb");
                myAccessConn.Open();

                OleDbCommand myAccessCommand = myAccessConn.CreateCommand();
                // Matches names by prefix and returns each match's path and name joined together.
                // For example, path "rep" becomes the pattern "rep%", which matches a row with
                // name "report.txt" and path "/docs/" and returns "/docs/report.txt".
                myAccessCommand.CommandText = "SELECT path+name FROM files WHERE name LIKE ?";
                myAccessCommand.Parameters.AddWithValue("@name", path + "%");
                myReader = myAccessCommand.ExecuteReader();


                xmldoc = new XmlDocument();
                XmlNode decl = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                xmldoc.AppendChild(decl);

                XmlNode files = xmldoc.CreateElement("files");
                xmldoc.AppendChild(files);

                while(myReader.Read() == true)
                {
                    XmlNode writeFile = xmldoc.CreateElement("file");
                    writeFile.InnerText = myReader.GetString(0);
                    files.AppendChild(writeFile);
                }

                myAccessConn.Close();

                response = xmldoc.OuterXml;
            }

            else if(action == "remove")
            {
                OleDbConnection myAccessConn = null;

                myAccessConn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0; User Id=; Password=; Data Source=files.mdb");
                myAccessConn.Open();

                String name = xmldoc.SelectSingleNode("action/name").InnerText;

                OleDbCommand myAccessCommand = myAccessConn.CreateCommand();
                // A name containing '/' is treated as a directory. Every row whose path begins
                // with path+name is deleted first, so path "/a/" with name "b/" removes everything
                // stored under "/a/b/" before the entry itself is removed.
                if(name.Contains('/'))
                {
                    myAccessCommand.CommandText = "DELETE FROM files WHERE path like ?;";
                    myAccessCommand.Parameters.AddWithValue("@path", path + name + "%");
                    myAccessCommand.ExecuteNonQuery();
                    // The same command object is reused below. Without clearing, the old pattern
                    // would still be bound to the first "?".
                    myAccessCommand.Parameters.Clear();
                }

                myAccessCommand.CommandText = "DELETE FROM files WHERE path=? AND name=?;";
                myAccessCommand.Parameters.AddWithValue("@path", path);
                myAccessCommand.Parameters.AddWithValue("@name", name);
                myAccessCommand.ExecuteNonQuery();

                myAccessConn.Close();

                response = "ok";
            }

            else if(action == "addDir")
            {
                OleDbConnection myAccessConn = null;

                myAccessConn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0; User Id=; Password=; Data Source=files.mdb");
                myAccessConn.Open();

                String name = xmldoc.SelectSingleNode("action/name").InnerText;

                OleDbCommand myAccessCommand = myAccessConn.CreateCommand();
                myAccessCommand.CommandText = "SELECT count(*) FROM files WHERE name=? and path=?";
                myAccessCommand.Parameters.AddWithValue("@name", name);
                myAccessCommand.Parameters.AddWithValue("@path", path);

                // Jet returns count(*) as a boxed Int32, so the direct cast works. An existing
                // entry with the same name and path makes the method return "false" without
                // inserting.
                if((int)myAccessCommand.ExecuteScalar() == 0)
                {
                    myAccessCommand = myAccessConn.CreateCommand();
                    // Directory rows are inserted without a data value.
                    myAccessCommand.CommandText = "INSERT INTO files (name, path) VALUES(?, ?)";
                    myAccessCommand.Parameters.AddWithValue("@name", name);
                    myAccessCommand.Parameters.AddWithValue("@path", path);
                    myAccessCommand.ExecuteNonQuery();
                }

                else
                {
                    myAccessConn.Close();
                    return "false";
                }

                myAccessConn.Close();

                response = "ok";
            }

            else if(action == "download")
            {
                OleDbConnection myAccessConn = null;

                myAccessConn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0; User Id=; Password=; Data Source=files.mdb");
                myAccessConn.Open();

                OleDbCommand myAccessCommand = myAccessConn.CreateCommand();
                String name = xmldoc.SelectSingleNode("action/name").InnerText;
                myAccessCommand.CommandText = "SELECT data FROM files WHERE path=? and name=?;";
                myAccessCommand.Parameters.AddWithValue("@path", path);
                myAccessCommand.Parameters.AddWithValue("@name", name);

                // If no row matches, ExecuteScalar returns null, and Convert.ToBase64String then
                // throws, which closes the connection. If the data column holds DBNull, the cast
                // throws instead.
                byte[] file = (byte[])myAccessCommand.ExecuteScalar();

                // The bytes are already in memory, so the connection can be closed before the
                // reply is built.
                myAccessConn.Close();


                xmldoc = new XmlDocument();
                XmlNode decl = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                xmldoc.AppendChild(decl);

                XmlNode files = xmldoc.CreateElement("file");
                xmldoc.AppendChild(files);

                XmlNode data = xmldoc.CreateElement("data");
                // Base64 lets binary content travel as XML text.
                data.InnerText = Convert.ToBase64String(file);
                files.AppendChild(data);

                response = xmldoc.OuterXml;
            }

            else if(action == "upload")
            {
                OleDbConnection myAccessConn = null;

                myAccessConn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0; User Id=; Password=; Data Source=files.mdb");
                myAccessConn.Open();

                string name = xmldoc.SelectSingleNode("action/name").InnerText;
                string data = xmldoc.SelectSingleNode("action/data").InnerText;

                OleDbCommand myAccessCommand = myAccessConn.CreateCommand();
                myAccessCommand.CommandText = "SELECT count(*) FROM files WHERE name=? and path=?";
                myAccessCommand.Parameters.AddWithValue("@name", name);
                myAccessCommand.Parameters.AddWithValue("@path", path);

                // Uploading never replaces a file: if the same name already exists in that path,
                // the method returns "false".
                if((int)myAccessCommand.ExecuteScalar() != 0)
                {
                    myAccessConn.Close();
                    return "false";
                }

                // Even though the text uses named markers, OLE DB still binds by order, so the
                // three Add calls must stay in column order: name, path, data.
                String insertQuery = "INSERT INTO files (name, path, data) VALUES(@name, @path, @data)";
                OleDbCommand cmd = new OleDbCommand(insertQuery, myAccessConn);

                // Invalid Base64 throws FormatException here, and the exception propagates to the
                // catch in ClientThread.
                Byte[] file = Convert.FromBase64String(data);
                cmd.Parameters.Add("@name", OleDbType.Char).Value = name;
                cmd.Parameters.Add("@path", OleDbType.Char).Value = path;
                // The binary parameter's size is set to the exact length of the decoded file.
                cmd.Parameters.Add("@data", OleDbType.VarBinary, file.Length);
                cmd.Parameters["@data"].Value = file;

                cmd.ExecuteNonQuery();
                myAccessConn.Close();
                response = "ok";

            }

            else if(action == "rename")
            {
                Console.WriteLine(xmldoc.OuterXml);
                OleDbConnection myAccessConn = null;

                myAccessConn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0; User Id=; Password=; Data Source=files.mdb");
                myAccessConn.Open();

                string name = xmldoc.SelectSingleNode("action/name").InnerText;
                string newname = xmldoc.SelectSingleNode("action/newname").InnerText;

                OleDbCommand myAccessCommand = myAccessConn.CreateCommand();
                // Checks whether the new name is already taken in the same path, so a rename
                // cannot create a duplicate. The first parameter carries newname and fills the
                // name placeholder.
                myAccessCommand.CommandText = "SELECT count(*) FROM files WHERE name=? and path=?";
                myAccessCommand.Parameters.AddWithValue("@newname", newname);
                myAccessCommand.Parameters.AddWithValue("@path", path);

                if((int)myAccessCommand.ExecuteScalar() != 0)
                {
                    myAccessConn.Close();
                    return "false";
                }

                myAccessCommand = myAccessConn.CreateCommand();
                myAccessCommand.CommandText = "UPDATE files SET name=? WHERE path=? AND name=?;";
                myAccessCommand.Parameters.AddWithValue("@newname", newname);
                myAccessCommand.Parameters.AddWithValue("@path", path);
                myAccessCommand.Parameters.AddWithValue("@name", name);
                Console.WriteLine(myAccessCommand.CommandText);
                // If the old name does not exist, no rows are updated, but the reply is still
                // "ok".
                myAccessCommand.ExecuteNonQuery();

                myAccessConn.Close();

                response = "ok";

            }

            return response;
        }

        /// <summary>
        /// Handles one client until an exception occurs. Each loop iteration reads one request and
        /// sends one reply.
        /// </summary>
        public static void ClientThread(Socket client)
        {
            // A single 1 MiB receive buffer is reused for every read. Each read's bytes are copied
            // into the MemoryStream.
            byte[] data = new byte[1024*1024];

            int recv;

            IPEndPoint clientIP = (IPEndPoint)client.RemoteEndPoint;
            Console.WriteLine("Connected with {0} at port {1}", clientIP.Address, clientIP.Port);
            while(true)
            {
                try
                {
                    // A message may come in several pieces: read until it ends with </action>.
                    MemoryStream message = new MemoryStream();
                    String end;
                    do
                    {
                        recv = client.Receive(data);
                        message.Write(data, 0, recv);
                        // Only the last 64 bytes at most are decoded to look for the end tag. For
                        // a message of length 100, this decodes offset 36, count 64; for length
                        // 20, it decodes offset 0, count 20. GetBuffer can be longer than the
                        // data, so Length sets the bounds.
                        end = Encoding.UTF8.GetString(message.GetBuffer(), (int)Math.Max(0, message.Length - 64), (int)Math.Min(64, message.Length));
                    }
                    while(recv > 0 && !end.TrimEnd().EndsWith("</action>"));
                    String xml = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    // The reply goes out in a single Send, with no terminator or length prefix, so
                    // the client has to recognise where it ends.
                    client.Send(Encoding.UTF8.GetBytes(XmlParse(xml)));

                    Console.WriteLine(xml);
                }
                catch
                {
                    // Any failure, whether a socket error, malformed XML or a database error, ends
                    // this client's thread and closes its socket.
                    Console.WriteLine("Disconnected from {0}", clientIP.Address);
                    client.Close();
                    break;
                }
                
            }
        }
    }
}
