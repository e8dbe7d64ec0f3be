/*
 * Checks that settings written by Save come back unchanged from Load, including a server name with
 * a backslash and a password holding a quote and a backslash, then removes the two files it leaves
 * in the test's base directory.
 */
using System;
using System.IO;
using QuaraRen;
using Xunit;

namespace Backend.Tests
{
    public class AppConfigTests
    {
        [Fact]
        public void SavedSettingsLoadBackTheSame()
        {
            AppConfig saved = new AppConfig
            {
                ServerName = "TILL\\SQLEXPRESS",
                AuthMethod = "SQL Server Authentication",
                DatabaseName = "shop",
                UserName = "sa",
                Password = "p\"a\\ss",
                Port = 5000,
                AutoStartWithWindows = false
            };
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                saved.Save();
                AppConfig loaded = AppConfig.Load();
                Assert.Equal(saved.ServerName, loaded.ServerName);
                Assert.Equal(saved.Password, loaded.Password);
                Assert.Equal(5000, loaded.Port);
                Assert.False(loaded.AutoStartWithWindows);
            }
            finally
            {
                // The deletes run in finally, so a failed assertion still leaves neither file
                // behind for a later run.
                File.Delete(Path.Combine(dir, "weltavel_config.json"));
                File.Delete(Path.Combine(dir, ".env"));
            }
        }
    }
}
