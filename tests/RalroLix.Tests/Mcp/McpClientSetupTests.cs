/*
 * Checks the client setup helpers against a throwaway home folder. Stored settings fall back to
 * their defaults, and ConfigureAllClients writes each client's file with the given port and a
 * 64-hex-digit token. Files that already hold a user's own TOML are left untouched, and the
 * summary reports which writer failed. The copied snippet must carry the URL with its token. HOME
 * and both XDG variables are swapped before any path is resolved and restored in finally.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.Mcp
{
    /// <summary>Tests that point HOME at a temporary folder run alone, since HOME is process-wide.</summary>
    [CollectionDefinition("Mcp home folder", DisableParallelization = true)]
    public class McpHomeFolderCollection { }

    /// <summary>
    /// McpServerTests joins this same collection, so the two classes never run at the same time.
    /// </summary>
    [Collection("Mcp home folder")]
    public class McpClientSetupTests
    {
        [Fact]
        public void Settings_read_their_defaults_when_nothing_is_stored()
        {
            // The Windows registry is absent here, so nothing is ever stored.
            Assert.Equal(McpClientSetup.DefaultPort, McpClientSetup.GetPort());
            Assert.True(McpClientSetup.GetAutoStart());
            // The token must be 64 lowercase hex digits, which is 256 bits written in hex.
            Assert.Matches("^[0-9a-f]{64}$", McpClientSetup.GetOrCreateAuthToken());
        }

        [Fact]
        public void Config_writers_write_every_client_file_with_port_and_token()
        {
            // A GUID-named folder under the temp path keeps separate runs apart; the "N" format
            // writes the GUID as 32 hex digits without hyphens.
            string home = Path.Combine(Path.GetTempPath(), "mcp-home-" + Guid.NewGuid().ToString("N"));
            // GetFolderPath answers only for folders that exist: ApplicationData is ~/.config.
            Directory.CreateDirectory(Path.Combine(home, ".config"));
            // All three variables are saved so finally can restore them even when an assertion
            // throws; restoring a null old value removes the variable again.
            string oldHome = Environment.GetEnvironmentVariable("HOME");
            string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                Environment.SetEnvironmentVariable("HOME", home);
                // With both XDG overrides cleared, folder lookup falls back to paths under HOME,
                // which the next assertion checks.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // The test stops here if ApplicationData resolved outside the temporary home,
                // before anything is written into the real profile.
                Assert.StartsWith(home, appData);

                // The expected summary lists the four clients in a fixed order, separated by " |
                // ".
                Assert.True(McpClientSetup.ConfigureAllClients(9123, out string summary));
                Assert.Equal("Claude: written | Codex: written | Gemini: written | Kimi: written", summary);

                // The JSON writers: the manifest, the Codex file and both Gemini files.
                foreach (var file in new[]
                {
                    McpClientSetup.GetManifestPath(),
                    McpClientSetup.GetUserMcpConfigPath(),
                    Path.Combine(appData, "Gemini", "settings.toml"),
                    Path.Combine(home, ".gemini", "settings.toml")
                })
                {
                    // Each file must hold an AddIns.RalroLix_MCP entry whose Path points at the
                    // DLL under ApplicationData and whose first two arguments are the port option
                    // and the token.
                    var entry = JObject.Parse(File.ReadAllText(file))["AddIns"]["RalroLix_MCP"];
                    Assert.Equal(Path.Combine(appData, "RalroLix", "RalroLix.dll"), (string)entry["Path"]);
                    Assert.Equal("--port 9123", (string)entry["Arguments"][0]);
                    Assert.Matches("^[0-9a-f]{64}$", (string)entry["Arguments"][1]);
                }
                // The DLL named in those entries must also exist at that path after the call.
                Assert.True(File.Exists(Path.Combine(appData, "RalroLix", "RalroLix.dll")));

                // The Kimi rules file names the served JSON-RPC path, and config.toml includes it.
                string rules = File.ReadAllText(McpClientSetup.GetAppDataSettingsPath());
                Assert.Contains("url = \"http://127.0.0.1:9123/mcp\"", rules);
                Assert.Equal("include = [\"" + McpClientSetup.GetAppDataSettingsPath().Replace("\\", "/") + "\"]", File.ReadAllText(McpClientSetup.GetUserProfileSettingsPath()));

                // A user's own TOML settings are left as they are, and that writer reports failure.
                const string toml = "model = \"o3\"\n[mcp_servers.other]\ncommand = \"x\"\n";
                // Both files are overwritten with TOML that is not JSON, which sets up the second
                // run.
                File.WriteAllText(McpClientSetup.GetUserMcpConfigPath(), toml);
                File.WriteAllText(Path.Combine(home, ".gemini", "settings.toml"), toml);
                // ConfigureAllClients still returns true although one writer failed, so per-client
                // results are only in the summary.
                Assert.True(McpClientSetup.ConfigureAllClients(9123, out summary));
                Assert.Equal("Claude: written | Codex: failed | Gemini: written | Kimi: written", summary);
                // Both files must come back exactly as written, so neither writer replaced them.
                Assert.Equal(toml, File.ReadAllText(McpClientSetup.GetUserMcpConfigPath()));
                Assert.Equal(toml, File.ReadAllText(Path.Combine(home, ".gemini", "settings.toml")));
                Assert.True(McpClientSetup.WriteConfigFiles(9123, out string gemini));
                // The out message is only checked for the substring " 1 ".
                Assert.Contains(" 1 ", gemini);

                // The copied Claude snippet carries the port, the served path and a token.
                string snippet = McpClientSetup.BuildClientConfigSnippet(9123);
                Assert.Matches(new Regex("\"url\": \"http://127\\.0\\.0\\.1:9123/mcp\\?token=[0-9a-f]{64}\""), JObject.Parse(snippet).ToString());
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", oldHome);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
                // Deletion errors are swallowed so a locked file cannot fail the test, in which
                // case the folder stays in the temp path.
                try { Directory.Delete(home, true); } catch { }
            }
        }
    }
}
