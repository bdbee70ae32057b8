/*
 * Drives the real form through Harness, one test per job a user does: opening a site, testing the
 * connection, writing the connection into Web.config, full and modified updates, and the log. Each
 * test sets up the release beside the tool, the site folder and the database, runs its steps on
 * the form's thread, then checks message boxes, files and database rows.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using static VerticalPlatformAdminUpdate.Tests.Harness;

namespace VerticalPlatformAdminUpdate.Tests
{
    /// <summary>One test a job, each run through the form as a user runs it.</summary>
    public class JobTests
    {
        [Fact]
        public void StartShowsTheReleaseVersionInTheTitle()
        {
            using (Harness harness = new Harness())
            {
                // No tool setting is changed, so the title ends in the Version from the tool's own
                // config file.
                harness.Run(form => Assert.Equal("VerticalPlatform Admin Update " + ConfigurationManager.AppSettings["Version"], form.Text));
            }
        }

        [Fact]
        public void OpenASiteShowsItsVersionAndConnectionFields()
        {
            using (Harness harness = new Harness())
            {
                harness.WriteSite("1.0.0.1");
                // A folder with no Web.config, for the not-found case.
                Directory.CreateDirectory(Path.Combine(harness.Site, "empty"));
                SqlConnectionStringBuilder site = new SqlConnectionStringBuilder(harness.ConnectionString);
                harness.Run(form =>
                {
                    Open(form, harness.Site);
                    Assert.Equal("Version : 1.0.0.1", Control<Label>(form, "lblVersion").Text);
                    Assert.Contains("Current version of VerticalPlatform Admin is : 1.0.0.1", Log(form));
                    // The four fields come from the site's connection string, split into server,
                    // database, user and password.
                    Assert.Equal(new[] { site.DataSource, site.InitialCatalog, site.UserID, site.Password }, Fields(form));

                    Open(form, Path.Combine(harness.Site, "empty"));
                    // Opening a folder without the application clears the label and every field.
                    Assert.Equal("", Control<Label>(form, "lblVersion").Text);
                    Assert.Equal(new[] { "", "", "", "" }, Fields(form));
                });
                // Only one box over the whole run: opening the real site shows none.
                Assert.Equal(new[] { "Application Not Found: VerticalPlatform admin application could not be found on the given folder" }, harness.Boxes);
            }
        }

        [Fact]
        public void TestConnectionLogsInOrSaysWhatIsWrong()
        {
            using (Harness harness = new Harness())
            {
                harness.WriteSite("1.0.0.1");
                harness.Run(form =>
                {
                    Open(form, harness.Site);
                    Click(form, "btnTestConnection");
                    Control<TextBox>(form, "txtDatabase").Text = "";
                    // A blank Database and a Password of one space: the validation box lists both,
                    // so whitespace counts as missing.
                    Control<TextBox>(form, "txtPassword").Text = " ";
                    Click(form, "btnTestConnection");
                    Control<TextBox>(form, "txtDatabase").Text = "VerticalPlatform";
                    Control<TextBox>(form, "txtPassword").Text = "wrong";
                    Click(form, "btnTestConnection");
                });
                // One box per click, in click order.
                Assert.Equal(3, harness.Boxes.Count);
                Assert.Equal("SQL Server Login Successfull: Successfull", harness.Boxes[0]);
                Assert.Equal("Validation Error: Please provide the below details\n\rDatabase name\n\rPassword\n\r", harness.Boxes[1]);
                Assert.StartsWith("SQL Server Login failed: ", harness.Boxes[2]);
            }
        }

        [Fact]
        public void UpdateConfigFileWritesTheFieldsIntoWebConfig()
        {
            using (Harness harness = new Harness())
            {
                harness.WriteSite("1.0.0.1");
                string server = "127.0.0.1," + harness.ConnectionString.Split(',', ';')[1];
                harness.Run(form =>
                {
                    Open(form, harness.Site);
                    Control<TextBox>(form, "txtServer").Text = server;
                    Click(form, "btnUpdateConfig");
                });
                string webConfig = Path.Combine(harness.Site, "Web.config");
                XmlDocument doc = new XmlDocument();
                doc.Load(webConfig);
                Assert.Equal("Data Source=" + server + ";Initial Catalog=VerticalPlatform;User ID=vp;Password=secret",
                    doc.SelectSingleNode("/configuration/connectionStrings/add[@name='VerticalPlatform']/@connectionString").Value);
                // The tool leaves Web.config read-only after writing it.
                Assert.True(new FileInfo(webConfig).IsReadOnly);
                Assert.Equal(new[] { "Update Successfull: Successfully updated configuration file" }, harness.Boxes);
            }
        }

        [Fact]
        public void FullCopyUpdatesFilesScriptsAndVersions()
        {
            using (Harness harness = new Harness())
            {
                SetToolSetting("Version", "1.0.0.3");
                harness.WriteSite("1.0.0.1");
                harness.Sql("INSERT INTO adminMetaData (name, value) VALUES ('Version', '1.0.0.1')");
                Write(Path.Combine(harness.Site, "sub/gone.txt"), "old");
                // An empty file in DeleteFiles marks the site file at the same relative path for
                // deletion.
                Write("DeleteFiles/sub/gone.txt", "");
                Write(Path.Combine(harness.Site, "bin/app.dll"), "old");
                // The site's copy is read-only, yet the replace must still land; it is expected
                // read-only again afterwards.
                File.SetAttributes(Path.Combine(harness.Site, "bin/app.dll"), FileAttributes.ReadOnly);
                Write("AllFiles/bin/app.dll", "new");
                File.SetLastWriteTime(Path.Combine(ToolFolder, "AllFiles/bin/app.dll"), new DateTime(2000, 1, 1));
                Write("AllFiles/newdir/page.aspx", "page");
                Write("Scripts/script_1.0.0.1.sql", "INSERT INTO adminMetaData (name, value) VALUES ('ran', '1');");
                // The GO line splits this script into two batches.
                Write("Scripts/script_1.0.0.2.sql", "CREATE TABLE release2 (id INTEGER);\nGO\nINSERT INTO adminMetaData (name, value) VALUES ('ran', '2');");
                Write("Scripts/script_1.0.0.3.sql", "UPDATE adminMetaData SET value = value || ',3' WHERE name = 'ran';");
                Write("Scripts/script_1.0.0.4.sql", "UPDATE adminMetaData SET value = value || ',4' WHERE name = 'ran';");
                // DeleteFiles.xml names a file of the tool's own release folder, expected removed
                // after the update.
                Write("DeleteFiles.xml", "<Files><File><Name>old.txt</Name><Path>Files</Path></File></Files>");
                Write("Files/old.txt", "");
                // Lower bound for the copied dll's write time; its source's year-2000 time is far
                // below it, so the copy must carry a fresh time.
                DateTime start = DateTime.Now.AddMinutes(-1);
                string browsed = Path.Combine(Path.GetDirectoryName(harness.Site), "browsed");
                Directory.CreateDirectory(browsed);
                File.Copy(Path.Combine(harness.Site, "Web.config"), Path.Combine(browsed, "Web.config"));

                harness.Run(form =>
                {
                    // Another folder browsed to first, then the site's path typed in.
                    Open(form, browsed);
                    Control<TextBox>(form, "txtPath").Text = harness.Site;
                    // The update works on the typed path, not the browsed folder: the label then
                    // shows the site's new version.
                    harness.Update(form);
                    Assert.Equal("Version : 1.0.0.3", Control<Label>(form, "lblVersion").Text);
                });

                Assert.Equal(new[] { "Update Status: VerticalPlatform Admin Application successfully updated to Version 1.0.0.3" }, harness.Boxes);
                Assert.False(File.Exists(Path.Combine(harness.Site, "sub/gone.txt")));
                FileInfo dll = new FileInfo(Path.Combine(harness.Site, "bin/app.dll"));
                Assert.Equal("new", File.ReadAllText(dll.FullName));
                Assert.True(dll.IsReadOnly);
                Assert.True(dll.LastWriteTime > start);
                Assert.Equal("page", File.ReadAllText(Path.Combine(harness.Site, "newdir/page.aspx")));
                Assert.Equal("2,3", harness.MetaData("ran"));
                harness.Sql("INSERT INTO release2 (id) VALUES (1)");
                Assert.Equal("1.0.0.3", harness.MetaData("Version"));
                // The space before "/>" differs from what WriteSite wrote, so Web.config was
                // rewritten, not just left as it was.
                Assert.Contains("<add key=\"Version\" value=\"1.0.0.3\" />", File.ReadAllText(Path.Combine(harness.Site, "Web.config")));
                Assert.False(File.Exists(Path.Combine(ToolFolder, "Files/old.txt")));
            }
        }

        [Fact]
        public void ModifiedFilesApplyTheFileMapOnlyForTheNextRevision()
        {
            using (Harness harness = new Harness())
            {
                // Modified applies FileMap.xml: each entry names a file, a site folder and copy,
                // delete or append, with the source in Files.
                SetToolSetting("UpdateType", "Modified");
                SetToolSetting("Version", "1.0.0.2");
                harness.WriteSite("1.0.0.1");
                harness.Sql("INSERT INTO adminMetaData (name, value) VALUES ('Version', '1.0.0.1')");
                // Scripts exists but holds no script, so only files change.
                Directory.CreateDirectory(Path.Combine(ToolFolder, "Scripts"));
                Write(Path.Combine(harness.Site, "admin/gone.aspx"), "old");
                Write(Path.Combine(harness.Site, "admin/log.txt"), "first");
                Write("Files/new.aspx", "new");
                Write("Files/log.txt", "second");
                Write("FileMap.xml", "<Files>" +
                    "<File><Name>new.aspx</Name><Path>admin</Path><Option>copy</Option></File>" +
                    "<File><Name>gone.aspx</Name><Path>admin</Path><Option>delete</Option></File>" +
                    "<File><Name>log.txt</Name><Path>admin</Path><Option>append</Option></File></Files>");

                harness.Run(form =>
                {
                    Open(form, harness.Site);
                    Click(form, "btnUpdate"); // pressed twice, it updates once
                    harness.Update(form);
                    Assert.Equal("new", File.ReadAllText(Path.Combine(harness.Site, "admin/new.aspx")));
                    Assert.False(File.Exists(Path.Combine(harness.Site, "admin/gone.aspx")));
                    // Append adds the release file after a line break; had the doubled press run
                    // the update twice, the file would read first, second, second.
                    Assert.Equal("first" + Environment.NewLine + "second", File.ReadAllText(Path.Combine(harness.Site, "admin/log.txt")));

                    SetToolSetting("Version", "1.0.0.4");
                    Write("Files/next.aspx", "next");
                    Write("FileMap.xml", "<Files><File><Name>next.aspx</Name><Path>admin</Path><Option>copy</Option></File></Files>");
                    harness.Update(form);
                    Assert.Contains("Cannot update VerticalPlatform Admin Application. Older version of VerticalPlatform Admin Application at selected location", Log(form));
                });
                Assert.False(File.Exists(Path.Combine(harness.Site, "admin/next.aspx")));
            }
        }

        [Fact]
        public void LogLinesGoToTheLogFileAndClearLogsEmptiesTheBox()
        {
            using (Harness harness = new Harness())
            {
                // The log file lies in the tool's folder; deleting it first leaves only this run's
                // lines.
                string logFile = Path.Combine(ToolFolder, "Logs/information.log");
                File.Delete(logFile);
                harness.WriteSite("1.0.0.1");
                harness.Run(form =>
                {
                    Open(form, harness.Site);
                    Assert.NotEqual("", Log(form));
                    Click(form, "btnClearLog");
                    Assert.Equal("", Log(form));
                });
                // Clear Log empties only the box: the file still holds the line written when the
                // site was opened.
                Assert.Contains(" : Current version of VerticalPlatform Admin is : 1.0.0.1", File.ReadAllText(logFile));
            }
        }
    }
}
