/*
 * A Windows Forms tool that upgrades an installed web application, in a folder the user picks, to
 * the version set in this tool's own AppSettings. Picking a folder reads the target's Web.config
 * to show its current version and fill in the database fields. Pressing Update starts DoUpdate on
 * a background thread, which copies, deletes or appends files from folders beside the tool, runs
 * versioned SQL scripts in one transaction, and then writes the new version into the database and
 * into Web.config. Each step logs through WriteLog and clears the shared _isUpdateSuccessfull flag
 * when it fails, and the final message depends on that flag. Log writes, the version label and
 * connection-string reads are marshalled to the UI thread with Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Threading;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace VerticalPlatformAdminUpdate
{
    public class VpAdminUpdate : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtPath;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.TextBox txtDatabase;
        private System.Windows.Forms.Label lblDatabase;
        private System.Windows.Forms.TextBox txtServer;
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.Button btnUpdate;
        private System.Windows.Forms.Button btnUpdateConfig;
        private System.Windows.Forms.Label lblVersion;
        private System.Windows.Forms.RichTextBox rtbLog;
        private System.Windows.Forms.Button btnTestConnection;
        private System.Windows.Forms.Button btnClearLog;
        /// <summary>
        /// Outcome flag shared by every step of a run. DoUpdate sets it to true at the start, any
        /// failing helper sets it to false, and DoUpdate reads it afterwards to decide whether the
        /// database and config steps run and which final message is shown.
        /// </summary>
        private bool _isUpdateSuccessfull = false;
        private string _vpAdminRootPath;
        /// <summary>
        /// Holds the worker that runs DoUpdate. btnUpdate_Click checks IsAlive so a second click
        /// during a run does not start a parallel update.
        /// </summary>
        private Thread _updateThread;

        public VpAdminUpdate()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Appends the version this tool installs to the window title. If the Version setting is
        /// missing or cannot be parsed, GetNewVersion logs the error and returns null, and the
        /// title is left as it is.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Version version = GetNewVersion();
            if (version != null)
            {
                this.Text = this.Text + " " + version.ToString();
            }
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            // Only a confirmed choice updates the path box and reloads the settings. Cancelling
            // leaves the earlier path and fields unchanged.
            if (this.folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                this.txtPath.Text = this.folderBrowserDialog.SelectedPath;
                ShowSettings();
            }
        }

        /// <summary>
        /// Plain string concatenation with no check or normalisation. A path that already ends in a
        /// backslash gives a doubled separator, which Windows path APIs accept.
        /// </summary>
        private string GetWebConfigPath()
        {
            return txtPath.Text + "\\Web.config";
        }

        /// <summary>
        /// Gate used before every action on the target folder. It needs a non-empty path that
        /// exists and contains Web.config, and it shows an error box itself, so callers only branch
        /// on the result.
        /// </summary>
        private bool IsVerticalPlatformAdminFound()
        {
            if (this.txtPath.Text == string.Empty || !Directory.Exists(this.txtPath.Text) || !File.Exists(GetWebConfigPath()))
            {
                MessageBox.Show("VerticalPlatform admin application could not be found on the given folder", "Application Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        private void ClearSettings()
        {
            lblVersion.Text = string.Empty;
            txtServer.Text = string.Empty;
            txtDatabase.Text = string.Empty;
            txtUsername.Text = string.Empty;
            txtPassword.Text = string.Empty;
        }

        /// <summary>
        /// Called after a folder is picked. _vpAdminRootPath is copied from the path box here and
        /// again when Update is pressed, and the file steps use that copy as the target root.
        /// </summary>
        private void ShowSettings()
        {
            // When the folder is rejected, the else branch wipes the version and connection fields
            // so stale values from an earlier folder cannot be used.
            if (IsVerticalPlatformAdminFound())
            {
                _vpAdminRootPath = txtPath.Text;

                XmlDocument doc = new XmlDocument();
                // Loaded once here for the connection-string fallback below. GetCurrentVersion
                // loads the same file again on its own.
                doc.Load(GetWebConfigPath());

                Version version = GetCurrentVersion();
                if (version != null)
                {
                    this.lblVersion.Text = "Version : " + version.ToString();
                    WriteLog("Current version of VerticalPlatform Admin is : " + version.ToString());
                }
                else
                {
                    WriteLog("Current version could not be found in web.config");
                }

                // Looks first at the connection string named VerticalPlatform in the configuration
                // of the running updater process, not in the target's Web.config. Only when that
                // entry is absent is the target's file parsed.
                if (System.Configuration.ConfigurationManager.ConnectionStrings["VerticalPlatform"] != null)
                {
                    // SqlConnectionStringBuilder parses by key, so the order of parts and any
                    // extra keys in the string do not matter on this path.
                    System.Data.SqlClient.SqlConnectionStringBuilder conSettings = new System.Data.SqlClient.SqlConnectionStringBuilder(System.Configuration.ConfigurationManager.ConnectionStrings["VerticalPlatform"].ConnectionString);
                    txtServer.Text = conSettings.DataSource;
                    txtDatabase.Text = conSettings.InitialCatalog;
                    txtUsername.Text = conSettings.UserID;
                    txtPassword.Text = conSettings.Password;
                }
                else
                {
                    WriteLog("Getting DB Connection settings from app folder Web.config");
                    XmlNode conNode = doc.SelectSingleNode("/configuration/connectionStrings/add[@name='VerticalPlatform']");

                    if (conNode != null)
                    {
                        // The fallback parses by position, not by key. It expects exactly this
                        // order, for example "Data Source=srv;Initial Catalog=db;User
                        // ID=u;Password=p", and GetValue keeps the text after the '=' in each
                        // part.
                        string[] settings = conNode.Attributes["connectionString"].InnerText.Split(new char[] { ';' });

                        try
                        {
                            txtServer.Text = GetValue(settings[0], "Data Source");
                            txtDatabase.Text = GetValue(settings[1], "Initial Catalog");
                            txtUsername.Text = GetValue(settings[2], "User ID");
                            txtPassword.Text = GetValue(settings[3], "Password");
                        }
                        catch { }
                    }
                    else
                    {
                        WriteLog("Connection string could not be found in web.config");
                    }
                }
            }
            else
            {
                ClearSettings();
            }
        }

        /// <summary>
        /// Returns the text after the first '=' and up to any second '='. For "User ID=u" that is
        /// "u". An element with no '=' throws, which ShowSettings catches.
        /// </summary>
        private string GetValue(string element, string name)
        {
            return element.Split("=".ToCharArray())[1];
        }

        private void btnUpdate_Click(object sender, System.EventArgs e)
        {
            // Both conditions must pass: no update may be running, and the target folder must be
            // valid. _vpAdminRootPath is refreshed so the worker uses the path as it was when the
            // button was clicked.
            if ((_updateThread == null || !_updateThread.IsAlive) && IsVerticalPlatformAdminFound())
            {
                _vpAdminRootPath = txtPath.Text;
                _updateThread = new Thread(new ThreadStart(this.DoUpdate));
                _updateThread.Start();
            }
        }

        private string GetFileMapXml()
        {
            return AppDomain.CurrentDomain.BaseDirectory + @"FileMap.xml";
        }

        private bool IsUpdateAllFiles()
        {
            Version currentVersion = GetCurrentVersion();
            Version update = GetNewVersion();
            if (currentVersion == null || update == null)
            {
                this._isUpdateSuccessfull = false;
                return false;
            }
            int res = update.CompareTo(currentVersion);
            if (res == 0)
            {
                WriteLog("VerticalPlatform Admin Application is upto date");
                return false;
            }
            else if (res > 0)
            {
                return true;
            }
            else
            {
                WriteLog("Newer version of VerticalPlatform Admin Application at selected location");
                return false;
            }
        }

        /// <summary>
        /// Same comparison, but against the version stored in the database. A null result means the
        /// stored text could not be parsed. This returns false without clearing the success flag,
        /// so the scripts are skipped.
        /// </summary>
        private bool IsUpdateDatabaseScripts()
        {
            Version update = GetNewVersion();
            Version databaseVersion = GetCurrentDatabaseVersion();
            if (update == null || databaseVersion == null)
            {
                return false;
            }
            int res = update.CompareTo(databaseVersion);
            if (res == 0)
            {
                WriteLog("Database is upto date");
                return false;
            }
            else if (res > 0)
            {
                return true;
            }
            else
            {
                WriteLog("Current database version is higher than then update");
                return false;
            }
        }

        private bool IsUpdateModifiedFiles()
        {
            Version currentVersion = GetCurrentVersion();
            Version update = GetNewVersion();
            if (currentVersion == null || update == null)
            {
                this._isUpdateSuccessfull = false;
                return false;
            }
            int res = update.CompareTo(currentVersion);
            if (res == 0)
            {
                WriteLog("VerticalPlatform Admin Application is upto date");
                return false;
            }
            else if (res > 0)
            {
                if (update.Revision == currentVersion.Revision + 1)
                {
                    return true;
                }
                else
                {
                    WriteLog("Cannot update VerticalPlatform Admin Application. Older version of VerticalPlatform Admin Application at selected location");
                    return false;
                }
            }
            else
            {
                WriteLog("Newer version of VerticalPlatform Admin Application at selected location");
                return false;
            }
        }

        /// <summary>
        /// Creates a missing target directory so the copies into it can succeed. A failed creation
        /// clears the success flag but does not stop the caller, which still tries to copy each
        /// file and logs those failures too.
        /// </summary>
        private void CheckDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
            {
                WriteLog("Directory : " + path + " does not exist");
                try
                {
                    WriteLog("Creating directory " + path);
                    Directory.CreateDirectory(path);
                    WriteLog("Successfull.");
                }
                catch
                {
                    WriteLog("Failed");
                    this._isUpdateSuccessfull = false;
                }
            }
        }

        /// <summary>
        /// Overwrites an existing destination. A read-only flag is cleared first because File.Copy
        /// cannot overwrite a read-only file, and the flag is put back afterwards. Any exception is
        /// logged and clears the success flag instead of ending the run.
        /// </summary>
        private void CopyFile(string source, string destination)
        {
            try
            {
                WriteLog("Copying file " + source + " to " + destination);
                if (File.Exists(destination))
                {
                    FileInfo des = new FileInfo(destination);
                    bool attributeChanged = false;
                    if (des.IsReadOnly)
                    {
                        des.Attributes = FileAttributes.Normal;
                        attributeChanged = true;
                    }
                    // FileInfo 'des' was created before this copy. The later Extension check and
                    // attribute reset only need the path, so it is not refreshed.
                    File.Copy(source, destination, true);

                    // File.Copy keeps the source's last-write time. For .dll files it is set to
                    // the current time instead. A failure here is only logged and does not fail
                    // the copy.
                    if (des.Extension.ToLower() == ".dll")
                    {
                        try
                        {
                            File.SetLastWriteTime(destination, DateTime.Now);
                        }
                        catch (Exception ex)
                        {
                            WriteLog("Modifying last time of file : " + destination + " failed. Error : " + ex.ToString());
                        }
                    }
                    if (attributeChanged)
                    {
                        // Restores the read-only flag only, replacing every other attribute the
                        // file had.
                        des.Attributes = FileAttributes.ReadOnly;
                    }
                }
                else
                {
                    File.Copy(source, destination);
                }
                WriteLog("Successfull.");
            }
            catch (Exception e)
            {
                WriteLog("Failed");
                WriteLog(e.ToString());
                this._isUpdateSuccessfull = false;
            }
        }

        /// <summary>
        /// Deleting a file that is already absent counts as success and writes nothing to the log.
        /// Only an exception clears the success flag.
        /// </summary>
        private void DeleteFile(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    WriteLog("Deleting file " + file);
                    File.Delete(file);
                    WriteLog("Successfull.");
                }
            }
            catch
            {
                WriteLog("Failed");
                this._isUpdateSuccessfull = false;
            }
        }

        /// <summary>
        /// A missing destination is created empty first, so append mode always has a file to open.
        /// A newline is written before the source text, so the appended content starts on its own
        /// line even when the destination does not end with one.
        /// </summary>
        private void AppendToFile(string source, string destination)
        {
            try
            {
                if (!File.Exists(destination))
                {
                    File.Create(destination).Dispose();
                }
                WriteLog("Appending file " + source + " content to " + destination);
                using (StreamWriter w = File.AppendText(destination))
                {
                    using (StreamReader r = new StreamReader(source))
                    {
                        string sourcefile = r.ReadToEnd();
                        w.WriteLine();
                        w.Write(sourcefile);
                    }
                }
                WriteLog("Successfull.");
            }
            catch
            {
                WriteLog("Failed");
                this._isUpdateSuccessfull = false;
            }
        }

        /// <summary>
        /// Depth-first walk. Each folder's files are copied before its subfolders are visited, so a
        /// parent directory is created before its children.
        /// </summary>
        private void UpdateAllFiles(string path)
        {
            UpdateFilesInTheFolder(path);
            string[] folders = Directory.GetDirectories(path);
            foreach (string folder in folders)
            {
                UpdateAllFiles(folder);
            }
        }

        /// <summary>
        /// Runs on _updateThread. It does the file step chosen by the UpdateType setting
        /// ("modified" means FileMap.xml, anything else means the AllFiles mirror), then the
        /// database scripts and DeleteFiles.xml cleanup, and finally a version stamp and result
        /// message.
        /// </summary>
        private void DoUpdate()
        {
            this._isUpdateSuccessfull = true;
            bool updateFile = true;
            // Both flags start at true so that the result branch runs even when a step is skipped.
            // For example, if IsUpdateAllFiles returns false because a version is missing, the
            // flag is false and updateDatabase stays true, so the failure message is shown.
            bool updateDatabase = true;
            if (System.Configuration.ConfigurationManager.AppSettings["UpdateType"].ToLower() == "modified")
            {
                updateFile = IsUpdateModifiedFiles();
                if (updateFile)
                {
                    this.UpdateModifiedFiles();
                }
            }
            else
            {
                updateFile = IsUpdateAllFiles();
                if (updateFile)
                {
                    // In full mode, deletions from the DeleteFiles mirror run before the AllFiles
                    // copy. A path that appears in both mirrors is removed and then written again
                    // with the new file.
                    if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"DeleteFiles"))
                    {
                        DeleteFiles(AppDomain.CurrentDomain.BaseDirectory + @"DeleteFiles");
                    }
                    if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"AllFiles"))
                    {
                        UpdateAllFiles(AppDomain.CurrentDomain.BaseDirectory + @"AllFiles");
                    }
                    else
                    {
                        // Without an AllFiles folder the full update cannot happen, so the run is
                        // marked failed and the database step below is skipped.
                        this._isUpdateSuccessfull = false;
                        WriteLog("Directory " + AppDomain.CurrentDomain.BaseDirectory + @"AllFiles Does not exist");
                    }
                }
            }
            // Database scripts and cleanup run only if the file step did not fail. They also run
            // when the files were already current (updateFile false), so a database that lags
            // behind the files can still be brought up.
            if (this._isUpdateSuccessfull)
            {
                Version databaseVersion = GetCurrentDatabaseVersion();
                if (databaseVersion != null)
                {
                    WriteLog("Current Database version : " + databaseVersion.ToString());
                }

                updateDatabase = IsUpdateDatabaseScripts();
                if (updateDatabase)
                {
                    UpdateScripts();
                }
                this.DeleteUnusedFiles();
            }
            // Nothing is reported when neither part needed work. Web.config is stamped with the
            // new version only after a fully successful run.
            if (updateFile || updateDatabase)
            {
                if (this._isUpdateSuccessfull)
                {
                    UpdateConfigVersion();

                    MessageBox.Show("VerticalPlatform Admin Application successfully updated to Version " + GetNewVersion()?.ToString(), "Update Status", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    WriteLog("VerticalPlatform Admin Application updation failed");
                    MessageBox.Show("VerticalPlatform Admin Application updation failded.", "Update Status", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Same depth-first walk as UpdateAllFiles, but over the DeleteFiles mirror.
        /// </summary>
        private void DeleteFiles(string path)
        {
            this.DeleteFilesInTheFolder(path);
            string[] folders = Directory.GetDirectories(path);
            foreach (string folder in folders)
            {
                DeleteFiles(folder);
            }
        }

        private void DeleteFilesInTheFolder(string updaterFolderPath)
        {
            string baseRoot = AppDomain.CurrentDomain.BaseDirectory + "DeleteFiles";
            // Turns the mirror folder into a path relative to the target root by removing the
            // mirror root. For example, "...\DeleteFiles\bin" becomes "\bin", and files in it map
            // to _vpAdminRootPath + "\bin\" + name. The files in the mirror are only used for
            // their names.
            string baseUpdaterFileRoot = updaterFolderPath.Replace(baseRoot, "");
            string[] files = Directory.GetFiles(updaterFolderPath);
            foreach (string file in files)
            {
                FileInfo sourceFile = new FileInfo(file);
                if (baseUpdaterFileRoot == "")
                {
                    DeleteFile(_vpAdminRootPath + "\\" + sourceFile.Name);
                }
                else
                {
                    DeleteFile(_vpAdminRootPath + baseUpdaterFileRoot + "\\" + sourceFile.Name);
                }
            }
        }

        private void UpdateFilesInTheFolder(string updaterFolderPath)
        {
            string baseRoot = AppDomain.CurrentDomain.BaseDirectory + "AllFiles";
            // Same mapping as DeleteFilesInTheFolder. A file at "...\AllFiles\bin\x.dll" is copied
            // to _vpAdminRootPath + "\bin\x.dll", and the mirror root itself maps to the empty
            // string, meaning the target root.
            string baseUpdaterFileRoot = updaterFolderPath.Replace(baseRoot, "");
            string[] files = Directory.GetFiles(updaterFolderPath);
            this.CheckDirectoryExists(_vpAdminRootPath + baseUpdaterFileRoot);

            foreach (string file in files)
            {
                FileInfo sourceFile = new FileInfo(file);
                if (baseUpdaterFileRoot == "")
                {
                    this.CopyFile(file, _vpAdminRootPath + "\\" + sourceFile.Name);
                }
                else
                {
                    this.CopyFile(file, _vpAdminRootPath + baseUpdaterFileRoot + "\\" + sourceFile.Name);
                }
            }
        }

        /// <summary>
        /// Reads FileMap.xml, whose root holds File elements with Name, Path and Option children.
        /// Sources come from the Files folder beside the tool, and destinations are the target root
        /// plus Path plus Name.
        /// </summary>
        private void UpdateModifiedFiles()
        {
            XmlDocument xd = new XmlDocument();
            string basePath = _vpAdminRootPath + "\\";

            if (System.IO.File.Exists(GetFileMapXml()))
            {

                xd.Load(GetFileMapXml());

                XmlNodeList nl = xd.DocumentElement.SelectNodes("File");

                foreach (System.Xml.XmlNode n in nl)
                {
                    string file = GetText(n.SelectSingleNode("Name"));
                    string path = GetText(n.SelectSingleNode("Path"));
                    string option = GetText(n.SelectSingleNode("Option"));
                    // Entries without a Name or a Path are skipped silently, and so are options
                    // other than copy, delete or append (matched without regard to case).
                    if (file != string.Empty && path != string.Empty)
                    {
                        string source = AppDomain.CurrentDomain.BaseDirectory + "Files\\" + file;
                        string destination = basePath + path + "\\" + file;
                        switch (option.ToLower())
                        {
                            case "copy":
                                CopyFile(source, destination);
                                break;
                            case "delete":
                                DeleteFile(destination);
                                break;
                            case "append":
                                AppendToFile(source, destination);
                                break;
                        }
                    }
                }
            }
            else
            {
                WriteLog(GetFileMapXml() + " does not exist. No files to update.");
            }
        }

        private Version GetCurrentDatabaseVersion()
        {
            string versionText = "0.0.0.0";
            Version databaseVersion = null;
            try
            {
                using (SqlConnection conn = new SqlConnection(GetConnectionString()))
                {
                    SqlCommand command = new SqlCommand("adminMetaData_GetMetaData", conn);
                    SqlParameter nameParameter =
                        new SqlParameter("name", "Version");
                    command.Parameters.Add(nameParameter);
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    conn.Open();
                    SqlDataReader reader = command.ExecuteReader();
                    if (reader.Read())
                    {
                        // Only the first column of the first row is used.
                        versionText = reader.GetValue(0).ToString();
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog("Could not retrieve the current version from database");
                WriteLog(e.ToString());
            }

            try
            {
                databaseVersion = new Version(versionText);
            }
            catch (Exception e)
            {
                WriteLog("Could not create the current databse version.");
                WriteLog(e.ToString());
            }
            return databaseVersion;
        }

        private string GetScriptsPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory + "Scripts";
        }
        /// <summary>
        /// Checks the connection again, collects the Scripts folder files named like
        /// "script_&lt;version&gt;.sql", and runs those newer than the database and not newer than
        /// the package, in ascending version order, inside one transaction.
        /// </summary>
        private void UpdateScripts()
        {
            if (ValidateConnectionString())
            {
                Version version = GetNewVersion();
                Version databaseVersion = GetCurrentDatabaseVersion();
                if (version == null || databaseVersion == null)
                {
                    this._isUpdateSuccessfull = false;
                    MessageBox.Show("Versions are not properly specified", "Version Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                string[] files = System.IO.Directory.GetFiles(GetScriptsPath());
                SortedList<Version, string> scriptFiles = new SortedList<Version, string>();
                foreach (string s in files)
                {
                    FileInfo file = new FileInfo(s);
                    if (file.Name.ToLower().StartsWith("script") && file.Extension.ToLower() == ".sql")
                    {
                        try
                        {
                            Version v = new Version(file.Name.Replace(".sql", "").Split("_".ToCharArray())[1]);
                            scriptFiles.Add(v, s);
                        }
                        catch (Exception e)
                        {
                            WriteLog("Error occured while reading script file " + file.Name + ". This script file will be ignored.");
                            WriteLog(e.ToString());
                        }
                    }
                }

                foreach (Version v in scriptFiles.Keys)
                {
                    WriteLog("Found script file " + scriptFiles[v]);
                }

                using (Microsoft.Data.SqlClient.SqlConnection myConnection = new Microsoft.Data.SqlClient.SqlConnection(GetConnectionString()))
                {
                    // Scripts go through SMO's ServerConnection instead of a plain SqlCommand.
                    // That executes multi-batch script text and lets the whole set share one
                    // transaction.
                    Microsoft.SqlServer.Management.Smo.Server smoServer = new Microsoft.SqlServer.Management.Smo.Server(new Microsoft.SqlServer.Management.Common.ServerConnection(myConnection));

                    try
                    {
                        smoServer.ConnectionContext.BeginTransaction();
                        foreach (Version scriptVersion in scriptFiles.Keys)
                        {
                            if (scriptVersion.CompareTo(databaseVersion) > 0 && scriptVersion.CompareTo(version) <= 0)
                            {
                                WriteLog("Executing script file " + scriptFiles[scriptVersion].Substring(scriptFiles[scriptVersion].LastIndexOf(@"\") + 1));
                                string scriptText = System.IO.File.ReadAllText(scriptFiles[scriptVersion]);
                                if (!string.IsNullOrEmpty(scriptText))
                                {
                                    smoServer.ConnectionContext.ExecuteNonQuery(scriptText);
                                    WriteLog("Executed successfully.");
                                }
                                else
                                {
                                    WriteLog("Script file is empty.");
                                }
                            }
                        }
                        smoServer.ConnectionContext.CommitTransaction();
                    }
                    catch (Exception e)
                    {
                        WriteLog("Executing update scripts failed.");
                        WriteLog(e.ToString());
                        WriteLog("Rolling  back transaction");
                        // Any failing script rolls back every script of this run, so the database
                        // stays at its earlier version and the version record below is not
                        // written.
                        smoServer.ConnectionContext.RollBackTransaction();
                        this._isUpdateSuccessfull = false;
                        MessageBox.Show(e.ToString(), "SQL Server Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                if (_isUpdateSuccessfull)
                {
                    UpdateDatabaseVersion();
                }
            }
            else
            {
                this._isUpdateSuccessfull = false;
            }
        }

        /// <summary>
        /// Records the package version in the database metadata, so the next run's
        /// IsUpdateDatabaseScripts sees the database as current. A failure here clears the success
        /// flag, so Web.config is not stamped.
        /// </summary>
        private void UpdateDatabaseVersion()
        {
            Version version = GetNewVersion();
            try
            {
                using (SqlConnection conn = new SqlConnection(GetConnectionString()))
                {
                    SqlCommand command = new SqlCommand("adminMetaData_AddMetaData", conn);
                    SqlParameter nameParameter =
                        new SqlParameter("name", "Version");
                    SqlParameter valueParameter =
                        new SqlParameter("value", version.ToString());
                    command.Parameters.Add(nameParameter);
                    command.Parameters.Add(valueParameter);
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    conn.Open();
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                WriteLog("Could not update the current version to database.");
                WriteLog(e.ToString());
                this._isUpdateSuccessfull = false;
            }
        }

        /// <summary>
        /// Used to re-enter WriteLog and UpdateVersion on the UI thread through Control.Invoke.
        /// </summary>
        private delegate void SetTextCallback(string text);
        /// <summary>
        /// Lets GetConnectionString read text box values on the UI thread while it is called from
        /// the worker.
        /// </summary>
        private delegate string GetTextDelegate(System.Windows.Forms.TextBox txtControl);

        /// <summary>
        /// Safe to call from any thread. From the worker, it blocks through Invoke until the UI
        /// thread has appended the line, so the order of log lines is kept. Each line also goes to
        /// the log file.
        /// </summary>
        private void WriteLog(string text)
        {
            if (this.rtbLog.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(WriteLog);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.rtbLog.AppendText(text);
                this.rtbLog.AppendText(Environment.NewLine);
                WriteLogToFile(text);
            }
        }

        /// <summary>
        /// Turns a missing XML child into an empty string. UpdateModifiedFiles and
        /// DeleteUnusedFiles rely on this to skip incomplete entries.
        /// </summary>
        private string GetText(XmlNode node)
        {
            if (node != null)
            {
                return node.InnerText;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes the form's server, database and credentials into the target's Web.config
        /// connection string. A missing VerticalPlatform entry makes the node null, and the
        /// exception is caught and shown as a failure. The file ends up read-only whatever its
        /// attribute was before.
        /// </summary>
        private void UpdateConfigConnectionString()
        {
            try
            {
                FileInfo file = new FileInfo(GetWebConfigPath());
                file.Attributes = FileAttributes.Normal;
                XmlDocument doc = new XmlDocument();
                doc.Load(GetWebConfigPath());
                XmlNode node = doc.SelectSingleNode("/configuration/connectionStrings/add[@name='VerticalPlatform']");
                node.Attributes["connectionString"].InnerText = GetConnectionString();
                doc.Save(GetWebConfigPath());

                file.Attributes = FileAttributes.ReadOnly;

                MessageBox.Show("Successfully updated configuration file", "Update Successfull", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not update configuration file.", "Updation failed.", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                WriteLog("Could not update web.config with new database settings. " + ex.ToString());
            }
        }

        /// <summary>
        /// The package version comes from this tool's own AppSettings. A missing key passes null to
        /// the Version constructor, which throws, so the error is logged and null is returned.
        /// </summary>
        private Version GetNewVersion()
        {
            Version version = null;
            try
            {
                version = new Version(System.Configuration.ConfigurationManager.AppSettings["Version"]);
            }
            catch (Exception e)
            {
                WriteLog("Could not get the new version.");
                WriteLog(e.ToString());
            }
            return version;
        }

        /// <summary>
        /// The installed version comes from the appSettings Version key in the target's Web.config.
        /// The result is null when the key is absent or its value cannot be parsed. The file must
        /// exist, and callers check this first with IsVerticalPlatformAdminFound.
        /// </summary>
        private Version GetCurrentVersion()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(GetWebConfigPath());
            XmlNode versionNode = doc.SelectSingleNode("/configuration/appSettings/add[@key='Version']");
            Version currentVersion = null;
            if (versionNode != null)
            {
                try
                {
                    currentVersion = new Version(versionNode.Attributes["value"].InnerText);
                }
                catch (Exception e)
                {
                    WriteLog("Could not get the current version.");
                    WriteLog(e.ToString());
                }
            }
            return currentVersion;
        }

        /// <summary>
        /// Marshals the label change to the UI thread when called from the update worker.
        /// </summary>
        private void UpdateVersion(string version)
        {
            if (this.lblVersion.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(UpdateVersion);
                this.Invoke(d, new object[] { version });
            }
            else
            {
                this.lblVersion.Text = "Version : " + version;
            }
        }

        /// <summary>
        /// Stamps the package version into the target Web.config after a successful run. The
        /// read-only flag is cleared before the check, so when the node or version is missing the
        /// file is left writable and only a log line is written.
        /// </summary>
        private void UpdateConfigVersion()
        {
            FileInfo file = new FileInfo(GetWebConfigPath());
            file.Attributes = FileAttributes.Normal;
            XmlDocument doc = new XmlDocument();
            doc.Load(GetWebConfigPath());
            XmlNode versionNode = doc.SelectSingleNode("/configuration/appSettings/add[@key='Version']");
            Version newVersion = GetNewVersion();
            if (newVersion != null && versionNode != null)
            {
                versionNode.Attributes["value"].InnerText = newVersion.ToString();
                doc.Save(GetWebConfigPath());

                file.Attributes = FileAttributes.ReadOnly;
                WriteLog("VerticalPlatform Admin successfully updated to " + newVersion.ToString());
                UpdateVersion(newVersion.ToString());
            }
            else
            {
                WriteLog("Could not update the config version");
            }
        }

        private void btnUpdateConfig_Click(object sender, System.EventArgs e)
        {
            // Requires both a valid folder and a live test connection before Web.config is
            // rewritten, so settings that fail to connect are never saved.
            if (IsVerticalPlatformAdminFound() && ValidateConnectionString())
            {
                UpdateConfigConnectionString();
            }
        }

        private string GetTextBoxText(TextBox txtControl)
        {
            return txtControl.Text;
        }

        /// <summary>
        /// Builds the string from the form fields, each trimmed, using Invoke so the worker thread
        /// can call it. For example, server "srv", database "db", user "u" and password "p" give
        /// "Data Source=srv;Initial Catalog=db;User ID=u;Password=p". Values are inserted as they
        /// are, without escaping.
        /// </summary>
        private string GetConnectionString()
        {
            string server = this.txtServer.Invoke(new VpAdminUpdate.GetTextDelegate(GetTextBoxText), new object[] { this.txtServer }).ToString().Trim();
            string database = this.txtDatabase.Invoke(new VpAdminUpdate.GetTextDelegate(GetTextBoxText), new object[] { this.txtDatabase }).ToString().Trim();
            string user = this.txtUsername.Invoke(new VpAdminUpdate.GetTextDelegate(GetTextBoxText), new object[] { this.txtUsername }).ToString().Trim();
            string password = this.txtPassword.Invoke(new VpAdminUpdate.GetTextDelegate(GetTextBoxText), new object[] { this.txtPassword }).ToString().Trim();

            return string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}", server, database, user, password);
        }

        private void btnTestConnection_Click(object sender, EventArgs e)
        {
            if (ValidateConnectionString())
            {
                MessageBox.Show("Successfull", "SQL Server Login Successfull", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Collects every blank field into a single warning instead of stopping at the first one.
        /// It returns true only when all four fields are non-blank after trimming.
        /// </summary>
        private bool CheckConnectionStringData()
        {
            System.Text.StringBuilder strMsg = new System.Text.StringBuilder();
            if (txtServer.Text.Trim() == string.Empty)
            {
                strMsg.Append("Sql server instance name" + "\n\r");
            }
            if (txtDatabase.Text.Trim() == string.Empty)
            {
                strMsg.Append("Database name" + "\n\r");
            }
            if (txtUsername.Text.Trim() == string.Empty)
            {
                strMsg.Append("User name" + "\n\r");
            }
            if (txtPassword.Text.Trim() == string.Empty)
            {
                strMsg.Append("Password" + "\n\r");
            }

            if (strMsg.ToString().Length == 0)
            {
                return true;
            }
            else
            {
                MessageBox.Show("Please provide the below details" + "\n\r" + strMsg.ToString(), "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// A connection is valid if it opens. Any exception shows one generic warning, so the cause
        /// is not shown to the user.
        /// </summary>
        private bool ValidateConnectionString()
        {
            if (CheckConnectionStringData())
            {
                try
                {
                    using (SqlConnection conn = new SqlConnection(GetConnectionString()))
                    {
                        conn.Open();
                    }
                }
                catch
                {
                    MessageBox.Show("Cannot connect to the specified SQL Server. Please re check the connection details", "SQL Server Login failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                return true;
            }
            return false;
        }

        private void btnClearLog_Click(object sender, EventArgs e)
        {
            this.rtbLog.Clear();
        }

        /// <summary>
        /// Appends a time-stamped line to Logs\information.log next to the executing assembly.
        /// Failures to create the folder or write the file are ignored, so file logging can never
        /// stop an update.
        /// </summary>
        private void WriteLogToFile(string message)
        {
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string setupDirectory = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar)) + "\\Logs\\";

            if (!System.IO.Directory.Exists(setupDirectory))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(setupDirectory);
                }
                catch
                {
                }
            }

            try
            {
                using (StreamWriter w = new StreamWriter(setupDirectory + "information.log", true))
                {
                    w.WriteLine(DateTime.Now.ToString() + " : " + message);
                }
            }
            catch
            {
            }
        }

        private string GetDeleteFileXml()
        {
            return AppDomain.CurrentDomain.BaseDirectory + @"DeleteFiles.xml";
        }

        /// <summary>
        /// Reads DeleteFiles.xml (File elements with Name and Path) and removes the listed files.
        /// The paths are built from the tool's own base directory, not from the target root.
        /// </summary>
        private void DeleteUnusedFiles()
        {
            string deleteFilesXml = GetDeleteFileXml();
            if (System.IO.File.Exists(deleteFilesXml))
            {

                XmlDocument doc = new XmlDocument();

                doc.Load(deleteFilesXml);

                XmlNodeList nl = doc.DocumentElement.SelectNodes("File");

                foreach (System.Xml.XmlNode n in nl)
                {
                    string deleteFile = GetText(n.SelectSingleNode("Name"));
                    string deletePath = GetText(n.SelectSingleNode("Path"));

                    string filePath = AppDomain.CurrentDomain.BaseDirectory + @"\" + deletePath + @"\" + deleteFile;
                    if (File.Exists(filePath))
                    {
                        DeleteFile(filePath);
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the designer component container when the form is disposed, then lets the base
        /// class release the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: creates the controls, places them, and wires the Browse, Test
        /// Connection, Update, Update Config File and Clear Logs buttons to their click handlers.
        /// The password box masks its input with '*'.
        /// </summary>
        private void InitializeComponent()
        {
            this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.label1 = new System.Windows.Forms.Label();
            this.txtPath = new System.Windows.Forms.TextBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnTestConnection = new System.Windows.Forms.Button();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.lblUsername = new System.Windows.Forms.Label();
            this.txtDatabase = new System.Windows.Forms.TextBox();
            this.lblDatabase = new System.Windows.Forms.Label();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.lblServer = new System.Windows.Forms.Label();
            this.btnUpdate = new System.Windows.Forms.Button();
            this.btnUpdateConfig = new System.Windows.Forms.Button();
            this.lblVersion = new System.Windows.Forms.Label();
            this.rtbLog = new System.Windows.Forms.RichTextBox();
            this.btnClearLog = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // folderBrowserDialog
            // 
            this.folderBrowserDialog.RootFolder = System.Environment.SpecialFolder.MyComputer;
            this.folderBrowserDialog.ShowNewFolderButton = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 31);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(216, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "VerticalPlatform Admin application root folder";
            // 
            // txtPath
            // 
            this.txtPath.Location = new System.Drawing.Point(235, 28);
            this.txtPath.Name = "txtPath";
            this.txtPath.Size = new System.Drawing.Size(193, 20);
            this.txtPath.TabIndex = 1;
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(434, 28);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(75, 23);
            this.btnBrowse.TabIndex = 2;
            this.btnBrowse.Text = "Browse";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnTestConnection);
            this.panel1.Controls.Add(this.txtPassword);
            this.panel1.Controls.Add(this.lblPassword);
            this.panel1.Controls.Add(this.txtUsername);
            this.panel1.Controls.Add(this.lblUsername);
            this.panel1.Controls.Add(this.txtDatabase);
            this.panel1.Controls.Add(this.lblDatabase);
            this.panel1.Controls.Add(this.txtServer);
            this.panel1.Controls.Add(this.lblServer);
            this.panel1.Location = new System.Drawing.Point(16, 76);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(360, 153);
            this.panel1.TabIndex = 3;
            // 
            // btnTestConnection
            // 
            this.btnTestConnection.Location = new System.Drawing.Point(17, 123);
            this.btnTestConnection.Name = "btnTestConnection";
            this.btnTestConnection.Size = new System.Drawing.Size(97, 23);
            this.btnTestConnection.TabIndex = 11;
            this.btnTestConnection.Text = "Test Connection";
            this.btnTestConnection.UseVisualStyleBackColor = true;
            this.btnTestConnection.Click += new System.EventHandler(this.btnTestConnection_Click);
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(78, 97);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(193, 20);
            this.txtPassword.TabIndex = 8;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(14, 97);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(53, 13);
            this.lblPassword.TabIndex = 7;
            this.lblPassword.Text = "Password";
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new System.Drawing.Point(78, 66);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(193, 20);
            this.txtUsername.TabIndex = 6;
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.Location = new System.Drawing.Point(12, 66);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(55, 13);
            this.lblUsername.TabIndex = 5;
            this.lblUsername.Text = "Username";
            // 
            // txtDatabase
            // 
            this.txtDatabase.Location = new System.Drawing.Point(78, 34);
            this.txtDatabase.Name = "txtDatabase";
            this.txtDatabase.Size = new System.Drawing.Size(193, 20);
            this.txtDatabase.TabIndex = 4;
            // 
            // lblDatabase
            // 
            this.lblDatabase.AutoSize = true;
            this.lblDatabase.Location = new System.Drawing.Point(12, 34);
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.Size = new System.Drawing.Size(53, 13);
            this.lblDatabase.TabIndex = 3;
            this.lblDatabase.Text = "Database";
            // 
            // txtServer
            // 
            this.txtServer.Location = new System.Drawing.Point(78, 4);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(193, 20);
            this.txtServer.TabIndex = 2;
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.Location = new System.Drawing.Point(14, 4);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(38, 13);
            this.lblServer.TabIndex = 0;
            this.lblServer.Text = "Server";
            // 
            // btnUpdate
            // 
            this.btnUpdate.Location = new System.Drawing.Point(16, 255);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size(75, 23);
            this.btnUpdate.TabIndex = 4;
            this.btnUpdate.Text = "Update";
            this.btnUpdate.UseVisualStyleBackColor = true;
            this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
            // 
            // btnUpdateConfig
            // 
            this.btnUpdateConfig.Location = new System.Drawing.Point(139, 255);
            this.btnUpdateConfig.Name = "btnUpdateConfig";
            this.btnUpdateConfig.Size = new System.Drawing.Size(117, 23);
            this.btnUpdateConfig.TabIndex = 5;
            this.btnUpdateConfig.Text = "Update Config File";
            this.btnUpdateConfig.UseVisualStyleBackColor = true;
            this.btnUpdateConfig.Click += new System.EventHandler(this.btnUpdateConfig_Click);
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = true;
            this.lblVersion.Location = new System.Drawing.Point(18, 53);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(16, 13);
            this.lblVersion.TabIndex = 9;
            this.lblVersion.Text = "   ";
            // 
            // rtbLog
            // 
            this.rtbLog.Location = new System.Drawing.Point(16, 284);
            this.rtbLog.Name = "rtbLog";
            this.rtbLog.Size = new System.Drawing.Size(360, 144);
            this.rtbLog.TabIndex = 10;
            this.rtbLog.Text = "";
            this.rtbLog.WordWrap = false;
            // 
            // btnClearLog
            // 
            this.btnClearLog.Location = new System.Drawing.Point(402, 284);
            this.btnClearLog.Name = "btnClearLog";
            this.btnClearLog.Size = new System.Drawing.Size(75, 23);
            this.btnClearLog.TabIndex = 11;
            this.btnClearLog.Text = "Clear Logs";
            this.btnClearLog.UseVisualStyleBackColor = true;
            this.btnClearLog.Click += new System.EventHandler(this.btnClearLog_Click);
            // 
            // VpAdminUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(612, 460);
            this.Controls.Add(this.btnClearLog);
            this.Controls.Add(this.rtbLog);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.btnUpdateConfig);
            this.Controls.Add(this.btnUpdate);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.txtPath);
            this.Controls.Add(this.label1);
            this.Name = "VpPublicUpdate";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "VerticalPlatform Admin Update";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
