/*
 * Provides the data-bound state and commands for a panel that starts and stops a shared local HTTP
 * server, and a static runner that compiles and executes C# text against the current Revit
 * document. The view model reads port and auto-start from McpClientSetup at construction and
 * writes every later change back through it. Server request log events are posted onto the
 * captured dispatcher, where they feed a capped, newest-first log list. IsRunning drives the
 * status text, status color and action button. ScriptRunner records history, redirects console
 * output, compiles the text with Roslyn against all loaded assemblies, loads the result, picks an
 * entry type, invokes it and restores the console.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.MCP.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace RalroLix.MCP.ViewModels
{
    /// <summary>
    /// Property setters raise PropertyChanged only when the value actually changes, except the
    /// toast properties, so bindings are not refreshed needlessly.
    /// </summary>
    public class McpServerViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Log events are queued on this dispatcher, so Logs and TotalRequests are only changed on
        /// its thread, never on the thread that raised the event.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        private int _port;
        /// <summary>
        /// The five URL properties are computed from Port, so each of them is notified too; the new
        /// value is also persisted through SetPort.
        /// </summary>
        public int Port
        {
            get => _port;
            set
            {
                if (_port != value)
                {
                    _port = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(BaseUrl));
                    OnPropertyChanged(nameof(OpenApiUrl));
                    OnPropertyChanged(nameof(ProjectInfoUrl));
                    OnPropertyChanged(nameof(ElementsCountUrl));
                    OnPropertyChanged(nameof(SelectedElementsUrl));
                    ScheduleExport.McpClientSetup.SetPort(_port);
                }
            }
        }

        private bool _autoStart;
        /// <summary>
        /// Each change is persisted through SetAutoStart; this class itself never reads the value
        /// back.
        /// </summary>
        public bool AutoStart
        {
            get => _autoStart;
            set
            {
                if (_autoStart != value)
                {
                    _autoStart = value;
                    OnPropertyChanged();
                    ScheduleExport.McpClientSetup.SetAutoStart(_autoStart);
                }
            }
        }

        private bool _isRunning;
        /// <summary>
        /// Setting this recomputes the status text and color and notifies the two button properties
        /// that depend on it.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                if (_isRunning != value)
                {
                    _isRunning = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ActionButtonText));
                    OnPropertyChanged(nameof(ActionButtonColor));
                    UpdateStatusDisplay();
                }
            }
        }

        /// <summary>
        /// These initial values match the stopped branch of UpdateStatusDisplay, so the panel shows
        /// a consistent state before any update.
        /// </summary>
        private string _statusText = "OFFLINE - Server is stopped";
        public string StatusText
        {
            get => _statusText;
            private set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _statusColor = "#F38BA8";
        public string StatusColor
        {
            get => _statusColor;
            private set
            {
                if (_statusColor != value)
                {
                    _statusColor = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _activeDocTitle = "No Document";
        public string ActiveDocTitle
        {
            get => _activeDocTitle;
            set
            {
                if (_activeDocTitle != value)
                {
                    _activeDocTitle = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Counts every entry received since the last clear and, unlike Logs, has no cap: after 150
        /// requests it reads 150 while Logs holds 100.
        /// </summary>
        private int _totalRequests;
        public int TotalRequests
        {
            get => _totalRequests;
            private set
            {
                if (_totalRequests != value)
                {
                    _totalRequests = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Newest entry first, trimmed to 100 items by OnServerRequestLogged.
        /// </summary>
        public ObservableCollection<McpLogEntry> Logs { get; } = new ObservableCollection<McpLogEntry>();

        private string _toastMessage = "";
        /// <summary>
        /// These two setters notify on every assignment, even with an unchanged value, so repeating
        /// the same toast still refreshes the bindings.
        /// </summary>
        public string ToastMessage
        {
            get => _toastMessage;
            set
            {
                _toastMessage = value;
                OnPropertyChanged();
            }
        }

        private bool _isToastVisible;
        public bool IsToastVisible
        {
            get => _isToastVisible;
            set
            {
                _isToastVisible = value;
                OnPropertyChanged();
            }
        }

        public string BaseUrl => $"http://localhost:{Port}/";
        public string OpenApiUrl => $"http://localhost:{Port}/openapi.json";
        public string ProjectInfoUrl => $"http://localhost:{Port}/project-info";
        public string ElementsCountUrl => $"http://localhost:{Port}/elements-count";
        public string SelectedElementsUrl => $"http://localhost:{Port}/selected-elements";

        /// <summary>
        /// While running, the button uses the same color as the stopped status, and the reverse
        /// while stopped.
        /// </summary>
        public string ActionButtonText => IsRunning ? "Stop Server" : "Start Server";
        public string ActionButtonColor => IsRunning ? "#F38BA8" : "#26CEAF";

        /// <summary>
        /// Each command wraps either a private method below or a direct McpClientSetup call that
        /// takes the current Port.
        /// </summary>
        public ICommand ToggleServerCommand { get; }
        public ICommand CopyBaseUrlCommand { get; }
        public ICommand CopyClaudeConfigCommand { get; }
        public ICommand CopyCursorConfigCommand { get; }
        public ICommand OpenUrlCommand { get; }
        public ICommand ClearLogsCommand { get; }
        public ICommand AutoSetupClaudeCommand { get; }
        public ICommand OpenClaudeConfigFolderCommand { get; }
        public ICommand AutoSetupAntigravityCommand { get; }
        public ICommand CopyAntigravityConfigCommand { get; }
        public ICommand OpenAntigravityConfigFolderCommand { get; }
        public ICommand CopyOpenAiCodexConfigCommand { get; }
        public ICommand AutoSetupCursorCommand { get; }
        public ICommand OpenCursorConfigFolderCommand { get; }
        public ICommand AutoSetupOpenAiCommand { get; }
        public ICommand OpenOpenAiConfigFolderCommand { get; }
        public ICommand AutoSetupAllCommand { get; }

        public McpServerViewModel()
        {
            // Falls back to the constructing thread's dispatcher when no WPF Application exists.
            _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

            // Init from settings
            _port = ScheduleExport.McpClientSetup.GetPort();
            // Fields are assigned directly so the setters do not write the same values back to
            // settings or raise notifications during construction.
            _autoStart = ScheduleExport.McpClientSetup.GetAutoStart();

            ToggleServerCommand = new McpRelayCommand(_ => ToggleServer());
            CopyBaseUrlCommand = new McpRelayCommand(_ => CopyToClipboard(BaseUrl, "Server URL copied to clipboard!"));
            CopyClaudeConfigCommand = new McpRelayCommand(_ => CopyToClipboard(ScheduleExport.McpClientSetup.BuildClientConfigSnippet(Port), "Claude Desktop config copied!"));
            CopyCursorConfigCommand = new McpRelayCommand(_ => CopyToClipboard(ScheduleExport.McpClientSetup.BuildStartupCommand(Port), "Cursor config copied!"));
            // The command parameter is the URL; a null parameter becomes a null string, and
            // OpenInBrowser then returns without acting.
            OpenUrlCommand = new McpRelayCommand(param => OpenInBrowser(param?.ToString()));
            ClearLogsCommand = new McpRelayCommand(_ => ClearLogs());

            AutoSetupClaudeCommand = new McpRelayCommand(_ => SetupClaudeAuto());
            OpenClaudeConfigFolderCommand = new McpRelayCommand(_ => ScheduleExport.McpClientSetup.OpenManifestLocation());

            AutoSetupAntigravityCommand = new McpRelayCommand(_ => SetupAntigravityAuto());
            CopyAntigravityConfigCommand = new McpRelayCommand(_ => CopyToClipboard(ScheduleExport.McpClientSetup.BuildStartupCommandAlt(Port), "Antigravity config copied!"));
            OpenAntigravityConfigFolderCommand = new McpRelayCommand(_ => ScheduleExport.McpClientSetup.OpenUserMcpConfig());

            CopyOpenAiCodexConfigCommand = new McpRelayCommand(_ => CopyToClipboard(ScheduleExport.McpClientSetup.BuildRulesFileContent(Port), "OpenAI Codex / ChatGPT config copied!"));
            AutoSetupOpenAiCommand = new McpRelayCommand(_ => SetupOpenAiAuto());
            OpenOpenAiConfigFolderCommand = new McpRelayCommand(_ => ScheduleExport.McpClientSetup.OpenRulesLocation());

            AutoSetupCursorCommand = new McpRelayCommand(_ => SetupCursorAuto());
            OpenCursorConfigFolderCommand = new McpRelayCommand(_ => ScheduleExport.McpClientSetup.OpenConfigLocation());

            AutoSetupAllCommand = new McpRelayCommand(_ => SetupAllAuto());

            // Every request logged by the shared server instance reaches OnServerRequestLogged
            // from now on.
            ScheduleExport.McpHttpServer.Instance.RequestLogged += OnServerRequestLogged;

            // The IsRunning setter has already formatted the status text with the saved port; when
            // the server is running, the port is replaced with the server's actual one and the
            // status is rebuilt, so the text shows the port really in use.
            IsRunning = ScheduleExport.McpHttpServer.Instance.IsRunning;
            if (IsRunning)
            {
                _port = ScheduleExport.McpHttpServer.Instance.Port;
            }
            UpdateStatusDisplay();
        }

        public void RefreshDocInfo(string title)
        {
            // An empty or whitespace title shows the placeholder text instead of a blank label.
            ActiveDocTitle = string.IsNullOrWhiteSpace(title) ? "No Document Active" : title;
        }

        /// <summary>
        /// Decides the direction from the cached IsRunning flag, not from the server.
        /// </summary>
        private void ToggleServer()
        {
            try
            {
                if (IsRunning)
                {
                    ScheduleExport.McpHttpServer.Instance.Stop2();
                    IsRunning = false;
                    ShowToast($"Server stopped successfully.");
                }
                else
                {
                    ScheduleExport.McpHttpServer.Instance.Start(Port);
                    IsRunning = true;
                    ShowToast($"Server started on port {Port}!");
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Failed to toggle server on port {Port}:\n{ex.Message}\n\nMake sure the port is not used by another application.", "RalroLix AI Bridge Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                // After a failure, the flag is resynced from the server so the button and status
                // match the real state, whichever step threw.
                IsRunning = ScheduleExport.McpHttpServer.Instance.IsRunning;
            }
        }

        /// <summary>
        /// The online text embeds Port, so it has to be rebuilt whenever the running state changes.
        /// </summary>
        private void UpdateStatusDisplay()
        {
            if (IsRunning)
            {
                StatusText = $"ONLINE - Listening on port {Port}";
                StatusColor = "#26CEAF";
            }
            else
            {
                StatusText = "OFFLINE - Server is stopped";
                StatusColor = "#F38BA8";
            }
        }

        private void OnServerRequestLogged(McpLogEntry entry)
        {
            // BeginInvoke queues the work and returns at once, so the raising thread does not wait
            // for the UI.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                TotalRequests++;
                Logs.Insert(0, entry);
                // Removes from the tail, which holds the oldest entries; when a 101st entry
                // arrives, one removal brings the count back to 100.
                while (Logs.Count > 100)
                {
                    Logs.RemoveAt(Logs.Count - 1);
                }
            }));
        }

        /// <summary>
        /// The toast appears only after SetText succeeds; a clipboard exception is reported in a
        /// message box instead.
        /// </summary>
        private void CopyToClipboard(string text, string toast)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                ShowToast(toast);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Could not copy to clipboard: " + ex.Message);
            }
        }

        /// <summary>
        /// Each call starts its own timer, which hides the toast after 2.5 seconds and then stops
        /// itself so it fires only once.
        /// </summary>
        private void ShowToast(string message)
        {
            ToastMessage = message;
            IsToastVisible = true;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            timer.Tick += (s, e) =>
            {
                IsToastVisible = false;
                timer.Stop();
            };
            timer.Start();
        }

        /// <summary>
        /// Empty or null input is ignored.
        /// </summary>
        private void OpenInBrowser(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                // UseShellExecute lets the shell open the URL with its registered handler; a URL
                // is not an executable file.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to open URL: " + ex.Message);
            }
        }

        private void ClearLogs()
        {
            // Resets both the list and the counter so they start again from zero together.
            Logs.Clear();
            TotalRequests = 0;
            ShowToast("Activity log cleared.");
        }

        /// <summary>
        /// On failure the out string carries the error text, shown as a warning; on success the
        /// path comes from GetManifestPath.
        /// </summary>
        private void SetupClaudeAuto()
        {
            if (ScheduleExport.McpClientSetup.InstallClientConfigs(Port, out string result))
            {
                ShowToast("Claude Desktop configured successfully!");
                System.Windows.MessageBox.Show("Claude Desktop configuration prepared and linked automatically!\n\nConfig Path:\n" + ScheduleExport.McpClientSetup.GetManifestPath() + "\n\nNext Steps:\n1. Ensure the server is running by clicking 'Start Server'.\n2. Open Claude Desktop, and RalroLix tools will be active and ready immediately.", "RalroLix AI Bridge - Claude Setup", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(result, "Configuration Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same pattern as SetupClaudeAuto, using WriteUserMcpConfig and GetUserMcpConfigPath.
        /// </summary>
        private void SetupAntigravityAuto()
        {
            if (ScheduleExport.McpClientSetup.WriteUserMcpConfig(Port, out string result))
            {
                ShowToast("Antigravity configured successfully!");
                System.Windows.MessageBox.Show("Google Antigravity MCP configuration prepared and linked automatically!\n\nConfig Path:\n" + ScheduleExport.McpClientSetup.GetUserMcpConfigPath() + "\n\nNext Steps:\n1. Ensure the server is running by clicking 'Start Server'.\n2. Open Antigravity (CLI, Antigravity 2.0 or IDE), and RalroLix MCP tools will be active and ready immediately.", "RalroLix AI Bridge - Antigravity Setup", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(result, "Configuration Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same pattern again, but the success message lists every path from
        /// GetConfigFileCandidates, one per line.
        /// </summary>
        private void SetupCursorAuto()
        {
            if (ScheduleExport.McpClientSetup.WriteConfigFiles(Port, out string result))
            {
                ShowToast("Cursor configured successfully!");
                System.Windows.MessageBox.Show("Cursor IDE MCP configuration prepared and linked automatically!\n\nConfig Locations:\n" + string.Join("\n", ScheduleExport.McpClientSetup.GetConfigFileCandidates()) + "\n\nNext Steps:\n1. Ensure the server is running by clicking 'Start Server'.\n2. Restart Cursor, and RalroLix tools will be immediately active in Cursor Composer & Chat.", "RalroLix AI Bridge - Cursor Setup", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(result, "Configuration Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        private void SetupOpenAiAuto()
        {
            // The out value named configPath is what gets shown as the error text when the write
            // fails.
            bool desktopSuccess = ScheduleExport.McpClientSetup.WriteRulesFile(Port, out string configPath);
            string codexJson = ScheduleExport.McpClientSetup.BuildRulesFileContent(Port);

            // The rules content is copied whether or not the file write succeeded, so the user can
            // still paste it by hand.
            CopyToClipboard(codexJson, "OpenAI Codex JSON & OpenAPI Spec copied!");

            if (desktopSuccess)
            {
                // Overwrites the clipboard toast text set just above.
                ShowToast("ChatGPT Desktop & Codex configured successfully!");
                System.Windows.MessageBox.Show(
                    $"OpenAI Codex & ChatGPT Configuration Prepared!\n\n" +
                    $"1. ChatGPT Desktop & Codex MCP Config:\n{ScheduleExport.McpClientSetup.GetUserProfileSettingsPath()} (Auto-linked)\n\n" +
                    $"2. REST / Custom Actions OpenAPI Spec URL:\nhttp://localhost:{Port}/openapi.json\n\n" +
                    $"Next Steps:\n" +
                    $"- Ensure RalroLix Server is running by clicking 'Start Server'.\n" +
                    $"- In ChatGPT Desktop / Codex, RalroLix MCP tools are now active.\n" +
                    $"- For Custom GPT Actions, import the OpenAPI URL in your GPT Editor.",
                    "RalroLix AI Bridge - OpenAI Setup",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(configPath, "Configuration Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        private void SetupAllAuto()
        {
            // The summary is shown as the report on success and as the error text on failure.
            bool success = ScheduleExport.McpClientSetup.ConfigureAllClients(Port, out string summary);
            if (success)
            {
                ShowToast("All AI clients configured successfully!");
                System.Windows.MessageBox.Show("All AI Clients (Antigravity, Claude Desktop, Cursor, OpenAI Codex/ChatGPT) have been linked automatically!\n\nSummary:\n" + summary + "\n\nNext Steps:\nEnsure RalroLix Server is running by clicking 'Start Server'.\nAll AI tools can now inspect and automate your live Revit model in real-time.", "RalroLix AI Bridge - Auto Setup All", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(summary, "Configuration Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Without a predicate the command can always execute; the parameter is passed to the action
    /// unchanged and may be null.
    /// </summary>
    public class McpRelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object>? _canExecute;

        public McpRelayCommand(Action<object> execute, Predicate<object>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter);
        public void Execute(object? parameter) => _execute(parameter);

        public event EventHandler? CanExecuteChanged
        {
            // Hooks WPF's CommandManager.RequerySuggested, so bound controls re-check CanExecute
            // whenever WPF suggests a requery.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}

namespace ScheduleExport
{
    /// <summary>
    /// Compiles C# text at run time with Roslyn and runs it inside the host process, returning the
    /// outcome in an McpScriptExecutionResult.
    /// </summary>
    public static class ScriptRunner
    {
        /// <summary>
        /// Holds at most 50 entries; once the count passes 50, the oldest is dropped first.
        /// </summary>
        public static List<string> ExecutionHistory { get; } = new List<string>();

        public static McpScriptExecutionResult RunScript(Document doc, UIDocument uidoc, string csCode, string? scriptName = null)
        {
            var result = new McpScriptExecutionResult { Success = false };
            // Returns before the stopwatch starts, so ExecutionTimeMs keeps its default value.
            if (string.IsNullOrWhiteSpace(csCode))
            {
                result.Message = Resources2.Messages.ScriptEmpty();
                return result;
            }

            var sw = Stopwatch.StartNew();
            string jcl = csCode.Trim();

            // A plain substring search: if either keyword text appears anywhere in the code,
            // including inside a string or a comment, the prefix and suffix are not added.
            if (!jcl.Contains(Resources2.Messages.ClassDefKeyword()) && !jcl.Contains(Resources2.Messages.StructDefKeyword()))
            {
                jcl = Resources2.Messages.ScriptPrefix() + jcl + Resources2.Messages.ScriptSuffix();
            }

            try
            {
                // Any failure while recording history is swallowed so it cannot stop the run.
                ExecutionHistory.Add($"{Resources2.Messages.HistoryPrefix()}{DateTime.Now.ToString(Resources2.Messages.ScriptTimeFormat())}{Resources2.Messages.HistoryTimeSeparator()}{(string.IsNullOrEmpty(scriptName) ? Resources2.Messages.ScriptAdHoc() : scriptName)}{Resources2.Messages.LineSeparator()}{jcl}{Resources2.Messages.LineSeparator()}");
                if (ExecutionHistory.Count > 50) ExecutionHistory.RemoveAt(0);
            }
            catch { }

            // Console output written by the script goes into sw2 and is copied to result.Output in
            // finally, which also restores the original writer.
            var originalOut = Console.Out;
            var sw2 = new StringWriter();
            Console.SetOut(sw2);

            try
            {
                Assembly? scriptAssm = null;
                var syntaxTree = Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(jcl, null, Resources2.Messages.DefaultText());

                var mds = new List<Microsoft.CodeAnalysis.MetadataReference>();
                // References every loaded assembly that is not dynamic and has a file on disk, so
                // the script can use any type the host has loaded; an assembly that throws during
                // this check is skipped.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        if (!asm.IsDynamic && !string.IsNullOrEmpty(asm.Location) && System.IO.File.Exists(asm.Location))
                        {
                            mds.Add(Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(asm.Location));
                        }
                    }
                    catch { }
                }

                var csop = new Microsoft.CodeAnalysis.CSharp.CSharpCompilationOptions(Microsoft.CodeAnalysis.OutputKind.DynamicallyLinkedLibrary);
                // A fresh GUID gives each compilation its own assembly name.
                var comp = Microsoft.CodeAnalysis.CSharp.CSharpCompilation.Create(
                    Resources2.Messages.AssemblyNamePrefix() + Guid.NewGuid().ToString(Resources2.Messages.TypeNameGuidFormat()),
                    new[] { syntaxTree },
                    mds,
                    csop);

                // Compile & Emit
                using (var ms = new MemoryStream())
                {
                    var er = comp.Emit(ms);
                    // Only Error-severity diagnostics are collected, so warnings alone never fail
                    // a run; the early return still passes through finally, which restores the
                    // console and sets Output.
                    if (!er.Success)
                    {
                        foreach (var diag in er.Diagnostics.Where(d => d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error))
                        {
                            result.CompilationErrors.Add(diag.ToString());
                        }
                        result.Success = false;
                        result.Message = Resources2.Messages.ScriptCompileError() + string.Join(Resources2.Messages.LineSeparator(), result.CompilationErrors);
                        sw.Stop();
                        result.ExecutionTimeMs = Math.Round(sw.Elapsed.TotalMilliseconds, 2);
                        return result;
                    }

                    ms.Seek(0, SeekOrigin.Begin);
                    // Loads the emitted bytes as a new assembly in the current AppDomain on each
                    // run.
                    scriptAssm = Assembly.Load(ms.ToArray());
                }

                if (scriptAssm == null)
                {
                    result.Message = Resources2.Messages.ScriptLoadError();
                    return result;
                }

                // The first type implementing IExternalCommand wins; failing that, the first type
                // with a public method named by MethodExecute or MethodRun is used.
                var scriptType = scriptAssm.GetTypes().FirstOrDefault(t => typeof(Autodesk.Revit.UI.IExternalCommand).IsAssignableFrom(t));
                if (scriptType == null)
                {
                    scriptType = scriptAssm.GetTypes().FirstOrDefault(t => t.GetMethods().Any(m => m.Name == Resources2.Messages.MethodExecute() || m.Name == Resources2.Messages.MethodRun()));
                }

                if (scriptType == null)
                {
                    result.Message = Resources2.Messages.ScriptNoClass();
                    return result;
                }

                // A static class is both abstract and sealed, so no instance is made and its
                // method is invoked with a null target; any other type needs a public
                // parameterless constructor, or the exception is caught below.
                var instance = (scriptType.IsAbstract && scriptType.IsSealed) ? null : Activator.CreateInstance(scriptType);

                // IExternalCommand support
                if (typeof(IExternalCommand).IsAssignableFrom(scriptType))
                {
                    var cmd = (IExternalCommand)instance;
                    // The data object is created through its non-public constructor, and its
                    // properties are set by reflection using the names from PropApplication and
                    // PropActiveView; a null uidoc leaves both set to null.
                    var cdata = (ExternalCommandData)Activator.CreateInstance(typeof(ExternalCommandData), true);
                    typeof(ExternalCommandData).GetProperty(Resources2.Messages.PropApplication())?.SetValue(cdata, uidoc?.Application);
                    typeof(ExternalCommandData).GetProperty(Resources2.Messages.PropActiveView())?.SetValue(cdata, uidoc?.ActiveView);

                    string msg = Resources2.Messages.DefaultText();
                    var eset = new ElementSet();
                    var resVal = cmd.Execute(cdata, ref msg, eset);
                    result.ReturnValue = resVal.ToString();
                    // When the command leaves the message empty, the text falls back to
                    // ResultPrefix plus the result's name.
                    result.Message = string.IsNullOrEmpty(msg) ? $"{Resources2.Messages.ResultPrefix()}{resVal}" : msg;
                    // Only Succeeded counts as success; Failed and Cancelled both report false.
                    result.Success = resVal == Autodesk.Revit.UI.Result.Succeeded;
                }
                else
                {
                    var execMethod = scriptType.GetMethods().FirstOrDefault(m => m.Name == Resources2.Messages.MethodRun() || m.Name == Resources2.Messages.MethodExecute());
                    if (execMethod != null)
                    {
                        var pars = execMethod.GetParameters();
                        var args = new object[pars.Length];
                        // Arguments are matched by exact parameter type; anything else gets null,
                        // so Run(Document d, string s) receives doc and null.
                        for (int i = 0; i < pars.Length; i++)
                        {
                            if (pars[i].ParameterType == typeof(Autodesk.Revit.DB.Document)) args[i] = doc;
                            else if (pars[i].ParameterType == typeof(Autodesk.Revit.UI.UIDocument)) args[i] = uidoc;
                            else if (pars[i].ParameterType == typeof(Autodesk.Revit.UI.UIApplication)) args[i] = uidoc?.Application;
                            else args[i] = null!;
                        }
                        var retVal = execMethod.Invoke(instance, args);
                        result.ReturnValue = retVal?.ToString()!;
                        // Any return, including null, counts as success; the value is stored only
                        // as text.
                        result.Success = true;
                        result.Message = Resources2.Messages.ScriptSuccess();
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside a reflection-invoked method arrive wrapped, so the
                // inner exception carries the script's real message and stack trace.
                var targetEx = ex.InnerException ?? ex;
                result.Success = false;
                result.Message = Resources2.Messages.ScriptRuntimeError() + targetEx.Message + Resources2.Messages.LineSeparator() + targetEx.StackTrace;
            }
            finally
            {
                // Runs on every path after the try, including the early returns, so the console is
                // always restored and the output and timing are recorded even when compilation or
                // execution fails.
                Console.SetOut(originalOut);
                result.Output = sw2.ToString();
                sw.Stop();
                result.ExecutionTimeMs = Math.Round(sw.Elapsed.TotalMilliseconds, 2);
            }

            return result;
        }
    }
}
