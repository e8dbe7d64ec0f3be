/*
 * Runs BackendServer against an in-process TdsServer on loopback and talks to it over raw TCP as a
 * POS device would. xUnit builds a new instance for each test, so each test gets its own data
 * folder, a new SQL port and a new API port. The constructor starts the SQL server and points an
 * AppConfig at it. A test then starts the API, sends one request per connection through Send, and
 * checks the status and the JSON. Dispose stops both servers and deletes the data folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using QuaraRen;
using SqlServerStub;
using Xunit;

namespace Backend.Tests
{
    // BackendServer is static, so its tests share one class and run one at a time.
    public class BackendServerTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps the SQLite files of one test away from those of
        /// another.
        /// </summary>
        private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
        private readonly TdsServer _sqlServer;
        private readonly AppConfig _config;

        public BackendServerTests()
        {
            // Port 0 lets the system pick a free port, which the Port property then reads back
            // from the bound listener.
            _sqlServer = new TdsServer(0, "sa", "secret", _dataDir);
            _sqlServer.Start();
            // DatabaseName stays unset here, which the test for the missing-database error relies
            // on; tests that query set it themselves.
            _config = new AppConfig
            {
                ServerName = "127.0.0.1," + _sqlServer.Port,
                AuthMethod = "SQL Server Authentication",
                UserName = "sa",
                Password = "secret",
                Port = FreePort()
            };
        }

        public void Dispose()
        {
            // BackendServer.Stop returns at once when the test never started the API, so every
            // test can share this cleanup.
            BackendServer.Stop();
            _sqlServer.Stop();
            Directory.Delete(_dataDir, true);
        }

        /// <summary>
        /// Binds port 0 to learn a port the system reports as free, then releases it for
        /// BackendServer to bind.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>One request on its own connection, as a POS device sends it.</summary>
        private static Dictionary<string, object> Send(int port, string method, string target, string body, out int status)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                byte[] content = Encoding.UTF8.GetBytes(body ?? "");
                byte[] head = Encoding.ASCII.GetBytes(method + " " + target + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + content.Length + "\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(content, 0, content.Length);
                // ReadToEnd finishes because BackendServer closes the connection after each reply.
                string response = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                // The status is the second word of the status line, e.g. "HTTP/1.1 404 Not Found"
                // gives 404.
                status = int.Parse(response.Split(' ')[1]);
                string json = response.Substring(response.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            }
        }

        [Fact]
        public void DiscoveryAnswersTheConfiguredPortAndDatabase()
        {
            _config.DatabaseName = "shop";
            BackendServer.Start(_config);
            int status;
            Dictionary<string, object> info = Send(_config.Port, "GET", "/", null, out status);
            Assert.Equal(200, status);
            Assert.Equal("running", info["status"]);
            Assert.Equal(_config.Port, info["port"]);
            Assert.Equal("shop", info["database"]);
        }

        [Fact]
        public void QueryWithoutDatabaseNameAnswersTheConfigError()
        {
            BackendServer.Start(_config);
            int status;
            Dictionary<string, object> answer = Send(_config.Port, "POST", "/api/query", "SELECT 1", out status);
            Assert.Equal(500, status);
            Assert.Contains("DatabaseName is not configured", (string)answer["error"]);
        }

        [Fact]
        public void UnknownRouteAnswers404()
        {
            BackendServer.Start(_config);
            int status;
            // Only POST is routed to /api/query, so a GET there falls through to the 404 answer.
            Dictionary<string, object> answer = Send(_config.Port, "GET", "/api/query", null, out status);
            Assert.Equal(404, status);
            Assert.True(answer.ContainsKey("error"));
        }

        [Fact]
        public void RestartMovesToTheNewPortAndStopFreesIt()
        {
            int first = _config.Port;
            BackendServer.Start(_config);
            int status;
            Send(first, "GET", "/", null, out status);

            _config.Port = FreePort();
            BackendServer.Restart(_config);
            Assert.Equal(_config.Port, Send(_config.Port, "GET", "/", null, out status)["port"]);
            // Connecting to the old port must be refused once Restart has stopped its listener.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", first));

            // SAVE restarts on the port it had, which the old connections must not hold.
            _config.Port = first;
            BackendServer.Restart(_config);
            Assert.Equal(first, Send(first, "GET", "/", null, out status)["port"]);

            BackendServer.Stop();
            // Binding the port again only succeeds if Stop released it.
            TcpListener again = new TcpListener(IPAddress.Any, first);
            again.Start();
            again.Stop();
        }

        [Fact]
        public void TestConnectionReadsTheServerVersion()
        {
            // Goes straight to CreateOpenConnection, without the HTTP API, to check the login and
            // the batch path on their own.
            using (var conn = BackendServer.CreateOpenConnection(_config.BuildConnectionString("master"), "master"))
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT @@VERSION";
                Assert.Contains("SqlServerStub", (string)cmd.ExecuteScalar());
            }
        }

        [Fact]
        public void QueryReturnsTheRowsOfATableMadeThroughTheApi()
        {
            BackendServer.Start(_config);
            int status;
            // DatabaseName is still unset, so the database comes from the query string instead.
            Send(_config.Port, "POST", "/api/query?database=master", "CREATE DATABASE shop", out status);
            Assert.Equal(200, status);

            _config.DatabaseName = "shop";
            Dictionary<string, object> answer = Send(_config.Port, "POST", "/api/query",
                "CREATE TABLE items (id INTEGER, name TEXT, price REAL); " +
                "INSERT INTO items VALUES (1, 'Tea', 2.5), (2, NULL, NULL); " +
                "SELECT id, name, price FROM items ORDER BY id", out status);
            Assert.Equal(200, status);
            // The two INSERTed rows make the 2; the SELECT's rows stay out of the count, and
            // CREATE TABLE adds none.
            Assert.Equal(2, answer["rowsAffected"]);
            ArrayList rows = (ArrayList)answer["rows"];
            Assert.Equal(2, rows.Count);
            Dictionary<string, object> tea = (Dictionary<string, object>)rows[0];
            // JavaScriptSerializer reads a whole JSON number back as int and a fractional one as
            // decimal, hence 1 and 2.5m.
            Assert.Equal(1, tea["id"]);
            Assert.Equal("Tea", tea["name"]);
            Assert.Equal(2.5m, tea["price"]);
            // The NULL from the INSERT reaches the JSON as null.
            Assert.Null(((Dictionary<string, object>)rows[1])["name"]);
        }

        [Fact]
        public void QueryWithAWrongPasswordAnswersTheLoginError()
        {
            _config.DatabaseName = "master";
            _config.Password = "wrong";
            BackendServer.Start(_config);
            int status;
            Dictionary<string, object> answer = Send(_config.Port, "POST", "/api/query", "SELECT 1", out status);
            Assert.Equal(500, status);
            // The stub's login error reaches the device unchanged as the error text of a 500
            // answer.
            Assert.Contains("Login failed for user 'sa'.", (string)answer["error"]);
        }
    }
}
