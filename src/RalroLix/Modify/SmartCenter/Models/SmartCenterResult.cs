/*
 * Collects the outcome of one spacing run for the command to display: a success flag, a message,
 * counts and warning lines. TotalSkipped includes both filtered-out elements and elements whose
 * move failed.
 */
using System.Collections.Generic;

namespace RalroLix.Modify.SmartCenter.Models
{
    /// <summary>
    /// Kết quả sau khi tính tâm.
    /// Mang thống kê thực thi và thông điệp ngắn để hiển thị group cuối/trạng thái command.
    /// </summary>
    public class SmartCenterResult
    {
        public bool Success { get; set; }

        public int TotalSelected { get; set; }

        public int TotalMoved { get; set; }

        public int TotalFixed { get; set; }

        public int TotalSkipped { get; set; }

        public List<string> Warnings { get; } = new List<string>();

        public string Message { get; set; }
    }
}
