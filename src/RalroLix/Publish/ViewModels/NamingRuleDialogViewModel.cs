/*
 * Edits a file-naming rule: an ordered token list plus separator, prefix, suffix and casing, all
 * held in one NamingRuleConfig. ActiveTokens is the list the dialog binds to. Every add, remove,
 * move or clear changes it first, then copies it into the config and rebuilds LivePreview from the
 * config. The text settings write straight into the config and refresh the preview. LoadFromConfig
 * runs the other way, refilling ActiveTokens from the config and re-announcing the config-backed
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using RalroLix.Publish.Models;

namespace RalroLix.Publish.ViewModels
{
    public class NamingRuleDialogViewModel : BaseViewModel
    {
        private NamingRuleConfig _config;
        /// <summary>
        /// Assigning a config replaces the working one outright, then reloads the token list and
        /// bound settings from it.
        /// </summary>
        public NamingRuleConfig Config
        {
            get => _config;
            set
            {
                _config = value;
                OnPropertyChanged();
                LoadFromConfig();
            }
        }

        public ObservableCollection<NamingToken> ActiveTokens { get; } = new ObservableCollection<NamingToken>();
        public ObservableCollection<string> AvailableParameters { get; } = new ObservableCollection<string>();

        private NamingToken? _selectedToken;
        public NamingToken? SelectedToken
        {
            get => _selectedToken;
            set
            {
                _selectedToken = value;
                OnPropertyChanged();
            }
        }

        private string _livePreview;
        public string LivePreview
        {
            get => _livePreview;
            set
            {
                _livePreview = value;
                OnPropertyChanged();
            }
        }

        private string _customTextToAdd = "REV";
        public string CustomTextToAdd
        {
            get => _customTextToAdd;
            set
            {
                _customTextToAdd = value;
                OnPropertyChanged();
            }
        }

        private string? _selectedParameterToAdd;
        public string? SelectedParameterToAdd
        {
            get => _selectedParameterToAdd;
            set
            {
                _selectedParameterToAdd = value;
                OnPropertyChanged();
            }
        }

        private string _dateFormat = "yyyy-MM-dd";
        public string DateFormat
        {
            get => _dateFormat;
            set
            {
                _dateFormat = value;
                OnPropertyChanged();
                UpdatePreview();
            }
        }

        /// <summary>
        /// This and the three properties after it have no backing field and read and write _config
        /// directly, so they must be re-announced whenever _config is swapped, which LoadFromConfig
        /// does.
        /// </summary>
        public string DefaultSeparator
        {
            get => _config.DefaultSeparator;
            set
            {
                _config.DefaultSeparator = value;
                OnPropertyChanged();
                UpdatePreview();
            }
        }

        public string Prefix
        {
            get => _config.Prefix;
            set
            {
                _config.Prefix = value;
                OnPropertyChanged();
                UpdatePreview();
            }
        }

        public string Suffix
        {
            get => _config.Suffix;
            set
            {
                _config.Suffix = value;
                OnPropertyChanged();
                UpdatePreview();
            }
        }

        public NamingCasing SelectedCasing
        {
            get => _config.Casing;
            set
            {
                _config.Casing = value;
                OnPropertyChanged();
                UpdatePreview();
            }
        }

        /// <summary>
        /// Every NamingCasing value, enumerated afresh on each read.
        /// </summary>
        public IEnumerable<NamingCasing> CasingOptions => Enum.GetValues(typeof(NamingCasing)).Cast<NamingCasing>();

        // Commands
        public ICommand AddSheetNumberCommand { get; }
        public ICommand AddSheetNameCommand { get; }
        public ICommand AddRevisionCommand { get; }
        public ICommand AddProjectNameCommand { get; }
        public ICommand AddProjectNumberCommand { get; }
        public ICommand AddSeparatorCommand { get; }
        public ICommand AddCustomTextCommand { get; }
        public ICommand AddParameterCommand { get; }
        public ICommand AddDateCommand { get; }
        public ICommand RemoveTokenCommand { get; }
        public ICommand MoveTokenUpCommand { get; }
        public ICommand MoveTokenDownCommand { get; }
        public ICommand ClearTokensCommand { get; }
        public ICommand ResetToDefaultCommand { get; }

        public NamingRuleDialogViewModel(NamingRuleConfig config, IEnumerable<string>? parameters)
        {
            // A null config falls back to CreateDefault, so _config is never null after this line
            // and the pass-through properties can use it directly.
            _config = config?.Clone() ?? NamingRuleConfig.CreateDefault();

            // Migrate legacy default list if it's the legacy format
            if (_config.Tokens != null && _config.Tokens.Count == 6 && 
                _config.Tokens[0].TokenType == NamingTokenType.SheetNumber && 
                _config.Tokens[3].TokenType == NamingTokenType.SheetNumber)
            {
                // A six-token list whose first and fourth tokens are both SheetNumber is cut to
                // its first three. For example, SheetNumber, Separator, SheetName, SheetNumber,
                // Separator, SheetName becomes SheetNumber, Separator, SheetName, and any other
                // list is kept as it is.
                _config.Tokens = _config.Tokens.Take(3).ToList();
            }

            if (parameters != null)
            {
                foreach (var p in parameters) AvailableParameters.Add(p);
                // Preselects the first parameter, or null when none were given, in which case
                // AddParameterCommand adds nothing until one is picked.
                SelectedParameterToAdd = AvailableParameters.FirstOrDefault();
            }

            AddSheetNumberCommand = new RelayCommand(_ => AddToken(new NamingToken(NamingTokenType.SheetNumber, "Sheet Number", "")));
            AddSheetNameCommand = new RelayCommand(_ => AddToken(new NamingToken(NamingTokenType.SheetName, "Sheet Name", "")));
            AddRevisionCommand = new RelayCommand(_ => AddToken(new NamingToken(NamingTokenType.CurrentRevision, "Revision", "")));
            AddProjectNameCommand = new RelayCommand(_ => AddToken(new NamingToken(NamingTokenType.ProjectName, "Project Name", "")));
            AddProjectNumberCommand = new RelayCommand(_ => AddToken(new NamingToken(NamingTokenType.ProjectNumber, "Project Number", "")));
            
            // Takes the command parameter as the separator text and falls back to DefaultSeparator
            // when none is passed. "-" is stored with spaces around it as " - " but labelled "-".
            // A single space is labelled "Space". Any other text, such as "_", is both label and
            // value unchanged.
            AddSeparatorCommand = new RelayCommand(param => 
            {
                var separator = param?.ToString() ?? DefaultSeparator;
                string friendlyName = separator;
                string val = separator;
                if (separator == "-") { friendlyName = "-"; val = " - "; }
                else if (separator == " ") { friendlyName = "Space"; val = " "; }
                AddToken(new NamingToken(NamingTokenType.Separator, friendlyName, val));
            });

            AddCustomTextCommand = new RelayCommand(_ => 
            {
                // Empty text adds nothing. Otherwise the label is the text in quotes and the value
                // is the bare text, so REV gives the label "REV" and the value REV.
                if (!string.IsNullOrEmpty(CustomTextToAdd)) AddToken(new NamingToken(NamingTokenType.CustomText, "\"" + CustomTextToAdd + "\"", CustomTextToAdd));
            });

            AddParameterCommand = new RelayCommand(_ => 
            {
                // The parameter name goes into both ParameterName and Value, and the label wraps
                // it in brackets.
                if (!string.IsNullOrEmpty(SelectedParameterToAdd))
                    AddToken(new NamingToken(NamingTokenType.CustomParameter, "[" + SelectedParameterToAdd + "]", "") { ParameterName = SelectedParameterToAdd, Value = SelectedParameterToAdd });
            });

            AddDateCommand = new RelayCommand(_ => 
            {
                // The current DateFormat is copied into the token and its label when it is added,
                // so later edits to DateFormat leave existing date tokens unchanged.
                AddToken(new NamingToken(NamingTokenType.Date, "Date (" + DateFormat + ")", "") { DateFormat = DateFormat });
            });

            RemoveTokenCommand = new RelayCommand(param => 
            {
                // Removes the token passed as the command parameter, or the selected token when
                // none is passed. If neither is set, nothing happens.
                var token = param as NamingToken ?? SelectedToken;
                if (token != null) { ActiveTokens.Remove(token); SyncConfigTokens(); UpdatePreview(); }
            });

            MoveTokenUpCommand = new RelayCommand(_ => 
            {
                if (SelectedToken == null) return;
                // IndexOf gives -1 for a token not in the list, so the index > 0 test below covers
                // both that case and the first position.
                var index = ActiveTokens.IndexOf(SelectedToken);
                if (index > 0) { ActiveTokens.Move(index, index - 1); SyncConfigTokens(); UpdatePreview(); }
            });

            MoveTokenDownCommand = new RelayCommand(_ => 
            {
                if (SelectedToken == null) return;
                var index = ActiveTokens.IndexOf(SelectedToken);
                // Moves the token only when it is in the list and not already last.
                if (index >= 0 && index < ActiveTokens.Count - 1) { ActiveTokens.Move(index, index + 1); SyncConfigTokens(); UpdatePreview(); }
            });

            ClearTokensCommand = new RelayCommand(_ => 
            {
                ActiveTokens.Clear();
                SyncConfigTokens();
                UpdatePreview();
            });

            ResetToDefaultCommand = new RelayCommand(_ => 
            {
                // Replaces the working config with a fresh default and reloads from it, which
                // drops the current tokens, prefix, suffix and casing.
                _config = NamingRuleConfig.CreateDefault();
                LoadFromConfig();
            });

            LoadFromConfig();
        }

        /// <summary>
        /// Every token edit follows the same order: change ActiveTokens, copy it into the config,
        /// then rebuild the preview.
        /// </summary>
        private void AddToken(NamingToken token)
        {
            ActiveTokens.Add(token);
            SyncConfigTokens();
            UpdatePreview();
        }

        private void SyncConfigTokens()
        {
            // ToList builds a new list, so later changes to ActiveTokens reach _config.Tokens only
            // at the next sync, while the token objects themselves are shared.
            _config.Tokens = ActiveTokens.ToList();
        }

        private void LoadFromConfig()
        {
            ActiveTokens.Clear();
            // A null token list loads as empty, and the UpdatePreview below then syncs an empty
            // list back into the config.
            if (_config.Tokens != null)
            {
                foreach (var t in _config.Tokens) ActiveTokens.Add(t);
            }
            UpdatePreview();
            // These four properties read from _config, which may just have been replaced, so the
            // bindings are told to read them again.
            OnPropertyChanged(nameof(DefaultSeparator));
            OnPropertyChanged(nameof(Prefix));
            OnPropertyChanged(nameof(Suffix));
            OnPropertyChanged(nameof(SelectedCasing));
        }

        private void UpdatePreview()
        {
            // Syncs first so the sample name is built from the current token order. The name is
            // built from the fixed arguments "A101", "Ground Floor Plan" and "01".
            SyncConfigTokens();
            LivePreview = ScheduleExport.SheetNaming.BuildSampleName(_config, "A101", "Ground Floor Plan", "01");
        }
    }
}
