// Stand-in for Microsoft.Data.SqlClient.SqlConnection: the real package cannot run under Mono, so this
// one holds Mono's own System.Data.SqlClient.SqlConnection on the same connection string.
using System;

namespace Microsoft.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        internal System.Data.SqlClient.SqlConnection Connection { get; }

        public SqlConnection(string connectionString)
        {
            Connection = new System.Data.SqlClient.SqlConnection(connectionString);
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}
