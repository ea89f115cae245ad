/*
 * Covers the HTTP server, the external-event dispatcher and the tool catalogue. The server test
 * takes a free loopback port, starts the singleton McpHttpServer, sends a CORS preflight and an
 * unauthenticated call, stops the server and then reads the request log. The dispatcher test swaps
 * in the model's host application and expects the work to be refused before it runs. The last two
 * tests check that each catalogue tool binds with empty arguments, and that JSON-RPC replies and
 * the OpenAPI bundle serialise with their wire names.
 */
using System.Net;
using System.Net.Sockets;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalroLix.MCP.Models;
using ScheduleExport;
using Xunit;
using Messages = Resources2.Messages;

namespace RalroLix.Tests.Mcp
{
    /// <summary>
    /// Shares the serial collection with McpClientSetupTests, so these tests never run while HOME
    /// points elsewhere.
    /// </summary>
    [Collection("Mcp home folder")]
    public class McpServerTests
    {
        [Fact]
        public async Task Server_starts_on_a_loopback_port_answers_preflight_refuses_without_token_and_stops()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the server to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var server = McpHttpServer.Instance;
            var log = new List<McpLogEntry>();
            // Adding to and reading from the log both take the same lock, because entries may
            // arrive from request threads.
            Action<McpLogEntry> onLog = e => { lock (log) log.Add(e); };
            server.RequestLogged += onLog;
            try
            {
                server.Start(port);
                Assert.True(server.IsRunning);
                Assert.Equal(port, server.Port);

                using var http = new HttpClient();
                var preflight = new HttpRequestMessage(HttpMethod.Options, $"http://127.0.0.1:{port}/mcp");
                // The preflight's Origin must be echoed in Access-Control-Allow-Origin, with a 204
                // reply.
                preflight.Headers.Add("Origin", $"http://localhost:{port}");
                var pre = await http.SendAsync(preflight);
                Assert.Equal(HttpStatusCode.NoContent, pre.StatusCode);
                Assert.Equal($"http://localhost:{port}", pre.Headers.GetValues("Access-Control-Allow-Origin").Single());

                // The token lives in the Windows registry, absent here: every call draws a new one,
                // so any token a client sends is refused.
                var health = await http.GetAsync($"http://127.0.0.1:{port}/health?token=abc");
                Assert.Equal(HttpStatusCode.Unauthorized, health.StatusCode);
                Assert.Equal("Missing/Invalid authentication", (string)JObject.Parse(await health.Content.ReadAsStringAsync())["error"]);

                // After Stop2 the port refuses connections, so the request throws instead of
                // returning a status.
                server.Stop2();
                Assert.False(server.IsRunning);
                await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync($"http://127.0.0.1:{port}/health"));
                lock (log)
                {
                    // Both requests must have been logged with their method and status.
                    Assert.Contains(log, e => e.Method == "OPTIONS" && e.StatusCode == 204);
                    Assert.Contains(log, e => e.Method == "GET" && e.StatusCode == 401);
                }
            }
            finally
            {
                // Stop2 runs again in finally so a failed assertion cannot leave the singleton
                // running, and the handler is removed for the same reason.
                server.Stop2();
                server.RequestLogged -= onLog;
            }
        }

        [Fact]
        public async Task Dispatcher_runs_requests_on_the_host_behind_the_licence()
        {
            var m = new McpTestModel();
            // HostApplication is static, so the previous value is kept and restored in finally.
            var host = ExternalEvent.HostApplication;
            ExternalEvent.HostApplication = m.UiDoc.Application;
            try
            {
                // EnsureEventCreated runs before IsReady is checked on Instance.
                ExternalEventDispatcher.EnsureEventCreated();
                Assert.True(ExternalEventDispatcher.Instance.IsReady);

                bool ran = false;
                // The delegate sets ran, so ran staying false shows the refusal comes before the
                // work is invoked.
                var ex = await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
                    ExternalEventDispatcher.Instance.InvokeAsync(app => { ran = true; return app.ActiveUIDocument.Document.Title; }, 5000));
                Assert.False(ran);
                Assert.StartsWith("插件未激活", ex.Message);
            }
            finally { ExternalEvent.HostApplication = host; }
        }

        [Fact]
        public void Catalogue_lists_47_tools_that_all_dispatch_and_unknown_names_are_refused()
        {
            // There are 47 tools with 47 distinct names, so no name appears twice.
            var tools = CurtainWallBuilder.BuildTools();
            Assert.Equal(47, tools.Count);
            Assert.Equal(47, tools.Select(t => t.Name).Distinct().Count());
            Assert.All(tools, t => Assert.NotNull(t.InputSchema?.Properties));

            // MCP wire names; an optional Required list is left out.
            var wire = JObject.FromObject(new { tools });
            var details = wire["tools"].Single(t => (string)t["name"] == Messages.iek());
            Assert.Equal(Messages.gon(), (string)details["inputSchema"]["required"][0]);
            Assert.NotNull(details["inputSchema"]["properties"][Messages.gon()]["type"]);
            // The first tool has no required list, so the key is absent from its JSON rather than
            // holding null.
            Assert.Null(wire["tools"][0]["inputSchema"]["required"]);

            // With no document open every listed tool is reached and answers without throwing.
            foreach (var tool in tools)
                Assert.NotNull(CurtainWallBuilder.BindArguments(null, null, tool.Name, new JObject()));
            // An unknown name throws NotSupportedException, while a blank name throws
            // ArgumentException even with null arguments.
            Assert.Throws<NotSupportedException>(() => CurtainWallBuilder.BindArguments(null, null, "no_such_tool", new JObject()));
            Assert.Throws<ArgumentException>(() => CurtainWallBuilder.BindArguments(null, null, "  ", null));
        }

        [Fact]
        public void Protocol_replies_and_the_openapi_bundle_carry_their_wire_names()
        {
            // Success with id 7 carries no error member; FromError with a null id still writes
            // "id": null, which JSON-RPC 2.0 uses when the id is unknown.
            var ok = JObject.Parse(JsonConvert.SerializeObject(McpJsonRpcResponse.Success(7, new { })));
            Assert.Equal("2.0", (string)ok["jsonrpc"]);
            Assert.Equal(7, (int)ok["id"]);
            Assert.Null(ok["error"]);
            var err = JObject.Parse(JsonConvert.SerializeObject(McpJsonRpcResponse.FromError(null, -32601, "Method not found")));
            Assert.Equal(-32601, (int)err["error"]["code"]);
            Assert.Null(err["result"]);
            Assert.Equal(JTokenType.Null, err["id"].Type);
            // params stays a JObject, so each tool can read its own argument names.
            var request = JsonConvert.DeserializeObject<McpJsonRpcRequest>("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"x\"}}");
            Assert.Equal("x", (string)((JObject)request.Params)["name"]);

            var bundle = JObject.FromObject(CurtainWallBuilder.CreateBundle(8123));
            Assert.EndsWith("8123", (string)bundle["servers"][0]["url"]);
            // The bundle for port 8123 must name a server URL ending in that port and list exactly
            // six paths.
            Assert.Equal(6, ((JObject)bundle["paths"]).Count);
            Assert.True((bool)bundle["paths"][Messages.irh()]["get"]["parameters"][0]["required"]);
            Assert.NotNull(bundle["paths"][Messages.hmu()]["post"]["responses"]["200"]["description"]);
        }
    }
}
