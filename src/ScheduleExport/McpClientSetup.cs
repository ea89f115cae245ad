/*
 * Stores the bridge's port, auto-start flag and access token under one per-user registry key, and
 * writes that port and token into each client's configuration. The getters fall back to defaults
 * when the key or value is missing or unreadable. GetOrCreateAuthToken creates and saves a token
 * on first use, so every builder and writer that calls it embeds the same token once it is stored.
 * The four writers share one pattern: copy the add-in DLL into the roaming RalroLix folder, merge
 * into or append to existing files, and report through an out message. ConfigureAllClients runs
 * all four in order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace ScheduleExport
{
    public static class McpClientSetup
    {
        /// <summary>
        /// The path is relative to HKEY_CURRENT_USER, so each Windows user keeps separate settings,
        /// and every getter and setter below shares it.
        /// </summary>
        const string RegistryKeyPath = @"Software\RalroLix\MCP";
        const string PortValueName = "Port";
        const string AutoStartValueName = "AutoStart";
        const string AuthTokenValueName = "AuthToken";
        /// <summary>
        /// GetPort returns this whenever the stored value is absent, unparsable or outside the
        /// accepted range.
        /// </summary>
        public const int DefaultPort = 8080;

        /// <summary>
        /// Registry errors are swallowed and also yield the default, so this never throws.
        /// </summary>
        public static int GetPort()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        var v = key.GetValue(PortValueName);
                        // Only 1025 through 65534 is accepted, so a stored 80 or 65535 reads back
                        // as 8080.
                        if (v != null && int.TryParse(v.ToString(), out int port) && port > 1024 && port < 65535)
                            return port;
                    }
                }
            }
            catch { }
            return DefaultPort;
        }

        /// <summary>
        /// Writes the value unchecked as a DWORD and creates the key if needed, so a value GetPort
        /// would reject is stored but reads back as 8080. Failures are silently ignored, and
        /// callers get no signal that the port was not saved.
        /// </summary>
        public static void SetPort(int port)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    key?.SetValue(PortValueName, port, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Defaults to true when the key or value is missing, unparsable or unreadable. A stored
        /// integer counts as on only when it is exactly 1, so 0 and 2 both read as off.
        /// </summary>
        public static bool GetAutoStart()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        var v = key.GetValue(AutoStartValueName);
                        if (v != null && int.TryParse(v.ToString(), out int val))
                            return val == 1;
                    }
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Stores 1 or 0 to match the exact-1 test in GetAutoStart. Errors are ignored.
        /// </summary>
        public static void SetAutoStart(bool autoStart)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    key?.SetValue(AutoStartValueName, autoStart ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reuses a stored token of at least 16 characters and replaces anything shorter or empty.
        /// A new token is saved before it is returned, so later calls see the same value. If the
        /// registry write fails, the next call makes a different token.
        /// </summary>
        public static string GetOrCreateAuthToken()
        {
            string tok;
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    var val = k?.GetValue(AuthTokenValueName)?.ToString();
                    if (!string.IsNullOrEmpty(val) && val.Length >= 16) return val;
                }
            }
            catch { }
            byte[] rb = new byte[32];
            // If the random generator throws, two GUIDs in "N" form, 32 hex digits each, give a
            // token of the same 64-character length.
            try
            {
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                    rng.GetBytes(rb);
                // BitConverter gives pairs like "3F-A0-...", so dropping the dashes and
                // lowercasing leaves 64 hex digits for the 32 bytes.
                tok = BitConverter.ToString(rb).Replace("-", "")
                    .ToLowerInvariant();
            }
            catch { tok = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"); }
            SetAuthToken(tok);
            return tok;
        }

        /// <summary>
        /// A null token is stored as an empty string, which GetOrCreateAuthToken treats as absent
        /// and replaces on its next call.
        /// </summary>
        public static void SetAuthToken(string tok)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                    k?.SetValue(AuthTokenValueName, tok ?? "", RegistryValueKind.String);
            }
            catch { }
        }

        public static string BuildClientConfigSnippet(int port)
        {
            var tok = GetOrCreateAuthToken();
            return string.Concat(@"{
    ""mcpServers"": {
        ""revit-local"": {
            ""url"": """
                , @"http://127.0.0.1:", port, "/mcp?token=", tok,
                @""",
            ""headers"": { ""Content-Type"": ""application/json"" },
            ""timeout"": 300000
        }
    }
}");
        }

        public static string BuildStartupCommand(int port)
        {
            string dllPath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "RalroLix", "RalroLix.dll").Replace("\\", "/");
            string tok = GetOrCreateAuthToken();
            string cfg = string.Concat("{ \"UnsafeAddInLoading\": true, \"RefreshWaitMs\": 15000, \"McpTimeout\": 600, \"SessionTimeout\": 3600, \"DefaultMcpHost\": \"127.0.0.1\", \"DefaultMcpPort\": ", port, ", \"McpToken\": \"", tok, "\", \"AutoStart\": true }");
            return string.Concat(
                "[McpLibrary]", Environment.NewLine,
                "Version=1.0", Environment.NewLine,
                "DLL_Path=", dllPath, Environment.NewLine,
                "Command_Type=json_command", Environment.NewLine,
                "DefaultArguments=", cfg);
        }

        /// <summary>
        /// This is the location InstallClientConfigs always writes first and OpenManifestLocation
        /// selects.
        /// </summary>
        public static string GetManifestPath()
        {
            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "RalroLix", "RalroLix.addin");
        }

        /// <summary>
        /// Writes the add-in manifest to the roaming RalroLix folder and to one RalroLix folder per
        /// version directory under the local Revit Addins folder. Each target is merged rather than
        /// replaced: other keys survive and only the RalroLix_MCP entry under AddIns is overwritten.
        /// Any uncaught exception, such as a failed copy or write, stops the remaining targets and
        /// returns false with the message.
        /// </summary>
        public static bool InstallClientConfigs(int port, out string err)
        {
            try
            {
                var roaming = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                var srcDir = System.IO.Path.Combine(roaming, "RalroLix");
                if (!System.IO.Directory.Exists(srcDir)) System.IO.Directory.CreateDirectory(srcDir);

                var appDll = System.IO.Path.Combine(srcDir, "RalroLix.dll");
                var exeDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                var exeDll = System.IO.Path.Combine(exeDir, "RalroLix.dll");

                // The copy overwrites any older roaming DLL, so the roaming copy follows the one
                // beside this assembly. When no DLL sits beside it, an earlier roaming copy is
                // kept.
                if (System.IO.File.Exists(exeDll))
                    System.IO.File.Copy(exeDll, appDll, true);

                var dlls = new List<string> { System.IO.Path.Combine(roaming, "RalroLix", "RalroLix.addin") };
                var localApp = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Autodesk", "Revit", "Addins");
                if (System.IO.Directory.Exists(localApp))
                {
                    // The "20??" pattern matches four-character folder names starting with 20,
                    // such as 2024 or 2025. Other folders are skipped.
                    foreach (var versionDir in System.IO.Directory.GetDirectories(localApp, "20??"))
                    {
                        var addInDir = System.IO.Path.Combine(versionDir, "ANTAddIn", "AddIns", "RalroLix");
                        if (!System.IO.Directory.Exists(addInDir))
                        {
                            // A creation failure is swallowed here, but the loop below tries
                            // again, and a second failure throws and ends the whole install with
                            // false.
                            try { System.IO.Directory.CreateDirectory(addInDir); } catch { }
                        }
                        dlls.Add(System.IO.Path.Combine(addInDir, "RalroLix.addin"));
                    }
                }

                // Prefers the roaming copy, which exists whenever the copy above ran. The value is
                // null only when neither DLL exists, which selects the dotnet run entry.
                var sourceDll = System.IO.File.Exists(appDll) ? appDll : System.IO.File.Exists(exeDll) ? exeDll : null;
                var dllUri = sourceDll;
                foreach (var dllFile in dlls)
                {
                    var dir = System.IO.Path.GetDirectoryName(dllFile);
                    if (!System.IO.Directory.Exists(dir))
                        System.IO.Directory.CreateDirectory(dir);
                    JObject root = new JObject();
                    // An unreadable or malformed file is treated as empty, so its old contents are
                    // lost when the merged object is written back.
                    if (System.IO.File.Exists(dllFile))
                    {
                        try
                        {
                            var raw = System.IO.File.ReadAllText(dllFile);
                            if (!string.IsNullOrWhiteSpace(raw))
                                root = JObject.Parse(raw);
                        }
                        catch { }
                    }

                    // Also replaces an AddIns value that is an array or a scalar, so the cast
                    // below cannot fail.
                    if (root["AddIns"] == null || !(root["AddIns"] is JObject))
                        root["AddIns"] = new JObject();

                    var section = (JObject)root["AddIns"];
                    if (dllUri != null)
                    {
                        // Arguments hold the port switch and the token as separate strings, for
                        // example "--port 8080" followed by the 64-character token.
                        section["RalroLix_MCP"] = new JObject {
                            ["Path"] = dllUri,
                            ["Arguments"] = new JArray { $"--port {port}", GetOrCreateAuthToken() }
                        };
                    }
                    else
                    {
                        // Without a DLL the entry runs the project through dotnet, with the same
                        // port switch and token arguments as the DLL entry.
                        section["RalroLix_MCP"] = new JObject {
                            ["Path"] = "dotnet",
                            ["Arguments"] = new JArray { "run", "--project", "src/ScheduleExport.csproj", $"--port {port}", GetOrCreateAuthToken() }
                        };
                    }

                    System.IO.File.WriteAllText(dllFile, root.ToString(Formatting.Indented));
                }

                // The message is the same however many version folders were found, including none.
                err = "Addin files written to all Revit versions.";
                return true;
            }
            catch (Exception ex)
            {
                err = "Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Opens Explorer with the manifest selected, or opens the folder when the manifest is
        /// absent. The folder is created first so Explorer always has a target, and failures are
        /// ignored.
        /// </summary>
        public static void OpenManifestLocation()
        {
            try
            {
                var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "RalroLix");
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);

                var dllFile = System.IO.Path.Combine(dir, "RalroLix.addin");
                if (System.IO.File.Exists(dllFile))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dllFile + "\"");
                else
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch { }
        }

        /// <summary>
        /// WriteUserMcpConfig and OpenUserMcpConfig both use this path.
        /// </summary>
        public static string GetUserMcpConfigPath()
        {
            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                ".codex", "config.toml");
        }

        /// <summary>
        /// Returns the same text as BuildStartupCommand for the same port and stored token.
        /// </summary>
        public static string BuildStartupCommandAlt(int port)
        {
            string dllPath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "RalroLix", "RalroLix.dll").Replace("\\", "/");
            string tok = GetOrCreateAuthToken();
            string cfg = string.Concat("{ \"UnsafeAddInLoading\": true, \"RefreshWaitMs\": 15000, \"McpTimeout\": 600, \"SessionTimeout\": 3600, \"DefaultMcpHost\": \"127.0.0.1\", \"DefaultMcpPort\": ", port, ", \"McpToken\": \"", tok, "\", \"AutoStart\": true }");
            return string.Concat(
                "[McpLibrary]", Environment.NewLine,
                "Version=1.0", Environment.NewLine,
                "DLL_Path=", dllPath, Environment.NewLine,
                "Command_Type=json_command", Environment.NewLine,
                "DefaultArguments=", cfg);
        }

        /// <summary>
        /// Follows the manifest writer's steps for a single file: copy the DLL, merge into whatever
        /// JSON the file holds, and replace only the RalroLix_MCP entry under AddIns. The merged
        /// object is written back as indented JSON, and any exception returns false with its
        /// message.
        /// </summary>
        public static bool WriteUserMcpConfig(int port, out string err)
        {
            try
            {
                var roaming = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                var srcDir = System.IO.Path.Combine(roaming, "RalroLix");
                if (!System.IO.Directory.Exists(srcDir)) System.IO.Directory.CreateDirectory(srcDir);

                var appDll = System.IO.Path.Combine(srcDir, "RalroLix.dll");
                var exeDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                var exeDll = System.IO.Path.Combine(exeDir, "RalroLix.dll");

                if (System.IO.File.Exists(exeDll))
                    System.IO.File.Copy(exeDll, appDll, true);

                var sourceDll = System.IO.File.Exists(appDll) ? appDll : System.IO.File.Exists(exeDll) ? exeDll : null;

                var configPath = GetUserMcpConfigPath();
                var configDir = System.IO.Path.GetDirectoryName(configPath);
                if (!System.IO.Directory.Exists(configDir))
                    System.IO.Directory.CreateDirectory(configDir);

                JObject root = new JObject();
                // A missing or blank file starts from an empty object. A file that is not JSON,
                // such as the user's own TOML settings, is left as it is and reported.
                if (System.IO.File.Exists(configPath))
                {
                    try
                    {
                        var raw = System.IO.File.ReadAllText(configPath);
                        if (!string.IsNullOrWhiteSpace(raw))
                            root = JObject.Parse(raw);
                    }
                    catch (Exception ex) { err = "Exception: " + ex.Message; return false; }
                }

                if (root["AddIns"] == null || !(root["AddIns"] is JObject))
                    root["AddIns"] = new JObject();

                var mcpSection = (JObject)root["AddIns"];
                if (sourceDll != null)
                {
                    mcpSection["RalroLix_MCP"] = new JObject
                    {
                        ["Path"] = sourceDll,
                        ["Arguments"] = new JArray { $"--port {port}", GetOrCreateAuthToken() }
                    };
                }
                else
                {
                    mcpSection["RalroLix_MCP"] = new JObject
                    {
                        ["Path"] = "dotnet",
                        ["Arguments"] = new JArray { "run", "--project", "src/ScheduleExport.csproj", $"--port {port}", GetOrCreateAuthToken() }
                    };
                }

                System.IO.File.WriteAllText(configPath, root.ToString(Formatting.Indented));
                err = "Codex config written to: " + configPath;
                return true;
            }
            catch (Exception ex)
            {
                err = "Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Behaves like OpenManifestLocation, selecting the user-profile config file or opening its
        /// folder after creating it.
        /// </summary>
        public static void OpenUserMcpConfig()
        {
            try
            {
                var configPath = GetUserMcpConfigPath();
                var configDir = System.IO.Path.GetDirectoryName(configPath);
                if (!System.IO.Directory.Exists(configDir))
                    System.IO.Directory.CreateDirectory(configDir);

                if (System.IO.File.Exists(configPath))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + configPath + "\"");
                else
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + configDir + "\"");
            }
            catch { }
        }


        public static string BuildRulesFileContent(int port)
        {
            return string.Concat(
                "renderer_full_redraw = true", Environment.NewLine,
                "shared_memory = false", Environment.NewLine, Environment.NewLine,
                "[[servers]]", Environment.NewLine,
                "name = \"revit-local\"", Environment.NewLine,
                "type = \"http\"", Environment.NewLine,
                "url = \"http://127.0.0.1:", port.ToString(), "/mcp\"", Environment.NewLine,
                "timeout = 300000", Environment.NewLine,
                "[servers.headers]", Environment.NewLine,
                "Content-Type = \"application/json\"", Environment.NewLine, Environment.NewLine,
                "[[servers]]", Environment.NewLine,
                "name = \"revit-local-legacy\"", Environment.NewLine,
                "type = \"http\"", Environment.NewLine,
                "url = \"http://127.0.0.1:", port.ToString(), "/mcp/\"", Environment.NewLine,
                "timeout = 300000", Environment.NewLine,
                "[servers.headers]", Environment.NewLine,
                "Content-Type = \"application/json\"", Environment.NewLine
            );
        }

        /// <summary>
        /// WriteConfigFiles attempts each of these paths independently, in this order.
        /// </summary>
        public static List<string> GetConfigFileCandidates()
        {
            var paths = new List<string>();
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            paths.Add(System.IO.Path.Combine(roaming, "Gemini", "settings.toml"));
            paths.Add(System.IO.Path.Combine(userProfile, ".gemini", "settings.toml"));
            return paths;
        }

        /// <summary>
        /// Writes the same merged RalroLix_MCP entry into each candidate file. A failure on one path
        /// is swallowed and that path is not counted. The method therefore returns true even when
        /// nothing was written, reporting "written to 0 path(s)"; only failures in the shared
        /// DLL-copy step return false.
        /// </summary>
        public static bool WriteConfigFiles(int port, out string err)
        {
            try
            {
                var roaming = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                var srcDir = System.IO.Path.Combine(roaming, "RalroLix");
                if (!System.IO.Directory.Exists(srcDir)) System.IO.Directory.CreateDirectory(srcDir);

                var appDll = System.IO.Path.Combine(srcDir, "RalroLix.dll");
                var exeDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                var exeDll = System.IO.Path.Combine(exeDir, "RalroLix.dll");

                if (System.IO.File.Exists(exeDll))
                    System.IO.File.Copy(exeDll, appDll, true);

                var sourceDll = System.IO.File.Exists(appDll) ? appDll : System.IO.File.Exists(exeDll) ? exeDll : null;

                var paths = GetConfigFileCandidates();
                int written = 0;
                foreach (var configPath in paths)
                {
                    try
                    {
                        var configDir = System.IO.Path.GetDirectoryName(configPath);
                        if (!System.IO.Directory.Exists(configDir))
                            System.IO.Directory.CreateDirectory(configDir);

                        JObject root = new JObject();
                        // A file that is not JSON, such as the user's own TOML settings, is left
                        // as it is and not counted.
                        if (System.IO.File.Exists(configPath))
                        {
                            try
                            {
                                var raw = System.IO.File.ReadAllText(configPath);
                                if (!string.IsNullOrWhiteSpace(raw))
                                    root = JObject.Parse(raw);
                            }
                            catch { continue; }
                        }

                        if (root["AddIns"] == null || !(root["AddIns"] is JObject))
                            root["AddIns"] = new JObject();

                        var mcpSection = (JObject)root["AddIns"];
                        if (sourceDll != null)
                        {
                            mcpSection["RalroLix_MCP"] = new JObject
                            {
                                ["Path"] = sourceDll,
                                ["Arguments"] = new JArray { $"--port {port}", GetOrCreateAuthToken() }
                            };
                        }
                        else
                        {
                            mcpSection["RalroLix_MCP"] = new JObject
                            {
                                ["Path"] = "dotnet",
                                ["Arguments"] = new JArray { "run", "--project", "src/ScheduleExport.csproj", $"--port {port}", GetOrCreateAuthToken() }
                            };
                        }

                        System.IO.File.WriteAllText(configPath, root.ToString(Formatting.Indented));
                        // A path is counted only after its write returns without throwing.
                        written++;
                    }
                    catch { }
                }

                err = string.Concat("Gemini config written to ", written.ToString(), " path(s).");
                return true;
            }
            catch (Exception ex)
            {
                err = "Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Prefers the roaming folder when it exists. Otherwise it falls back to the user-profile
        /// folder and creates it, so Explorer opens somewhere even on first use.
        /// </summary>
        public static void OpenConfigLocation()
        {
            try
            {
                var configDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Gemini");
                if (!System.IO.Directory.Exists(configDir))
                {
                    configDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".gemini");
                    if (!System.IO.Directory.Exists(configDir)) System.IO.Directory.CreateDirectory(configDir);
                }
                var configPath = System.IO.Path.Combine(configDir, "settings.toml");
                if (System.IO.File.Exists(configPath))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + configPath + "\"");
                else
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + configDir + "\"");
            }
            catch { }
        }

        /// <summary>
        /// WriteRulesFile builds this same path inline.
        /// </summary>
        public static string GetAppDataSettingsPath()
        {
            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "RalroLix", "RalroLix.toml");
        }

        /// <summary>
        /// WriteRulesFile edits the config.toml at this same location.
        /// </summary>
        public static string GetUserProfileSettingsPath()
        {
            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                ".kimi_2", "config.toml");
        }

        /// <summary>
        /// Writes the server TOML to the roaming RalroLix folder and copies it into the .kimi_2
        /// folder only if that folder already exists. It then ensures .kimi_2 exists and edits its
        /// config.toml so one include line names the rules file. The folder check runs before the
        /// folder is created, so a first run writes config.toml but not the copy.
        /// </summary>
        public static bool WriteRulesFile(int port, out string err)
        {
            try
            {
                var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "RalroLix");
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);

                var tomlFile = System.IO.Path.Combine(dir, "RalroLix.toml");
                var tomlContent = BuildRulesFileContent(port);
                System.IO.File.WriteAllText(tomlFile, tomlContent);

                var userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                var kimiDir = System.IO.Path.Combine(userProfile, ".kimi_2");
                if (System.IO.Directory.Exists(kimiDir))
                {
                    try
                    {
                        System.IO.File.WriteAllText(System.IO.Path.Combine(kimiDir, "RalroLix.toml"), tomlContent);
                    }
                    catch { }
                }

                var configDir = System.IO.Path.Combine(userProfile, ".kimi_2");
                if (!System.IO.Directory.Exists(configDir)) System.IO.Directory.CreateDirectory(configDir);

                var configPath = System.IO.Path.Combine(configDir, "config.toml");
                var content = string.Empty;
                if (System.IO.File.Exists(configPath))
                {
                    try
                    {
                        // A file made only of zero bytes, or an empty file, counts as having no
                        // content, so it is replaced rather than appended to.
                        var bytes = System.IO.File.ReadAllBytes(configPath);
                        bool looksLikeNull = true;
                        foreach (var b in bytes) if (b != 0) { looksLikeNull = false; break; }
                        if (!looksLikeNull)
                            content = Encoding.UTF8.GetString(bytes);
                    }
                    catch { }
                }

                // Only a backup that exists and is all zero bytes is rewritten with the template,
                // and a missing or non-zero backup is left alone. Errors here are ignored, so the
                // main edit still proceeds.
                try
                {
                    var backupPath = System.IO.Path.Combine(configDir, "config.toml.bak");
                    if (System.IO.File.Exists(backupPath))
                    {
                        var backupBytes = System.IO.File.ReadAllBytes(backupPath);
                        bool backupLooksLikeNull = true;
                        foreach (var b in backupBytes) if (b != 0) { backupLooksLikeNull = false; break; }
                        if (backupLooksLikeNull)
                        {
                            // The template is written as UTF-8 without a byte-order mark.
                            System.IO.File.WriteAllText(backupPath, Resources2.Messages.ConfigBakTemplate(), new UTF8Encoding(false));
                        }
                    }
                }
                catch { }

                // The include names the rules file written above, with forward slashes, for example
                // include = ["C:/Users/me/AppData/Roaming/RalroLix/RalroLix.toml"].
                var includeLine = string.Concat("include = [\"", tomlFile.Replace("\\", "/"), "\"]");
                // With Multiline, ^ anchors at each line start, so an include line anywhere in the
                // file matches if its brackets contain RalroLix. Every such line is replaced, and an
                // include list without RalroLix is left untouched.
                var pattern = @"^include\s*=\s*\[[^\]]*RalroLix[^\]]*\]";
                var rx = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.Multiline);
                string updated;
                // When nothing matches, blank content becomes just the include line. Otherwise
                // trailing whitespace is trimmed and the line is appended, so "a = 1\n\n" becomes
                // "a = 1" plus a newline and the include line.
                if (rx.IsMatch(content))
                    updated = rx.Replace(content, includeLine);
                else
                    updated = string.IsNullOrWhiteSpace(content) ? includeLine : content.TrimEnd() + Environment.NewLine + includeLine;

                // Saved as UTF-8 without a byte-order mark, overwriting the file in place.
                System.IO.File.WriteAllText(configPath, updated, new UTF8Encoding(false));

                err = "Kimi config updated. Include path: " + configPath;
                return true;
            }
            catch (Exception ex)
            {
                err = "Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Selects config.toml when it is present, else opens the .kimi_2 folder. Unlike the other
        /// openers it creates nothing, so when neither exists no window opens.
        /// </summary>
        public static void OpenRulesLocation()
        {
            try
            {
                var userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                var kimiDir = System.IO.Path.Combine(userProfile, ".kimi_2");
                var kimiConfig = System.IO.Path.Combine(kimiDir, "config.toml");
                if (System.IO.File.Exists(kimiConfig))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + kimiConfig + "\"");
                else if (System.IO.Directory.Exists(kimiDir))
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + kimiDir + "\"");
            }
            catch { }
        }


        /// <summary>
        /// Runs all four writers in a fixed order, even when an earlier one failed, and each writer
        /// repeats the DLL copy. Only a written or failed label per step reaches err, joined with "
        /// | ", and the detailed messages are dropped. Returns true when at least one writer
        /// succeeded, so true does not mean all of them did.
        /// </summary>
        public static bool ConfigureAllClients(int port, out string err)
        {
            var results = new List<string>();
            var success = InstallClientConfigs(port, out var err1);
            results.Add(success ? "Claude: written" : "Claude: failed");

            var success2 = WriteUserMcpConfig(port, out var err2);
            results.Add(success2 ? "Codex: written" : "Codex: failed");

            var success3 = WriteConfigFiles(port, out var err3);
            results.Add(success3 ? "Gemini: written" : "Gemini: failed");

            var success4 = WriteRulesFile(port, out var err4);
            results.Add(success4 ? "Kimi: written" : "Kimi: failed");

            err = string.Join(" | ", results);
            return success || success2 || success3 || success4;
        }
    }
}
