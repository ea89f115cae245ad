/*
 * Pairs a delegate taking the UI application with the completion source for its result, plus a
 * volatile busy flag.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace ScheduleExport
{
    class UiRequest
    {
        Func<UIApplication, object> action;
        TaskCompletionSource<object> completion;

        public Func<UIApplication, object> Action { get => action; set => action = value; }
        public TaskCompletionSource<object> Completion { get => completion; set => completion = value; }
        public volatile bool IsBusy = false;
    }
}
