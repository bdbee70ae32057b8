using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace VerticalPlatformAdminUpdate.Tests
{
    /// <summary>
    /// One test's world: a SQL Server stand-in on a free local port with its own database, a site
    /// folder, a release beside the tool, and the real form run as Program runs it, with every
    /// message box it shows recorded and closed.
    /// </summary>
    sealed class Harness : IDisposable
    {
        public static readonly string ToolFolder;
        static readonly string[] ReleaseItems = { "AllFiles", "DeleteFiles", "Files", "Scripts", "FileMap.xml", "DeleteFiles.xml" };
        static readonly FieldInfo ConfigSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);

        readonly string _folder = Path.Combine(Path.GetTempPath(), "vpadminupdate-" + Guid.NewGuid().ToString("N"));
        readonly Process _server;
        readonly List<string> _boxes = new List<string>();
        readonly HashSet<Form> _closed = new HashSet<Form>();

        public readonly string Site;
        public readonly string ConnectionString;

        /// <summary>
        /// xunit's test AppDomain has, under Mono, a base directory without the trailing separator
        /// that a program's own domain has; the tool appends its release's names to it.
        /// </summary>
        static Harness()
        {
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            setup.ApplicationBase = setup.ApplicationBase.TrimEnd('/') + "/";
            ToolFolder = AppDomain.CurrentDomain.BaseDirectory;
        }

        public Harness()
        {
            Site = Path.Combine(_folder, "site");
            Directory.CreateDirectory(Site);
            string root = ToolFolder;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            string configuration = new DirectoryInfo(ToolFolder).Parent.Name;
            _server = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" Port=0 \"DatabaseFile={1}\"",
                Path.Combine(root, "stubs/SqlServer/bin", configuration, "net10.0/SqlServer.dll"), Path.Combine(_folder, "database.db")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            string port = _server.StandardOutput.ReadLine().Split(':').Last();
            ConnectionString = "Data Source=localhost," + port + ";Initial Catalog=VerticalPlatform;User ID=vp;Password=secret";
        }

        /// <summary>The message boxes shown so far, each as "caption: text".</summary>
        public List<string> Boxes
        {
            get { lock (_boxes) return _boxes.ToList(); }
        }

        public void WriteSite(string version)
        {
            Write(Path.Combine(Site, "Web.config"), "<configuration><appSettings><add key=\"Version\" value=\"" + version + "\"/></appSettings>" +
                "<connectionStrings><add name=\"VerticalPlatform\" connectionString=\"" + ConnectionString + "\"/></connectionStrings></configuration>");
        }

        /// <summary>Writes a file, with its folders, at a path below the tool's folder or an absolute one.</summary>
        public static void Write(string path, string text)
        {
            path = Path.Combine(ToolFolder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Sets a key of the tool's own appSettings, as a release's VpAdminUpdate.exe.config would, in
        /// the settings that Mono's ConfigurationManager has read; Dispose has them read anew.
        /// </summary>
        public static void SetToolSetting(string key, string value)
        {
            object configSystem = ConfigSystem.GetValue(null);
            Configuration config = (Configuration)configSystem.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configSystem);
            config.AppSettings.Settings[key].Value = value;
        }

        public void Sql(string sql)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>A value of adminMetaData, read through the stored procedure the tool calls.</summary>
        public string MetaData(string name)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                SqlCommand command = new SqlCommand("adminMetaData_GetMetaData", connection) { CommandType = CommandType.StoredProcedure };
                command.Parameters.AddWithValue("name", name);
                connection.Open();
                return command.ExecuteScalar()?.ToString();
            }
        }

        /// <summary>
        /// Runs the form as Program does, on a UI thread of its own, and the test's steps once it
        /// has loaded; a UI-thread timer records and closes every message box, on any thread.
        /// </summary>
        public void Run(Action<VpAdminUpdate> steps)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                VpAdminUpdate form = new VpAdminUpdate();
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (sender, e) => CloseBoxes();
                timer.Start();
                form.Load += (sender, e) => form.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        steps(form);
                    }
                    catch (Exception e2)
                    {
                        error = e2;
                    }
                    form.Close();
                }));
                Application.Run(form);
                timer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        void CloseBoxes()
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
            {
                if (open.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm" && _closed.Add(open))
                {
                    string text = (string)open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(open);
                    lock (_boxes) _boxes.Add(open.Text + ": " + text);
                    open.BeginInvoke(new Action(open.Close));
                }
            }
        }

        public static T Control<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        public static void Click(Form form, string button)
        {
            Control<Button>(form, button).PerformClick();
        }

        /// <summary>Presses Update and pumps messages until its worker shows its closing "Update Status" box.</summary>
        public void Update(Form form)
        {
            int shown = Boxes.Count(box => box.StartsWith("Update Status: "));
            Click(form, "btnUpdate");
            Stopwatch watch = Stopwatch.StartNew();
            while (Boxes.Count(box => box.StartsWith("Update Status: ")) == shown)
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(60))
                {
                    throw new TimeoutException("Update did not end in time.");
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>What Browse does once the folder dialog answers OK with the given folder.</summary>
        public static void Open(Form form, string folder)
        {
            Control<TextBox>(form, "txtPath").Text = folder;
            form.GetType().GetMethod("ShowSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        }

        /// <summary>Server, Database, Username and Password, as the form shows them.</summary>
        public static string[] Fields(Form form)
        {
            return new[] { "txtServer", "txtDatabase", "txtUsername", "txtPassword" }.Select(name => Control<TextBox>(form, name).Text).ToArray();
        }

        public static string Log(Form form)
        {
            return Control<RichTextBox>(form, "rtbLog").Text;
        }

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
            object configSystem = ConfigSystem.GetValue(null);
            configSystem.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(configSystem, null);
            foreach (string item in ReleaseItems.Select(item => Path.Combine(ToolFolder, item)))
            {
                if (Directory.Exists(item))
                {
                    Directory.Delete(item, true);
                }
                File.Delete(item);
            }
            Directory.Delete(_folder, true);
        }
    }
}
