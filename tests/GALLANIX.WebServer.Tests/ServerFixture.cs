/*
 * Starts CommServe on a free loopback port with the estate from estate.xml and a new database
 * file, then builds a WebApplicationFactory whose settings point the web server at that same URL
 * and file. Tests send requests through Send or Ok, which authenticate with a token and parse the
 * reply. Through ServerCollection xUnit creates a single fixture for the "server" collection and
 * disposes it after the last test of that collection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CommServeStandIn;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GALLANIX.WebServer.Tests
{
    /// <summary>
    /// The CommServe stand-in on a free loopback port and the web server in front of it.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Admin is the default token; Tenant sees only part of the estate, such as two of the four
        /// VMs.
        /// </summary>
        public const string Admin = "admin-token";
        public const string Tenant = "tenant-token";

        public CommServe CommServe { get; }
        public WebApplicationFactory<Program> Factory { get; }
        /// <summary>
        /// A new Guid in the name gives each fixture a database file of its own in the temp folder.
        /// </summary>
        public string DatabaseFile { get; } = Path.Combine(Path.GetTempPath(), "gallanix-" + Guid.NewGuid() + ".db");

        public ServerFixture()
        {
            // Port 0 makes the OS pick a free port; the listener is stopped before CommServe.Start
            // so CommServe can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            CommServe = CommServe.Start(url, Path.Combine(AppContext.BaseDirectory, "estate.xml"), DatabaseFile);
            Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
                .UseSetting("CommServe:Url", url).UseSetting("ConnectionStrings:CommServe", "Data Source=" + DatabaseFile));
        }

        /// <summary>Sends a request with the session's token and gives the status and the body as JSON (or a string).</summary>
        public async Task<(HttpStatusCode, JToken)> Send(HttpMethod method, string url, object body = null, string token = Admin, string contentType = "application/json", params (string, string)[] headers)
        {
            using HttpClient client = Factory.CreateClient();
            // A null token sends no Authtoken header at all; extra headers are added as given.
            var request = new HttpRequestMessage(method, url);
            if (token != null) request.Headers.Add("Authtoken", token);
            foreach ((string name, string value) in headers) request.Headers.Add(name, value);
            // A string body is sent unchanged under the given content type, and any other object
            // is serialized to JSON first.
            if (body != null) request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, contentType);
            HttpResponseMessage response = await client.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            JToken json;
            // A reply that is not JSON, such as plain error text or an empty body, comes back as a
            // string token.
            try { json = JToken.Parse(text); } catch (JsonReaderException) { json = text; }
            return (response.StatusCode, json);
        }

        public async Task<JToken> Ok(HttpMethod method, string url, object body = null, string token = Admin, params (string, string)[] headers)
        {
            (HttpStatusCode status, JToken json) = await Send(method, url, body, token, "application/json", headers);
            // The failure message carries the URL, the status and the body.
            Assert.True(status == HttpStatusCode.OK, url + ": " + status + " " + json);
            return json;
        }

        public void Dispose()
        {
            // Disposes the web server first, then stops CommServe and deletes the database file.
            Factory.Dispose();
            CommServe.App.StopAsync().GetAwaiter().GetResult();
            File.Delete(DatabaseFile);
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
