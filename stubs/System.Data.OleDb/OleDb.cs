// Stand-in for the Windows-only OLE DB/Jet provider (System.Data.OleDb), holding only the members
// that the server calls. The work is handed on to Microsoft.Data.Sqlite: "Data Source" names a SQLite
// file, and the Jet rules the server's SQL relies on are kept: parameters bound by position whether
// marked ? or @name, + joining text, and whole numbers such as COUNT(*) coming back as int.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;

using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public enum OleDbType
    {
        Char,
        VarBinary
    }

    public class OleDbConnection
    {
        private String dataSource;
        internal SqliteConnection Sqlite;

        public OleDbConnection(String connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            dataSource = (String)builder["Data Source"];
        }

        public void Open()
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = Path.GetFullPath(dataSource);
            builder.Mode = SqliteOpenMode.ReadWrite;
            Sqlite = new SqliteConnection(builder.ToString());
            Sqlite.Open();
        }

        public void Close()
        {
            // Before Open this throws, as Sqlite is still null; the real OleDbConnection.Close may
            // be called on a connection that is not open.
            Sqlite.Close();
        }

        public OleDbCommand CreateCommand()
        {
            return new OleDbCommand(null, this);
        }
    }

    public class OleDbCommand
    {
        private OleDbConnection connection;

        public String CommandText;
        public OleDbParameterCollection Parameters = new OleDbParameterCollection();

        public OleDbCommand(String commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            this.connection = connection;
        }

        private SqliteCommand Prepare()
        {
            SqliteCommand command = connection.Sqlite.CreateCommand();
            int marker = 0;
            command.CommandText = Regex.Replace(CommandText, @"\?|@\w+|\+", m => m.Value == "+" ? "||" : "@p" + marker++);
            for(int i = 0; i < Parameters.Count; i++)
            {
                command.Parameters.AddWithValue("@p" + i, Parameters[i].Value ?? DBNull.Value);
            }
            return command;
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(Prepare().ExecuteReader());
        }

        public Object ExecuteScalar()
        {
            Object value = Prepare().ExecuteScalar();
            return value is long number ? (int)number : value;
        }

        public int ExecuteNonQuery()
        {
            return Prepare().ExecuteNonQuery();
        }
    }

    public class OleDbDataReader
    {
        private SqliteDataReader reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read()
        {
            return reader.Read();
        }

        public String GetString(int ordinal)
        {
            return reader.GetString(ordinal);
        }
    }

    public class OleDbParameter
    {
        public String ParameterName;
        public Object Value;
    }

    // The type and size are not needed: SQLite stores each value (text, byte[]) by its own type.
    public class OleDbParameterCollection : List<OleDbParameter>
    {
        public OleDbParameter AddWithValue(String name, Object value)
        {
            OleDbParameter parameter = new OleDbParameter { ParameterName = name, Value = value };
            Add(parameter);
            return parameter;
        }

        public OleDbParameter Add(String name, OleDbType type)
        {
            return AddWithValue(name, null);
        }

        public OleDbParameter Add(String name, OleDbType type, int size)
        {
            return AddWithValue(name, null);
        }

        public OleDbParameter this[String name]
        {
            // A name that matches no parameter gives null here; the real collection throws
            // IndexOutOfRangeException.
            get { return Find(p => p.ParameterName == name); }
        }
    }
}
