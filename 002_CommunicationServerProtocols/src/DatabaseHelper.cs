/*
 * Adds the contents of a SQL Server Compact system table to the command XML. For an existing .sdf
 * file it appends a SystemTableInfo node keyed by the file name, then one SystemTableValue node
 * per row of NEO_SYSTEMTABLE with the row's Name, ValueType and ValueAsString. DatabaseInfo reads
 * the versions back from this layout. ToDateTime and ToStr turn null or DBNull database values
 * into DateTime.MinValue or an empty string.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Xml;

namespace CommunicationServer.Protocols
{
    public class DatabaseHelper : NodeHelper
    {
        public const string SystemTableName = "NEO_SYSTEMTABLE";
        public const string SystemTableNodeType = "SystemTableInfo";
        public const string SystemTableValueNodeType = "SystemTableValue";

        private readonly string m_DatabaseFilePath;

        public DatabaseHelper(XmlDocument xmlDocument, string databaseFilePath) : base(ref xmlDocument)
        {
            m_DatabaseFilePath = databaseFilePath;
        }

        public static bool IsDatabaseFile(string filePath)
        {
            // The extension test ignores case, so DATA.SDF counts; the file must also exist.
            return File.Exists(filePath) && Path.GetExtension(filePath).Equals(".sdf", StringComparison.OrdinalIgnoreCase);
        }

        public void AddSystemTablesInfo(XmlElement parentElement)
        {
            if (IsDatabaseFile(m_DatabaseFilePath))
            {
                string name = Path.GetFileName(m_DatabaseFilePath);
                // The SystemTableInfo node is added before the table is read, so it stays in the
                // XML even when the table yields no rows or cannot be opened.
                XmlElement dataBaseElement = AddNode(parentElement, SystemTableNodeType, "FileName", name, true);
                AddSystemTableInfo(dataBaseElement);
            }
        }

        private void AddSystemTableInfo(XmlElement parentElement)
        {
            string connectionString = string.Format("data source='{0}';max database size=4000", m_DatabaseFilePath);
            using (SqlCeConnection connection = new SqlCeConnection(connectionString))
            {
                connection.Open();
                using (IDataReader reader = GetSystemTableReader(connection))
                {
                    if (reader == null)
                    {
                        return;
                    }

                    while (reader.Read())
                    {
                        // All three columns are read as strings, by ordinals looked up from their
                        // column names.
                        string name = reader.GetString(reader.GetOrdinal("Name"));
                        string value = reader.GetString(reader.GetOrdinal("ValueAsString"));
                        string valueType = reader.GetString(reader.GetOrdinal("ValueType"));
                        XmlElement valueElement = AddNode(parentElement, SystemTableValueNodeType, "Name", name, true);
                        AddNodeAttribute(valueElement, "ValueType", valueType);
                        AddNodeAttribute(valueElement, "ValueAsString", value);
                    }
                }
            }
        }

        private static IDataReader GetSystemTableReader(SqlCeConnection connection)
        {
            using (SqlCeCommand command = connection.CreateCommand())
            {
                command.CommandText = SystemTableName;
                // TableDirect opens the table by name instead of running a query, and
                // CloseConnection closes the connection when the reader is closed.
                command.CommandType = CommandType.TableDirect;
                try
                {
                    // A SqlCeException, for example when the table cannot be opened, is swallowed
                    // and null is returned, which the caller treats as no rows.
                    return command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.CloseConnection);
                }
                catch (SqlCeException)
                {
                }
            }
            return null;
        }

        public static DateTime ToDateTime(object dateTime)
        {
            if (dateTime == DBNull.Value || dateTime == null)
            {
                return DateTime.MinValue;
            }
            return Convert.ToDateTime(dateTime);
        }


        public static string ToStr(object str)
        {
            if (str == DBNull.Value || str == null)
            {
                return string.Empty;
            }
            return Convert.ToString(str);
        }
    }
}
