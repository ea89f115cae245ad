/*
 * Runs delegates from any thread on Revit's API thread: InvokeAsync queues a request holding the
 * delegate and a completion source, raises the shared ExternalEvent, then waits for either the
 * result or a timeout. Revit later calls Execute, which drains the queue, runs each request not
 * flagged by a timeout and completes its task with the result or exception. EnsureEventCreated
 * must run once on the main thread before any InvokeAsync call. The singleton, its event and its
 * queue are shared by all callers.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace ScheduleExport
{
    /// <summary>
    /// Revit 主线程外部事件处理器（全局单例）
    /// </summary>
    public class ExternalEventDispatcher : IExternalEventHandler
    {
        static readonly object _lock = new object();
        static ExternalEventDispatcher _instance;
        static ExternalEvent _externalEvent;

        public static ExternalEventDispatcher Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two racing threads from both constructing one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new ExternalEventDispatcher();
                    }
                }
                return _instance;
            }
        }

        /// <summary>创建 ExternalEvent（必须在 Revit 主线程调用一次）</summary>
        public static void EnsureEventCreated()
        {
            if (_externalEvent == null)
            {
                lock (_lock)
                {
                    // ExternalEvent.Create registers the singleton as the handler, so every Raise
                    // leads Revit to call Execute on that one instance.
                    if (_externalEvent == null)
                        _externalEvent = ExternalEvent.Create(Instance);
                }
            }
        }

        public bool IsReady => _externalEvent != null;

        readonly ConcurrentQueue<UiRequest> _queue = new ConcurrentQueue<UiRequest>();

        /// <summary>
        /// 在 Revit 主线程异步执行操作并返回结果
        /// </summary>
        /// <param name="action">要在 Revit API 线程执行的函数，接收 UIApplication</param>
        /// <param name="timeoutMs">超时时间（默认 15 秒）</param>
        public async Task<object> InvokeAsync(Func<UIApplication, object> action, int timeoutMs = 15000)
        {
            if (_externalEvent == null)
                throw new InvalidOperationException(
                    "Revit ExternalEvent 未初始化，请确认插件已正确加载。");

            // Continuations run asynchronously, so completing this task inside Execute does not
            // run the caller's code on Revit's thread.
            var tcs = new TaskCompletionSource<object>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            var pending = new UiRequest { Action = action, Completion = tcs };
            _queue.Enqueue(pending);
            _externalEvent.Raise();

            using var cts = new CancellationTokenSource(timeoutMs);
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs, cts.Token))
                                      .ConfigureAwait(false);

            if (completed == tcs.Task)
            {
                // Stops the delay timer once the real result has arrived.
                cts.Cancel();
                return await tcs.Task.ConfigureAwait(false);
            }
            else
            {
                // Flags the request so Execute drops it instead of running work whose caller has
                // already given up.
                pending.IsBusy = true;
                throw new TimeoutException($"Revit API 操作超时（{timeoutMs / 1000}秒）。");
            }
        }

        /// <summary>Revit 主线程回调：逐个出队并执行</summary>
        public void Execute(UIApplication app)
        {
            // 安全检查：确保插件仍处于授权状态
            try
            {
                Licensing.LicenseGuard2.EnsureLicensed();
            }
            catch (Exception ex)
            {
                // Every queued request fails with UnauthorizedAccessException carrying the licence
                // exception's message, and no action is run.
                while (_queue.TryDequeue(out var p))
                    p.Completion.TrySetException(new System.UnauthorizedAccessException("插件未激活: " + ex.Message));
                return;
            }

            while (_queue.TryDequeue(out var pending))
            {
                if (pending.IsBusy) continue;
                try
                {
                    var result = pending.Action(app);
                    pending.Completion.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    // An exception from one action faults only that request, and the loop goes on
                    // with the rest.
                    pending.Completion.TrySetException(ex);
                }
            }
        }

        public string GetName() => "RevitMCP.ExternalEvent";
    }
}
