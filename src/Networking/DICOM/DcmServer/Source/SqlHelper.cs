/*
 * Runs SQL against the connection string held by Configure. ExecuteReader opens a new connection
 * on each call and returns a reader opened with CloseConnection, so the connection stays open
 * until the caller closes or disposes that reader.
 */
using System.Data;
using System.Data.SqlClient;

namespace Dicom.Network.Server
{
    public static class SqlHelper
    {
        public static string GetConnSting()
        {
            return Configure.DBconnectionStr;
        }

        public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText)
        {
            var connection = new SqlConnection(connectionString);
            var command = new SqlCommand(commandText, connection);
            command.CommandType = commandType;
            connection.Open();
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }
    }
}
