/*
 * Graphic-override matching: what was read from the source element in a view, and how the source
 * overrides are put on a target.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalroLix.Modify.SmartMatch.Models
{
    public class OverrideMatchInfo
    {
        public string SourceElementTitle { get; set; } = string.Empty;
        public string SummaryText { get; set; } = string.Empty;
        public bool HasOverrides { get; set; }
    }

    public class OverrideCopyOptions : INotifyPropertyChanged
    {
        private bool _resetMode;

        /// <summary>
        /// True: the target's overrides are replaced by the source's. False: only the overrides set
        /// on the source are put on the target, and the target keeps its others.
        /// </summary>
        public bool ResetMode
        {
            get => _resetMode;
            set
            {
                if (_resetMode != value)
                {
                    _resetMode = value;
                    OnPropertyChanged();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
