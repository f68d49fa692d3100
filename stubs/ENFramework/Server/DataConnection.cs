// Stand-in for the notebook server's framework (not the real server): its database access, over
// PostgreSQL through Npgsql, where each package of stored procedures is a schema.
using System.Data;
using Npgsql;

namespace LanveTec.ENFramework.Server
{
    public class DataConnection
    {
        private readonly string mConnectionString;

        public DataConnection(string connectionString) { mConnectionString = connectionString; }

        /// <summary>
        /// A new, unopened connection to the same database that signs in with the given credentials.
        /// </summary>
        public IDbConnection Connection(string user, string password) {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(mConnectionString);
            builder.Username = user;
            builder.Password = password;
            return new NpgsqlConnection(builder.ConnectionString);
        }

        /// <summary>
        /// A command on a connection of its own; ExecuteNonQuery opens it.
        /// </summary>
        public IDbCommand CreateCommand(string text) {
            return new NpgsqlCommand(text, new NpgsqlConnection(mConnectionString));
        }

        public string PackagePrefix(string package) { return package + "."; }

        public static IDbDataParameter AddParameter(IDbCommand command, string name, object value) {
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
            return parameter;
        }

        public static IDbDataParameter AddParameter(IDbCommand command, string name, DbType type, ParameterDirection direction) {
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Direction = direction;
            command.Parameters.Add(parameter);
            return parameter;
        }

        /// <summary>
        /// Runs the command, opening its connection when it is closed and closing it again then.
        /// </summary>
        public int ExecuteNonQuery(IDbCommand command) {
            if (command.Connection.State != ConnectionState.Closed)
                return command.ExecuteNonQuery();
            command.Connection.Open();
            try {
                return command.ExecuteNonQuery();
            }
            finally {
                command.Connection.Close();
            }
        }
    }
}
