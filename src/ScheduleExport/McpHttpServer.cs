/*
 * Hosts an HTTP endpoint on the local loopback interface that authenticates callers, serves a few
 * JSON status routes and answers MCP JSON-RPC 2.0 messages posted to /mcp. Start opens an
 * HttpListener and a background loop, and the loop hands each connection to HandleRequestAsync on
 * its own task. That handler applies CORS headers, checks the token, routes by path and method,
 * and logs the outcome. Anything that touches the model goes through
 * ExternalEventDispatcher.Instance.InvokeAsync with a 15-second limit, so Revit API work runs
 * where the dispatcher puts it rather than on listener threads. Every reply is written by
 * WriteJsonResponseAsync, and every log entry is raised through the RequestLogged event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Licensing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalroLix.MCP.Models;

namespace ScheduleExport
{
    // ════════════════════════════════════════════════════════════════
    //  McpHttpServer  –  HTTP Listener  +  MCP JSON-RPC 2.0 协议处理
    // ════════════════════════════════════════════════════════════════
    public class McpHttpServer
    {
        private static McpHttpServer? _instance;
        private static readonly object _instanceLock = new object();
        /// <summary>
        /// Lazily creates the single shared server with double-checked locking: the outer null test
        /// skips the lock once the instance exists, and the inner test stops two threads that both
        /// saw null from each constructing one.
        /// </summary>
        public static McpHttpServer Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new McpHttpServer();
                        }
                    }
                }

                return _instance;
            }
        }

        private const string ServerVersion = "1.0.0";
        /// <summary>
        /// Milliseconds allowed for each dispatched Revit call; the REST routes turn a
        /// TimeoutException into 504, while tools/call turns it into an error result.
        /// </summary>
        private const int RevitTimeoutMs = 15000;
        /// <summary>
        /// 1,048,576 bytes, that is 1024 × 1024, the largest request body ReadRequestBodyAsync will
        /// accept.
        /// </summary>
        private const int MaxRequestBodyBytes = 1048576;

        private HttpListener? _listener;
        /// <summary>
        /// Cancelled by Stop2 so that ListenLoop's while condition ends the loop; a fresh source is
        /// made on every Start.
        /// </summary>
        private CancellationTokenSource? _cts;
        private int _port;
        private bool _isRunning;

        public bool IsRunning { get => _isRunning; private set => _isRunning = value; }
        public int Port => _port;
        /// <summary>
        /// Only the localhost form is reported, although the listener also answers on 127.0.0.1.
        /// </summary>
        public string BaseUrl => $"http://localhost:{_port}/";

        // 运行时日志（UI 监听）
        public event Action<McpLogEntry>? RequestLogged;

        // ── 公开方法：启动 / 停止 ────────────────────────────────────

        public void Start(int port)
        {
            // Calling Start again with the same port does nothing; a different port stops the
            // current listener first, so at most one listener is open at a time.
            if (IsRunning)
            {
                if (_port == port) return;
                Stop2(); // 端口变了，重启
            }

            _port = port;
            _cts = new CancellationTokenSource();

            try
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://localhost:{port}/");
                _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                _listener.Start();
                // IsRunning is set before the loop starts because Stop2 returns early unless it is
                // true.
                IsRunning = true;

                // 在后台线程持续接受请求
                _ = Task.Run(() => ListenLoop(_cts.Token));
                LogEvent("SYSTEM", "/", 200, $"MCP 服务启动，监听端口 {port}");
            }
            catch (Exception ex)
            {
                // A failed start, for example an HttpListenerException when the port is taken,
                // leaves the server stopped, logs a 500 entry and rethrows to the caller.
                IsRunning = false;
                _listener = null;
                LogEvent("SYSTEM", "/", 500, $"启动失败: {ex.Message}");
                throw;
            }
        }

        public void Stop2()
        {
            // A second call, or a call before Start, does nothing.
            if (!IsRunning) return;
            try
            {
                // Cancelling and then stopping the listener makes the pending GetContextAsync in
                // ListenLoop throw, which breaks the loop; errors while closing are swallowed so
                // the finally block always resets state and logs.
                _cts?.Cancel();
                _listener?.Stop();
                _listener?.Close();
            }
            catch {}
            finally
            {
                _listener = null;
                IsRunning = false;
                LogEvent("SYSTEM", "/", 200, "MCP 服务已停止");
            }
        }

        // ── HTTP 监听主循环（后台线程）──────────────────────────────
        private async Task ListenLoop(CancellationToken ct)
        {
            // Runs until Stop2 cancels the token or the listener stops listening.
            while (!ct.IsCancellationRequested && _listener?.IsListening == true)
            {
                try
                {
                    var context = await _listener.GetContextAsync().ConfigureAwait(false);
                    // Each request runs on its own task without being awaited, so a slow Revit
                    // call never holds up accepting the next connection; HandleRequestAsync
                    // catches its own errors.
                    _ = Task.Run(() => HandleRequestAsync(context));
                }
                catch (HttpListenerException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    // Any other accept failure is logged and the loop keeps accepting.
                    LogEvent("ERROR", "/", 500, $"监听异常: {ex.Message}");
                }
            }
        }

        // ── 请求处理（可能涉及 Revit API，派送到主线程）─────────────
        private async Task HandleRequestAsync(HttpListenerContext context)
        {
            var sw = Stopwatch.StartNew();
            var method = context.Request.HttpMethod;
            var path = context.Request.Url?.AbsolutePath ?? "/";
            // Trailing slashes and case are dropped before routing, so "/MCP/" becomes "/mcp" and
            // the root "/" becomes an empty string.
            var normalizedPath = path.TrimEnd('/').ToLowerInvariant();
            // statusCode and message record the outcome each branch chose so the finally block can
            // log it whichever way the handler returns.
            int statusCode = 200;
            string message = "OK";

            // CORS headers go on before any branch so that 401, 404 and error replies also carry
            // them and a local browser page can read those replies.
            ApplyCorsHeaders(context.Request, context.Response);

            try
            {
                try
                {
                    // Preflight requests are answered before the token check because browsers send
                    // them without the Authorization header.
                    if (method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
                    {
                        // CORS 预检：直接 204
                        context.Response.StatusCode = 204;
                        context.Response.Close();
                        statusCode = 204;
                        message = "预检响应";
                        return;
                    }

                    // ── Bearer 令牌或 token 查询参数鉴权 ────────
                    string token = McpClientSetup.GetOrCreateAuthToken();
                    // When the token is empty, authentication is skipped entirely.
                    if (!string.IsNullOrEmpty(token))
                    {
                        string authHeader = context.Request.Headers["Authorization"];
                        string queryToken = context.Request.QueryString["token"];
                        bool authorized = false;
                        // A Bearer header decides on its own; the token query parameter is
                        // consulted only when no Bearer header is sent.
                        if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                        {
                            // Substring(7) drops the seven characters of "Bearer ", and the
                            // comparison is ordinal and case-sensitive, so "Bearer abc" passes
                            // only for the token "abc".
                            if (string.Equals(authHeader.Substring(7).Trim(), token, StringComparison.Ordinal))
                            {
                                authorized = true;
                            }
                        }
                        else if (!string.IsNullOrEmpty(queryToken) && string.Equals(queryToken, token, StringComparison.Ordinal))
                        {
                            authorized = true;
                        }

                        if (!authorized)
                        {
                            statusCode = 401;
                            message = "Missing/Invalid authentication";
                            await WriteJsonResponseAsync(context.Response, 401, new { error = message }).ConfigureAwait(false);
                            return;
                        }
                    }

                    // The bare root and /health both return the status document listing the
                    // routes; this test comes first, so any method on the root gets it.
                    if (normalizedPath == "" || normalizedPath == "/health")
                    {
                        await WriteJsonResponseAsync(context.Response, 200,
                            new
                            {
                                status = "ok",
                                mode = "MCP",
                                version = ServerVersion,
                                port = _port,
                                endpoints = new[]
                                {
                                    "/health",
                                    "/api/revit/status",
                                    "/api/revit/elements",
                                    "/api/revit/selection",
                                    "/api/revit/element",
                                    "/api/mcp/instances",
                                    "/mcp"
                                },
                                timestamp = DateTime.UtcNow
                            }).ConfigureAwait(false);
                    }
                    else if (normalizedPath == "/api/mcp/instances" || normalizedPath == "/api/mcp/connect")
                    {
                        // Answered for every HTTP method, without going through the dispatcher.
                        object bundle = CurtainWallBuilder.CreateBundle(_port);
                        await WriteJsonResponseAsync(context.Response, 200, bundle).ConfigureAwait(false);
                    }
                    else if (normalizedPath == "/api/revit/status" && method.Equals("GET", StringComparison.OrdinalIgnoreCase))
                    {
                        // ActiveUIDocument is null when no document is active, and the
                        // null-conditional then passes a null document on.
                        object info = await ExternalEventDispatcher.Instance.InvokeAsync(
                            app => CurtainWallBuilder.GetProjectInfo(app.ActiveUIDocument?.Document, app.ActiveUIDocument),
                            RevitTimeoutMs).ConfigureAwait(false);
                        await WriteJsonResponseAsync(context.Response, 200, info).ConfigureAwait(false);
                    }
                    else if (normalizedPath == "/api/revit/elements")
                    {
                        // Stays null when no list is supplied.
                        List<string>? categories = null;
                        if (method.Equals("GET", StringComparison.OrdinalIgnoreCase))
                        {
                            string query = context.Request.QueryString["categories"];
                            if (!string.IsNullOrWhiteSpace(query))
                            {
                                // Splits on commas or semicolons and drops empty pieces without
                                // trimming, so "Walls;Doors,,Windows" yields three names while
                                // "Walls, Doors" keeps the leading space in " Doors".
                                categories = new List<string>(query.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
                            }
                        }
                        else if (method.Equals("POST", StringComparison.OrdinalIgnoreCase))
                        {
                            // Reading the body sits outside the inner catch, so an oversized body
                            // raises InvalidDataException and ends as a 500.
                            string body = await ReadRequestBodyAsync(context.Request).ConfigureAwait(false);
                            if (!string.IsNullOrWhiteSpace(body))
                            {
                                try
                                {
                                    // A malformed body, or a categories value that cannot become a
                                    // list of strings, is ignored and leaves categories null.
                                    var json = JObject.Parse(body);
                                    categories = json["categories"]?.ToObject<List<string>>();
                                }
                                catch {}
                            }
                        }

                        object counts = await ExternalEventDispatcher.Instance.InvokeAsync(
                            app => CurtainWallBuilder.CountElementsByCategory(app.ActiveUIDocument?.Document, categories),
                            RevitTimeoutMs).ConfigureAwait(false);
                        await WriteJsonResponseAsync(context.Response, 200, counts).ConfigureAwait(false);
                    }
                    else if (normalizedPath == "/api/revit/selection" && method.Equals("GET", StringComparison.OrdinalIgnoreCase))
                    {
                        object selection = await ExternalEventDispatcher.Instance.InvokeAsync(
                            app => CurtainWallBuilder.GetSelectedElements(app.ActiveUIDocument),
                            RevitTimeoutMs).ConfigureAwait(false);
                        await WriteJsonResponseAsync(context.Response, 200, selection).ConfigureAwait(false);
                    }
                    else if (normalizedPath == "/api/revit/element" && method.Equals("GET", StringComparison.OrdinalIgnoreCase))
                    {
                        // The id must parse as a 64-bit integer above zero; "abc", "0" or a
                        // missing id gets 400.
                        if (long.TryParse(context.Request.QueryString["id"], out long elementId) && elementId > 0)
                        {
                            object details = await ExternalEventDispatcher.Instance.InvokeAsync(
                                app => CurtainWallBuilder.GetElementDetails(app.ActiveUIDocument?.Document, elementId),
                                RevitTimeoutMs).ConfigureAwait(false);
                            await WriteJsonResponseAsync(context.Response, 200, details).ConfigureAwait(false);
                        }
                        else
                        {
                            statusCode = 400;
                            message = "缺少或无效的 id 参数";
                            await WriteJsonResponseAsync(context.Response, 400, new { error = message }).ConfigureAwait(false);
                        }
                    }
                    else if ((normalizedPath == "/mcp" || normalizedPath == "") && method.Equals("POST", StringComparison.OrdinalIgnoreCase))
                    {
                        // The raw body is passed on, and JSON-RPC errors are reported inside a 200
                        // reply rather than as HTTP status codes.
                        string body = await ReadRequestBodyAsync(context.Request).ConfigureAwait(false);
                        await HandleMcpRequestAsync(context.Response, body).ConfigureAwait(false);
                    }
                    else
                    {
                        statusCode = 404;
                        message = "未知路径: '" + path + "'";
                        await WriteJsonResponseAsync(context.Response, 404, new { error = message }).ConfigureAwait(false);
                    }
                }
                catch (TimeoutException ex)
                {
                    // Timeouts from the dispatcher on the REST routes become 504.
                    statusCode = 504;
                    message = ex.Message;
                    await WriteJsonResponseAsync(context.Response, 504, new { error = ex.Message })
                        .ConfigureAwait(false);
                }
                catch (UnauthorizedAccessException ex)
                {
                    statusCode = 403;
                    message = ex.Message;
                    await WriteJsonResponseAsync(context.Response, 403, new { error = ex.Message })
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Everything else, including an over-limit body, becomes 500 with the
                    // exception message as the error text.
                    statusCode = 500;
                    message = ex.Message;
                    await WriteJsonResponseAsync(context.Response, 500, new { error = ex.Message })
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                // Logs the method, raw path, final status and elapsed time.
                sw.Stop();
                LogEvent(method, path, statusCode, message, sw.Elapsed.TotalMilliseconds);
            }
        }

        // ── MCP JSON-RPC 2.0 请求处理 ───────────────────────────────
        private async Task HandleMcpRequestAsync(HttpListenerResponse response, string body)
        {
            // An empty body gets the JSON-RPC parse error -32700 with a null id, since no id can
            // be read.
            if (string.IsNullOrWhiteSpace(body))
            {
                await WriteJsonResponseAsync(response, 200,
                    McpJsonRpcResponse.FromError(null, -32700, "Parse error: 请求体为空")).ConfigureAwait(false);
                return;
            }

            McpJsonRpcRequest request;
            try
            {
                // DeserializeObject returns null for the literal body "null", which the next check
                // reports as -32600.
                request = JsonConvert.DeserializeObject<McpJsonRpcRequest>(body);
            }
            catch (Exception ex)
            {
                await WriteJsonResponseAsync(response, 200,
                    McpJsonRpcResponse.FromError(null, -32700, "Parse error: " + ex.Message)).ConfigureAwait(false);
                return;
            }

            // A message without a method is an Invalid Request (-32600); the id is echoed when one
            // was parsed.
            if (request == null || string.IsNullOrEmpty(request.Method))
            {
                await WriteJsonResponseAsync(response, 200,
                    McpJsonRpcResponse.FromError(request?.Id, -32600, "Invalid Request")).ConfigureAwait(false);
                return;
            }

            string rpcMethod = request.Method.Trim();

            // initialize is checked before the notification test, so it is answered even when it
            // carries no id.
            if (rpcMethod.Equals("initialize", StringComparison.OrdinalIgnoreCase))
            {
                // Default used when the client names no version; otherwise the client's requested
                // version is echoed back unchanged.
                string protocolVersion = "2024-11-05";
                try
                {
                    // Params may be any JSON value; FromObject turns a non-object into a JObject,
                    // and a failure here leaves the default version.
                    JObject initParams = request.Params as JObject ?? JObject.FromObject(request.Params ?? new object());
                    string requested = initParams["protocolVersion"]?.ToString();
                    if (!string.IsNullOrEmpty(requested))
                    {
                        protocolVersion = requested;
                    }
                }
                catch {}

                var initResult = new
                {
                    protocolVersion = protocolVersion,
                    capabilities = new { tools = new { listChanged = false } },
                    serverInfo = new { name = "RalroLix", version = ServerVersion }
                };
                await WriteJsonResponseAsync(response, 200,
                    McpJsonRpcResponse.Success(request.Id, initResult)).ConfigureAwait(false);
                return;
            }

            // 通知类消息无需响应
            if (rpcMethod.StartsWith("notifications/", StringComparison.OrdinalIgnoreCase) || request.Id == null)
            {
                // Notifications and any message without an id get 204 with no body, since JSON-RPC
                // sends no reply to them; ping and tool requests therefore need an id to be
                // answered.
                response.StatusCode = 204;
                response.Close();
                return;
            }

            if (rpcMethod.Equals("ping", StringComparison.OrdinalIgnoreCase))
            {
                await WriteJsonResponseAsync(response, 200,
                    McpJsonRpcResponse.Success(request.Id, new { })).ConfigureAwait(false);
                return;
            }

            if (rpcMethod.Equals("tools/list", StringComparison.OrdinalIgnoreCase))
            {
                // The tool catalogue is built fresh on every call.
                var listResult = new { tools = CurtainWallBuilder.BuildTools() };
                await WriteJsonResponseAsync(response, 200,
                    McpJsonRpcResponse.Success(request.Id, listResult)).ConfigureAwait(false);
                return;
            }

            if (rpcMethod.Equals("tools/call", StringComparison.OrdinalIgnoreCase))
            {
                // arguments falls back to an empty object when it is missing or is not a JSON
                // object.
                JObject callParams = request.Params as JObject ?? JObject.FromObject(request.Params ?? new object());
                string toolName = callParams["name"]?.ToString();
                JObject arguments = callParams["arguments"] as JObject ?? new JObject();

                // A missing tool name is reported as invalid params (-32602).
                if (string.IsNullOrEmpty(toolName))
                {
                    await WriteJsonResponseAsync(response, 200,
                        McpJsonRpcResponse.FromError(request.Id, -32602, "缺少工具名称 (name)")).ConfigureAwait(false);
                    return;
                }

                // The license is checked on every tool call before dispatch. A failure comes back
                // as a successful JSON-RPC result with isError true, the MCP form for a tool-level
                // failure, so the client shows the message rather than a protocol error.
                if (!LicenseGuard.ValidateLicense())
                {
                    var licenseResult = new
                    {
                        content = new object[] { new { type = "text", text = "许可证无效或已过期，无法执行工具调用。" } },
                        isError = true
                    };
                    await WriteJsonResponseAsync(response, 200,
                        McpJsonRpcResponse.Success(request.Id, licenseResult)).ConfigureAwait(false);
                    return;
                }

                try
                {
                    // Runs the named tool through the dispatcher under the same 15-second limit.
                    object result = await ExternalEventDispatcher.Instance.InvokeAsync(
                        app => CurtainWallBuilder.BindArguments(app.ActiveUIDocument?.Document, app.ActiveUIDocument, toolName, arguments),
                        RevitTimeoutMs).ConfigureAwait(false);

                    // An image export with data becomes two content items, the PNG and a line
                    // naming the view, its id, pixel size and file; an image result without data
                    // falls through to the JSON text path.
                    var image = result as McpImageExportResult;
                    if (image != null && !string.IsNullOrEmpty(image.Base64Data))
                    {
                        var imageContent = new object[]
                        {
                            new { type = "image", data = image.Base64Data, mimeType = "image/png" },
                            new
                            {
                                type = "text",
                                text = $"已导出视图 {image.ViewName} (Id: {image.ViewId})，像素尺寸 {image.PixelSize}，文件: {image.FilePath}"
                            }
                        };
                        await WriteJsonResponseAsync(response, 200,
                            McpJsonRpcResponse.Success(request.Id, new { content = imageContent, isError = false })).ConfigureAwait(false);
                        return;
                    }

                    // Any other result is serialized as indented JSON and returned as a single
                    // text item.
                    string json = JsonConvert.SerializeObject(result, Formatting.Indented);
                    var textResult = new
                    {
                        content = new[] { new { type = "text", text = json } },
                        isError = false
                    };
                    await WriteJsonResponseAsync(response, 200,
                        McpJsonRpcResponse.Success(request.Id, textResult)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Any failure here, including a dispatcher timeout, becomes an isError result
                    // in a 200 reply and so never reaches the 504 handler in HandleRequestAsync.
                    var errorResult = new
                    {
                        content = new[] { new { type = "text", text = "工具执行失败 [" + toolName + "]: " + ex.Message } },
                        isError = true
                    };
                    await WriteJsonResponseAsync(response, 200,
                        McpJsonRpcResponse.Success(request.Id, errorResult)).ConfigureAwait(false);
                }
                return;
            }

            // Methods not matched above get -32601.
            await WriteJsonResponseAsync(response, 200,
                McpJsonRpcResponse.FromError(request.Id, -32601, "Method not found: '" + rpcMethod + "'")).ConfigureAwait(false);
        }

        private static void ApplyCorsHeaders(HttpListenerRequest request, HttpListenerResponse response)
        {
            // 1) 允许的来源（仅基于 Origin 头判定，只接受本机 http 来源）
            if (Uri.TryCreate(request.Headers["Origin"], UriKind.Absolute, out var uri) &&
                string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrEmpty(uri.UserInfo) &&
                uri.AbsolutePath == "/" &&
                string.IsNullOrEmpty(uri.Query) &&
                string.IsNullOrEmpty(uri.Fragment))
            {
                bool isNormalized = string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);
                bool isNumeric = IPAddress.TryParse(uri.Host, out var ipAddr) && IPAddress.IsLoopback(ipAddr);

                if (isNormalized | isNumeric)
                {
                    response.Headers["Access-Control-Allow-Origin"] = uri.GetLeftPart(UriPartial.Authority);
                    response.Headers["Access-Control-Allow-Headers"] = "Content-Type, Authorization";
                }
            }

            // 2) 固定响应头
            response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            // Set on every reply regardless of origin.
            response.Headers["X-Content-Type-Options"] = "nosniff";
        }

        private static async Task<string> ReadRequestBodyAsync(HttpListenerRequest request)
        {
            // A request with no body yields an empty string, which callers treat as absent.
            if (!request.HasEntityBody) return "";
            // The declared length is checked first; ContentLength64 is -1 for chunked bodies, so
            // the running total below enforces the limit for them too.
            if (request.ContentLength64 > MaxRequestBodyBytes)
            {
                throw new InvalidDataException("请求体超过 1MB 上限");
            }

            using (var ms = new MemoryStream())
            {
                var buffer = new byte[8192];
                int total = 0;
                int read;
                while ((read = await request.InputStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // A body of 1,048,577 bytes throws on the read that crosses the limit, before
                    // those bytes are kept.
                    if (total > MaxRequestBodyBytes)
                    {
                        throw new InvalidDataException("请求体超过 1MB 上限");
                    }
                    ms.Write(buffer, 0, read);
                }
                // Decodes with the request's declared encoding, falling back to UTF-8.
                bool hasCharset = request.ContentType != null &&
                    request.ContentType.IndexOf("charset", StringComparison.OrdinalIgnoreCase) >= 0;
                return (hasCharset ? request.ContentEncoding : Encoding.UTF8).GetString(ms.ToArray());
            }
        }

        private static async Task WriteJsonResponseAsync(HttpListenerResponse response, int statusCode, object payload)
        {
            // Status and content type are set before the first body write, because headers are
            // sent with it.
            response.StatusCode = statusCode;
            response.ContentType = "application/json; charset=utf-8";
            string json = JsonConvert.SerializeObject(payload, Formatting.None);
            var buf = Encoding.UTF8.GetBytes(json);
            // The length is the UTF-8 byte count, not the string length; each Chinese character in
            // a message counts as three bytes.
            response.ContentLength64 = buf.Length;
            try
            {
                await response.OutputStream.WriteAsync(buf, 0, buf.Length).ConfigureAwait(false);
                // Closing the output stream completes the reply. Write errors, such as from a
                // client that has disconnected, are swallowed, so callers still log the status
                // they chose.
                response.OutputStream.Close();
            }
            catch {}
        }

        /// <summary>
        /// Builds one entry stamped with local time; durationMs defaults to zero for system events
        /// such as start and stop.
        /// </summary>
        private void LogEvent(string method, string path, int statusCode, string message, double durationMs = 0)
        {
            var entry = new McpLogEntry
            {
                Timestamp = DateTime.Now,
                Method = method,
                Path = path,
                StatusCode = statusCode,
                Message = message,
                DurationMs = durationMs
            };
            // With no subscribers nothing happens.
            RequestLogged?.Invoke(entry);
        }
    }
}
