// Stand-in for SQL Server Management Objects' ServerConnection: the real package cannot run under Mono.
// It sends the transaction statements and the script's batches on the wrapped connection.
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        private readonly System.Data.SqlClient.SqlConnection _connection;

        public ServerConnection(SqlConnection connection)
        {
            _connection = connection.Connection;
        }

        public void BeginTransaction()
        {
            ExecuteNonQuery("BEGIN TRANSACTION");
        }

        public void CommitTransaction()
        {
            ExecuteNonQuery("COMMIT TRANSACTION");
        }

        public void RollBackTransaction()
        {
            ExecuteNonQuery("ROLLBACK TRANSACTION");
        }

        /// <summary>
        /// Runs the batches of a script, split at the lines that hold only GO, in turn.
        /// </summary>
        public void ExecuteNonQuery(string sqlCommand)
        {
            if (_connection.State != ConnectionState.Open)
            {
                _connection.Open();
            }
            foreach (string batch in Regex.Split(sqlCommand, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length > 0)
                {
                    using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(batch, _connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
