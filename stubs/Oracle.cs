// Stand-in for ODP.NET (Oracle.DataAccess.Client), which needs an Oracle server that cannot be had
// here. It hands each call on to MariaDB through MySqlConnector, the session in sql_mode=ORACLE, so
// that the program's SQL runs as it stands. Only the members the program calls are here.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Oracle.DataAccess.Client
{
    public class OracleConnection
    {
        internal readonly MySqlConnection Connection;

        // "Data Source=host:port/service;User Id=…;Password=…": the session starts in the user's own
        // schema, the MariaDB database named like the user.
        public OracleConnection(string connectionString)
        {
            DbConnectionStringBuilder given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            Match address = Regex.Match((string)given["Data Source"], @"^([^:/]+):(\d+)");
            Connection = new MySqlConnection(new MySqlConnectionStringBuilder
            {
                Server = address.Groups[1].Value,
                Port = uint.Parse(address.Groups[2].Value),
                UserID = (string)given["User Id"],
                Password = (string)given["Password"],
                Database = (string)given["User Id"],
            }.ConnectionString);
        }

        public void Open()
        {
            Connection.Open();
            new MySqlCommand("SET SESSION sql_mode=ORACLE", Connection).ExecuteNonQuery();
        }

        public void Close()
        {
            Connection.Close();
        }
    }

    public class OracleParameterCollection
    {
        internal readonly List<object> Values = new List<object>();

        // The name is not matched against the SQL: as in ODP.NET without BindByName, each
        // placeholder takes the next value in the order the parameters were added.
        public void Add(string name, object value)
        {
            Values.Add(value);
        }
    }

    public class OracleCommand
    {
        readonly OracleConnection connection;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            this.connection = connection;
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public void Prepare()
        {
        }

        public object ExecuteScalar()
        {
            return Command().ExecuteScalar();
        }

        public int ExecuteNonQuery()
        {
            Match schema = Regex.Match(CommandText, @"^\s*alter\s+session\s+set\s+current_schema\s*=\s*(\S+)\s*$", RegexOptions.IgnoreCase);
            if (!schema.Success) return Command().ExecuteNonQuery();
            connection.Connection.ChangeDatabase(schema.Groups[1].Value);
            return 0;
        }

        public OracleDataReader ExecuteReader()
        {
            return new OracleDataReader(Command().ExecuteReader());
        }

        MySqlCommand Command()
        {
            MySqlCommand command = new MySqlCommand(Regex.Replace(CommandText, @":\w+", "?"), connection.Connection);
            foreach (object value in Parameters.Values) command.Parameters.Add(new MySqlParameter { Value = value });
            return command;
        }
    }

    public class OracleDataReader
    {
        readonly MySqlDataReader reader;

        internal OracleDataReader(MySqlDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read()
        {
            return reader.Read();
        }

        public object this[string name]
        {
            get { return reader[name]; }
        }

        public void Close()
        {
            reader.Close();
        }
    }
}
