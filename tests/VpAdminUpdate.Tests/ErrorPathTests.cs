/*
 * Checks that Update fails without moving the site's version when a release script or the version
 * record fails, and that a site already at the tool's version gets no files. Each test builds its
 * own Harness world and reads the result from message boxes, the database and Web.config.
 */
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;
using static VerticalPlatformAdminUpdate.Tests.Harness;

namespace VerticalPlatformAdminUpdate.Tests
{
    /// <summary>The rules and error paths that Update rests on.</summary>
    public class ErrorPathTests
    {
        [Fact]
        public void FailingScriptOrVersionRecordFailsTheUpdateAndKeepsTheVersions()
        {
            using (Harness harness = new Harness())
            {
                SetToolSetting("Version", "1.0.0.3");
                harness.WriteSite("1.0.0.1");
                harness.Sql("INSERT INTO adminMetaData (name, value) VALUES ('Version', '1.0.0.1')");
                Write("AllFiles/default.aspx", "new");
                Write("Scripts/script_1.0.0.2.sql", "CREATE TABLE release2 (id INTEGER);");
                // An incomplete statement, so the last script fails.
                Write("Scripts/script_1.0.0.3.sql", "CREATE TABLE broken (");

                harness.Run(form =>
                {
                    Open(form, harness.Site);
                    harness.Update(form);
                });

                // The SQL error box comes first, then the closing status box that Harness.Update
                // waits for.
                Assert.StartsWith("SQL Server Error: ", harness.Boxes[0]);
                Assert.Equal("Update Status: VerticalPlatform Admin Application updation failded.", harness.Boxes[1]);
                // release2 is absent, so the earlier script's table was undone along with the
                // failing one rather than kept.
                Assert.Throws<SqlException>(() => harness.Sql("INSERT INTO release2 (id) VALUES (1)"));
                Assert.Equal("1.0.0.1", harness.MetaData("Version"));
                Assert.Contains("<add key=\"Version\" value=\"1.0.0.1\"/>", File.ReadAllText(Path.Combine(harness.Site, "Web.config")));

                // The scripts now commit, but the database refuses to record the new version.
                Write("Scripts/script_1.0.0.3.sql", "CREATE TABLE release3 (id INTEGER);");
                harness.Sql("CREATE TRIGGER refuse BEFORE INSERT ON adminMetaData BEGIN SELECT RAISE(ABORT, 'denied'); END");
                harness.Run(form =>
                {
                    Open(form, harness.Site);
                    harness.Update(form);
                });

                Assert.Equal("Update Status: VerticalPlatform Admin Application updation failded.", harness.Boxes.Last());
                Assert.Equal("1.0.0.1", harness.MetaData("Version"));
                Assert.Contains("<add key=\"Version\" value=\"1.0.0.1\"/>", File.ReadAllText(Path.Combine(harness.Site, "Web.config")));
            }
        }

        [Fact]
        public void SiteAtTheNewVersionCopiesNothing()
        {
            using (Harness harness = new Harness())
            {
                SetToolSetting("Version", "1.0.0.2");
                harness.WriteSite("1.0.0.2");
                harness.Sql("INSERT INTO adminMetaData (name, value) VALUES ('Version', '1.0.0.1')");
                Write("AllFiles/default.aspx", "new");
                // An empty Scripts folder: the release has no scripts to run.
                Directory.CreateDirectory(Path.Combine(ToolFolder, "Scripts"));

                harness.Run(form =>
                {
                    Open(form, harness.Site);
                    harness.Update(form);
                    // The Web.config version equals the tool's, so the update stops here although
                    // the database row still says 1.0.0.1.
                    Assert.Contains("VerticalPlatform Admin Application is upto date", Log(form));
                });
                Assert.False(File.Exists(Path.Combine(harness.Site, "default.aspx")));
            }
        }
    }
}
