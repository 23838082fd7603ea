using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Install against the SQL Server, sqlcmd and IIS stand-ins, in a working folder that holds a
    /// folder named c: (the tests run with MONO_IOMAP=all).
    /// </summary>
    public class InstallTests : IDisposable
    {
        private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID folder.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string site, metabase, record;
        private readonly Process sqlServer;
        private readonly Dictionary<string, string> parameters;

        public InstallTests()
        {
            site = Path.Combine(work, "site");
            metabase = Path.Combine(work, "metabase");
            record = Path.Combine(work, "record.txt");
            // Stays empty; the wrong-login test checks that it is still empty afterwards.
            Directory.CreateDirectory(Path.Combine(work, "c:"));
            Directory.CreateDirectory(site);
            File.Copy(Path.Combine(Output, "TmplateWeb.config"), Path.Combine(site, "TmplateWeb.config"));
            foreach (string script in Directory.GetFiles(Path.Combine(Output, "InitDataSql"), "*.sql", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(site, script.Substring(script.IndexOf("InitDataSql")));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(script, copy);
            }
            sqlServer = Process.Start(new ProcessStartInfo("mono", "SqlServer.exe 0 sa secret \"" + record + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Output
            });
            parameters = new Dictionary<string, string>
            {
                { "server", "127.0.0.1," + sqlServer.StandardOutput.ReadLine() }, { "user", "sa" }, { "pwd", "secret" },
                { "dbpath", Path.Combine(work, "data") }, { "iisserver", "localhost" }, { "port", "8080" },
                { "targetdir", site + "\\" }, { "dbversion", "2005" }, { "serverComment", "ElroNex" }, { "webName", "elronex" }
            };
            Environment.CurrentDirectory = work;
            Environment.SetEnvironmentVariable("IIS_METABASE", metabase);
            Environment.SetEnvironmentVariable("DISPLAY", null);
            // The constructor runs for each test, so the check keeps the stubs folder from being
            // prepended more than once.
            string stubs = Path.GetFullPath(Path.Combine(Output, "../../../../stubs"));
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(stubs))
                Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public void Dispose()
        {
            sqlServer.Kill();
            // The current directory is moved out of work before work is deleted.
            Environment.CurrentDirectory = Output;
            Directory.Delete(work, true);
        }

        [Fact]
        public void InstallRunsEveryStepAndTheSiteCanThenBeCheckedAndDeleted()
        {
            DraleDor.DraleDor installer = new DraleDor.DraleDor { Context = new InstallContext() };
            foreach (KeyValuePair<string, string> parameter in parameters)
                installer.Context.Parameters[parameter.Key] = parameter.Value;
            // The next site ID is one more than the highest numeric key; AppPools is passed over.
            Directory.CreateDirectory(Path.Combine(metabase, "W3SVC", "AppPools"));
            // With 7 as the highest numeric key, the new site is expected under W3SVC/8.
            Directory.CreateDirectory(Path.Combine(metabase, "W3SVC", "7"));
            // before and after bracket the moment the installer takes for the setupdate value.
            DateTime before = DateTime.Now;
            installer.Install(new Hashtable());
            DateTime after = DateTime.Now;

            string webConfig = File.ReadAllText(Path.Combine(site, "Web.config"));
            string connstring = "Persist Security Info=False;Data Source=" + parameters["server"] + ";database={0};User ID=sa;Password=secret;";
            Assert.Contains("connectionString=\"" + string.Format(connstring, "ElroNex"), webConfig);
            Assert.Contains("sqlConnectionString=\"" + string.Format(connstring, "ASPState"), webConfig);

            // Each record entry begins with "-- kind in database", so every piece starts as "batch
            // in master" or similar.
            string[] sent = Regex.Split(File.ReadAllText(record), "^-- ", RegexOptions.Multiline);
            Assert.Contains(sent, s => s.StartsWith("batch in master") && s.Contains("FILENAME = N'" + parameters["dbpath"] + "\\ElroNex.mdf'"));
            Assert.Contains(sent, s => s.StartsWith("batch in master") && s.Contains("CREATE DATABASE [ASPState]"));
            Assert.Contains(sent, s => s.StartsWith("batch in ElroNex") && s.Contains("CREATE TABLE ixreno"));
            Assert.Contains(sent, s => s.StartsWith("batch in ElroNex") && s.Contains("INSERT INTO ixreno"));
            // Exactly one RPC in ElroNex is expected; Single fails on none or several.
            string update = sent.Single(s => s.StartsWith("rpc in ElroNex"));
            Assert.Contains("update ixreno set config_value=@configValue where config_key='setupdate'", update);
            string setupdate = Regex.Match(update, "@configValue=(.*)").Groups[1].Value.Trim();
            // Tries each whole second from before to one past after: an install of 1.4 s gives
            // Range(0, 3), seconds 0, 1 and 2. This relies on ToString formatting the time as the
            // installer did.
            Assert.Contains(Enumerable.Range(0, (int)(after - before).TotalSeconds + 2),
                            s => DraleDor.DraleDor.Encrypto(before.AddSeconds(s).ToString()) == setupdate);

            string siteKey = Path.Combine(metabase, "W3SVC", "8");
            string[] server = File.ReadAllLines(Path.Combine(siteKey, "properties"));
            // The order follows the writes: KeyType from Add, then comment and bindings, then
            // ServerState from Start. The binding is iisserver, port and webName.
            Assert.Equal(new[] { "KeyType=IIsWebServer", "ServerComment=ElroNex", "ServerBindings=localhost:8080:elronex", "ServerState=2" }, server);
            string[] root = File.ReadAllLines(Path.Combine(siteKey, "Root", "properties"));
            Assert.Contains("Path=" + site, root);
            Assert.Contains("DefaultDoc=default.aspx", root);
            // Clients may neither write to the web root nor read its source.
            Assert.Contains("AccessWrite=False", root);
            Assert.Contains("AccessSource=False", root);
            Assert.Contains("AppFriendlyName=ElroNex", root);

            // Creating a site with the existing ID 8 returns an error message and leaves the key
            // unchanged.
            Assert.Equal("网站已经存在！请得新指定再重新安装。", installer.CreateWebSite("8", "Other", work, "other", "localhost", "8081"));
            Assert.Equal(server, File.ReadAllLines(Path.Combine(siteKey, "properties")));
            // Only AppPools, 7 and 8 remain, so no new site key was added.
            Assert.Equal(3, Directory.GetDirectories(Path.Combine(metabase, "W3SVC")).Length);

            // Sites are found by their comment without regard to case and surrounding spaces.
            installer.DeleteWebSiteByName(" elronex ");
            Assert.False(Directory.Exists(siteKey));
        }

        [Fact]
        public void AWrongLoginEndsTheExampleWithAnErrorAndCreatesNothing()
        {
            parameters["pwd"] = "wrong";
            // Each argument becomes "/key=value"; doubling backslashes keeps the trailing one of
            // targetdir from escaping the closing quote.
            ProcessStartInfo start = new ProcessStartInfo("mono",
                "\"" + Path.Combine(Output, "Install.exe") + "\" " + string.Join(" ", parameters.Select(p => "\"/" + p.Key + "=" + p.Value.Replace("\\", "\\\\") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            Process install = Process.Start(start);
            // Reading stderr to the end before waiting keeps the child from blocking on a full
            // pipe.
            string error = install.StandardError.ReadToEnd();
            install.WaitForExit();

            Assert.NotEqual(0, install.ExitCode);
            // Program prints the whole exception, so its stack trace names the failing step.
            Assert.Contains("DraleDor.DraleDor.InstallDataBase", error);
            Assert.False(File.Exists(Path.Combine(site, "Web.config")));
            Assert.False(File.Exists(record));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(work, "c:")));
            Assert.False(Directory.Exists(metabase));
        }
    }
}
