// Stand-in for the site's SQL Server: no SQL Server runs on these machines and no registry serves one.
// It speaks as much of TDS as System.Data.SqlClient uses and hands the SQL on to SQLite.
// Settings: settings.json beside it, each overridable by a Key=Value argument; Port=0 takes a free port.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;

var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
foreach (JsonProperty setting in JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).RootElement.EnumerateObject())
{
    settings[setting.Name] = setting.Value.ToString();
}
foreach (string arg in args)
{
    int split = arg.IndexOf('=');
    settings[arg[..split]] = arg[(split + 1)..];
}

string connectionString = new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(settings["DatabaseFile"]) }.ToString();
using (var schema = new SqliteConnection(connectionString))
{
    schema.Open();
    using var command = schema.CreateCommand();
    command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
    command.ExecuteNonQuery();
}

var listener = new TcpListener(IPAddress.Loopback, int.Parse(settings["Port"]));
listener.Start();
Console.WriteLine("Listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => new TdsSession(client, settings, connectionString).Run()) { IsBackground = true }.Start();
}
