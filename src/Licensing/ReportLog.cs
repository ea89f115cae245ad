/*
 * Builds the text report for a wall-finish run in one StringBuilder, with a block per room plus
 * error blocks, most of them closed by a 20-dash rule. ToString returns everything appended so
 * far.
 */
using RalroLix.WallFinish.Models;
using System.Text;

namespace Licensing
{
    /// <summary>
    /// Logger cho quá trình dựng tường từ Room
    /// Tách riêng log logic khỏi Handler
    /// </summary>
    public class ReportLog
    {
        private StringBuilder _logBuilder = new StringBuilder();

        /// <summary>
        /// Opens a room block without a separator; AppendCount, AppendSection or AppendError then
        /// closes it.
        /// </summary>
        public void AppendRoomEntry(string roomName, string roomNumber)
        {
            _logBuilder.AppendLine($"{Resources2.Messages.fwp()}{roomNumber}{Resources2.Messages.fwq()}{roomName}");
        }

        public void AppendCount(int wallsCreated)
        {
            _logBuilder.AppendLine($"{wallsCreated}{Resources2.Messages.fwr()}");
            _logBuilder.AppendLine(new string('-', 20));
        }

        /// <summary>
        /// Puts a SUCCESS: heading above every message, whatever its text.
        /// </summary>
        public void AppendSection(string message)
        {
            _logBuilder.AppendLine("SUCCESS:");
            _logBuilder.AppendLine(message);
            _logBuilder.AppendLine(new string('-', 20));
        }

        public void AppendErrorCount(int wallsCreated)
        {
            _logBuilder.AppendLine($"{wallsCreated}{Resources2.Messages.fwt()}");
            _logBuilder.AppendLine(new string('-', 20));
        }

        public void AppendError(string message)
        {
            _logBuilder.AppendLine($"ERROR: {message}");
            _logBuilder.AppendLine(new string('-', 20));
        }

        public override string ToString()
        {
            return _logBuilder.ToString();
        }
    }
}
