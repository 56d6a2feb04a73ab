// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is not served for this machine. It hands
// on to SQLite through Mono.Data.Sqlite, so a ".sdf" file here is an SQLite file.
using System;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeException : DbException
    {
        public SqlCeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class SqlCeConnection : IDisposable
    {
        private readonly SqliteConnection m_Connection;

        public SqlCeConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // Only the data source key is passed on, and other connection-string keys are dropped.
            // SQL Server Compact applies them, for example a password.
            m_Connection = new SqliteConnection("Data Source=" + builder["data source"]);
        }

        public void Open()
        {
            m_Connection.Open();
        }

        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand(m_Connection.CreateCommand());
        }

        public void Dispose()
        {
            m_Connection.Dispose();
        }
    }

    public class SqlCeCommand : IDisposable
    {
        private readonly SqliteCommand m_Command;

        internal SqlCeCommand(SqliteCommand command)
        {
            m_Command = command;
        }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; }

        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            // TableDirect names a table and reads all of it.
            m_Command.CommandText = CommandType == CommandType.TableDirect
                ? string.Format("SELECT * FROM \"{0}\"", CommandText.Replace("\"", "\"\""))
                : CommandText;
            try
            {
                return m_Command.ExecuteReader(behavior);
            }
            catch (SqliteException exception)
            {
                throw new SqlCeException(exception.Message, exception);
            }
        }

        public void Dispose()
        {
            m_Command.Dispose();
        }
    }
}
