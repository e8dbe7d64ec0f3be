/*
 * Holds the database connection settings and moves them between a hand-written JSON config file, a
 * .env file and SQL Server connection strings. Load reads the first JSON file found among fixed
 * candidate folders and falls back to the first .env file found only when no JSON file exists or
 * reading it throws. Save writes the JSON to the executable folder, copies it over every other
 * existing candidate, and rewrites the .env file. ExtractValue and Escape are the minimal JSON
 * read and write pair these rely on.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaraRen
{
    public class AppConfig
    {
        public string ServerName { get; set; }
        /// <summary>
        /// Compared as an exact string with "Windows Authentication" and "SQL Server
        /// Authentication"; any other value counts as a SQL login in BuildConnectionString when a
        /// user name is set, but makes Save write empty credentials to .env.
        /// </summary>
        public string AuthMethod { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public bool AutoStartWithWindows { get; set; }

        /// <summary>
        /// Load starts from a fresh instance and overwrites only the keys it finds, so these
        /// defaults remain for anything missing from both files.
        /// </summary>
        public AppConfig()
        {
            ServerName = "127.0.0.1";
            AuthMethod = "Windows Authentication";
            DatabaseName = "";
            UserName = "";
            Password = "";
            Port = 3000;
            AutoStartWithWindows = true;
        }

        /// <summary>
        /// Order matters: GetConfigPath and Save walk the list front to back, and the first entry
        /// is the file Save always writes, so Load finds a freshly saved file before any copy
        /// further up the tree.
        /// </summary>
        public static string[] GetCandidateConfigPaths()
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? exeDir;

            return new string[]
            {
                Path.Combine(exeDir, "weltavel_config.json"),
                Path.Combine(asmDir, "weltavel_config.json"),
                Path.Combine(exeDir, "..", "weltavel_config.json"),
                Path.Combine(exeDir, "..", "..", "weltavel_config.json"),
                Path.Combine(exeDir, "..", "..", "..", "weltavel_config.json"),
                Path.Combine(exeDir, "..", "..", "..", "..", "weltavel", "weltavel_config.json"),
                Path.Combine(exeDir, "..", "weltavel", "weltavel_config.json"),
                Path.Combine(exeDir, "..", "weltavel_node_api", "weltavel_config.json")
            };
        }

        /// <summary>
        /// An exception while checking one candidate skips it; the first existing file wins and
        /// comes back as a full path with the '..' parts resolved.
        /// </summary>
        public static string GetConfigPath()
        {
            string[] candidates = GetCandidateConfigPaths();
            foreach (string c in candidates)
            {
                try
                {
                    if (File.Exists(c))
                    {
                        return Path.GetFullPath(c);
                    }
                }
                catch { }
            }
            // With nothing found, the executable-folder path is returned even though it does not
            // exist, which is the same file Save writes.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "weltavel_config.json");
        }

        /// <summary>
        /// Load reads from and Save writes to whatever this returns, so an existing .env in a
        /// sibling folder is updated in place rather than a new one created beside the executable.
        /// </summary>
        public static string GetEnvPath()
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates = new string[]
            {
                Path.Combine(exeDir, ".env"),                                  // Same folder as EXE
                Path.Combine(exeDir, "..", ".env"),                            // Parent folder
                Path.Combine(exeDir, "..", "weltavel_node_api", ".env"),
                Path.Combine(exeDir, "..", "..", "weltavel_node_api", ".env")
            };

            foreach (string c in candidates)
            {
                try
                {
                    if (File.Exists(c))
                    {
                        return Path.GetFullPath(c);
                    }
                }
                catch { }
            }
            return Path.Combine(exeDir, ".env");
        }

        /// <summary>
        /// If reading the JSON throws partway, the fields already taken from it are kept and the
        /// .env values are laid over them.
        /// </summary>
        public static AppConfig Load()
        {
            string cfgPath = GetConfigPath();
            AppConfig cfg = new AppConfig();

            // 1. Read JSON Config if it exists
            if (File.Exists(cfgPath))
            {
                try
                {
                    string content = File.ReadAllText(cfgPath);
                    cfg.ServerName = ExtractValue(content, "ServerName", cfg.ServerName);
                    cfg.AuthMethod = ExtractValue(content, "AuthMethod", cfg.AuthMethod);
                    cfg.DatabaseName = ExtractValue(content, "DatabaseName", cfg.DatabaseName);
                    cfg.UserName = ExtractValue(content, "UserName", cfg.UserName);
                    cfg.Password = ExtractValue(content, "Password", cfg.Password);
                    // Example: "Port": 0 or a non-numeric value leaves the default 3000, since
                    // only a positive integer replaces it.
                    string portStr = ExtractValue(content, "Port", "3000");
                    int parsedPort;
                    if (int.TryParse(portStr, out parsedPort) && parsedPort > 0)
                    {
                        cfg.Port = parsedPort;
                    }
                    string autoStartStr = ExtractValue(content, "AutoStartWithWindows", "true");
                    // A missing key falls back to "true", but any present value other than true in
                    // some casing, such as 1 or yes, turns autostart off.
                    cfg.AutoStartWithWindows = autoStartStr.Equals("true", StringComparison.OrdinalIgnoreCase);
                    return cfg;
                }
                catch { }
            }

            // 2. Otherwise, try to read and prefill from .env file
            string envPath = GetEnvPath();
            if (File.Exists(envPath))
            {
                try
                {
                    string[] lines = File.ReadAllLines(envPath);
                    foreach (string line in lines)
                    {
                        string t = line.Trim();
                        // The split is at the first '=', so DB_PASSWORD=x=y yields the value x=y;
                        // blank lines and lines without '=' are skipped, and a repeated key
                        // overrides the earlier one.
                        if (!t.StartsWith("#") && t.Contains("="))
                        {
                            int sep = t.IndexOf('=');
                            string key = t.Substring(0, sep).Trim();
                            string val = t.Substring(sep + 1).Trim();

                            // Empty DB_SERVER and DB_NAME values keep the current setting, while
                            // DB_USER and DB_PASSWORD accept empty values.
                            if (key.Equals("DB_SERVER", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(val)) cfg.ServerName = val;
                            if (key.Equals("DB_NAME", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(val)) cfg.DatabaseName = val;
                            if (key.Equals("DB_USER", StringComparison.OrdinalIgnoreCase)) cfg.UserName = val;
                            if (key.Equals("DB_PASSWORD", StringComparison.OrdinalIgnoreCase)) cfg.Password = val;
                            if (key.Equals("PORT", StringComparison.OrdinalIgnoreCase))
                            {
                                int p;
                                if (int.TryParse(val, out p)) cfg.Port = p;
                            }
                        }
                    }
                    // Checked after all lines are read; it pairs with Save, which writes both
                    // credentials empty under Windows authentication, so a reloaded .env keeps the
                    // Windows default.
                    if (!string.IsNullOrEmpty(cfg.UserName) && !string.IsNullOrEmpty(cfg.Password))
                    {
                        cfg.AuthMethod = "SQL Server Authentication";
                    }
                }
                catch { }
            }

            return cfg;
        }

        /// <summary>
        /// The JSON and .env writes are guarded separately, so a failed config write still lets
        /// .env be written, and no failure reaches the caller.
        /// </summary>
        public void Save()
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string cfgPath = Path.Combine(exeDir, "weltavel_config.json");
            
            // Write directly to standard path
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("  \"ServerName\": \"" + Escape(ServerName) + "\",");
                sb.AppendLine("  \"AuthMethod\": \"" + Escape(AuthMethod) + "\",");
                sb.AppendLine("  \"DatabaseName\": \"" + Escape(DatabaseName) + "\",");
                sb.AppendLine("  \"UserName\": \"" + Escape(UserName) + "\",");
                sb.AppendLine("  \"Password\": \"" + Escape(Password) + "\",");
                sb.AppendLine("  \"Port\": " + Port + ",");
                sb.AppendLine("  \"AutoStartWithWindows\": " + (AutoStartWithWindows ? "true" : "false"));
                sb.AppendLine("}");
                string json = sb.ToString();
                File.WriteAllText(cfgPath, json);

                // Also save to all existing candidate paths to keep in sync
                string[] candidates = GetCandidateConfigPaths();
                foreach (string c in candidates)
                {
                    try
                    {
                        string abs = Path.GetFullPath(c);
                        // Only files that already exist are overwritten; the plain string
                        // comparison skips the executable-folder file when its full path matches
                        // exactly.
                        if (abs != cfgPath && File.Exists(abs))
                        {
                            File.WriteAllText(abs, json);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Write .env file
            try
            {
                StringBuilder envSb = new StringBuilder();
                // The .env file is replaced whole, so any keys besides these five are dropped.
                envSb.AppendLine("DB_USER=" + (AuthMethod == "SQL Server Authentication" ? UserName : ""));
                envSb.AppendLine("DB_PASSWORD=" + (AuthMethod == "SQL Server Authentication" ? Password : ""));
                envSb.AppendLine("DB_SERVER=" + ServerName);
                envSb.AppendLine("DB_NAME=" + DatabaseName);
                envSb.AppendLine("PORT=" + Port);
                string envPath = GetEnvPath();
                File.WriteAllText(envPath, envSb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped so the backslash added before a quote
        /// is not doubled again; for example C:\x"y becomes C:\\x\"y, and null becomes an empty
        /// string.
        /// </summary>
        private static string Escape(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Takes the first case-insensitive match of the quoted key anywhere in the text and reads
        /// the value after the next colon; a missing key or colon gives the fallback.
        /// </summary>
        private static string ExtractValue(string json, string key, string fallback)
        {
            string searchKey = "\"" + key + "\"";
            int keyIdx = json.IndexOf(searchKey, StringComparison.OrdinalIgnoreCase);
            if (keyIdx == -1) return fallback;
            int colonIdx = json.IndexOf(':', keyIdx + searchKey.Length);
            if (colonIdx == -1) return fallback;
            
            // A quoted value is taken only where the value starts with a quote, so a bare value is
            // not read past into the next key's quotes. It ends at the first quote that is not
            // escaped, and the escapes that Save writes are undone.
            int quoteStart = json.IndexOf('"', colonIdx);
            if (quoteStart != -1 && json.Substring(colonIdx + 1, quoteStart - colonIdx - 1).Trim().Length == 0)
            {
                // Example: for "Password": "p\"q" the match is p\"q and the replace below gives
                // p"q; with no closing quote the match fails and the bare-value read below is
                // used.
                Match quoted = Regex.Match(json.Substring(quoteStart + 1), "^(?:[^\"\\\\]|\\\\.)*(?=\")");
                if (quoted.Success)
                {
                    return Regex.Replace(quoted.Value, "\\\\(.)", "$1");
                }
            }
            
            // A bare value ends at the next comma, closing brace or line break, so "Port": 3000,
            // trims to 3000; with no terminator it runs to the end of the text.
            int endIdx = json.IndexOfAny(new char[] { ',', '}', '\r', '\n' }, colonIdx + 1);
            if (endIdx == -1) endIdx = json.Length;
            return json.Substring(colonIdx + 1, endIdx - colonIdx - 1).Trim();
        }

        /// <summary>
        /// A non-empty overrideDb replaces the database for this string only, leaving DatabaseName
        /// unchanged; an empty server becomes localhost.
        /// </summary>
        public string BuildConnectionString(string overrideDb = null)
        {
            string srv = string.IsNullOrEmpty(ServerName) ? "localhost" : ServerName;
            string db = !string.IsNullOrEmpty(overrideDb) ? overrideDb : DatabaseName;

            if (string.IsNullOrEmpty(db))
            {
                throw new InvalidOperationException("DatabaseName is not configured. Please set it in weltavel_config.json before connecting.");
            }

            // A SQL method with an empty user name still produces integrated security; both forms
            // carry the 4-second connect timeout and TrustServerCertificate, and Port is not used.
            if (AuthMethod == "Windows Authentication" || string.IsNullOrEmpty(UserName))
            {
                return "Server=" + srv + ";Database=" + db + ";Integrated Security=True;TrustServerCertificate=True;Connect Timeout=4;";
            }
            else
            {
                // The builder quotes the user name and password, so a ';' or '=' stays inside its
                // value.
                return new SqlConnectionStringBuilder("Server=" + srv + ";Database=" + db + ";TrustServerCertificate=True;Connect Timeout=4;") { UserID = UserName, Password = Password }.ConnectionString;
            }
        }
    }
}
