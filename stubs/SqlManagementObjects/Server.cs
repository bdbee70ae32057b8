// Stand-in for SQL Server Management Objects' Server: only the connection it is given.
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        public ServerConnection ConnectionContext { get; }

        public Server(ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
        }
    }
}
