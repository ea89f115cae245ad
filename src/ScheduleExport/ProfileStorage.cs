/*
 * Persists publish profiles as indented JSON in profiles.json under the user's application data
 * folder. LoadProfiles reads the stored profiles and upgrades them in place: it rewrites old
 * naming values, moves the Custom Profile to the front and forces its PDF settings. It then saves
 * through SaveProfiles only if something changed. When the file is missing or empty, a fresh
 * default list is built and written over it; when it fails to read or parse, the defaults are
 * returned and the file is left untouched. Both methods swallow every
 * exception, so callers never see I/O or JSON errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using RalroLix.Publish.Models;

namespace ScheduleExport
{
    /// <summary>
    /// Service for persisting and retrieving publish profiles from local storage.
    /// Uses JSON format for serialization.
    /// </summary>
    public static class ProfileStorage
    {
        /// <summary>
        /// Resolves to ApplicationData\RalroLix\Publish and is computed once per process.
        /// </summary>
        private static readonly string ProfilesFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalroLix", "Publish");

        private static readonly string ProfilesFile = Path.Combine(ProfilesFolder, "profiles.json");

        /// <summary>
        /// Loads all publish profiles from local storage.
        /// Returns the default profiles if none are saved yet.
        /// </summary>
        public static List<PublishProfile> LoadProfiles()
        {
            bool loadFailed = false;
            try
            {
                if (File.Exists(ProfilesFile))
                {
                    string json = File.ReadAllText(ProfilesFile);
                    // Replace makes deserialization create new objects and collections instead of
                    // adding JSON items to ones a constructor has already filled, so saved token
                    // lists are not appended to defaults.
                    var settings = new JsonSerializerSettings
                    {
                        ObjectCreationHandling = ObjectCreationHandling.Replace
                    };
                    List<PublishProfile> profiles = JsonConvert.DeserializeObject<List<PublishProfile>>(json, settings);
                    // A null result or an empty array counts as nothing saved and falls through to
                    // the defaults, which then overwrite the file.
                    if (profiles != null && profiles.Count > 0)
                    {
                        bool changed = false;
                        foreach (var profile in profiles)
                        {
                            // Renaming the old built-in profile lets the "Custom Profile" lookup
                            // below find it.
                            if (profile.ProfileName == "Default (Sheets Only)")
                            {
                                profile.ProfileName = "Custom Profile";
                                changed = true;
                            }
                            if (profile.NamingRule != null)
                            {
                                if (profile.NamingRule.DefaultSeparator == "___")
                                {
                                    profile.NamingRule.DefaultSeparator = " - ";
                                    changed = true;
                                }
                                if (profile.NamingRule.Tokens != null)
                                {
                                    // A six-token rule whose first and fourth tokens are both
                                    // SheetNumber is cut to its first three tokens. For example, a
                                    // Number, Separator, Name sequence repeated twice becomes a
                                    // single Number, Separator, Name.
                                    if (profile.NamingRule.Tokens.Count == 6 && profile.NamingRule.Tokens[0].TokenType == NamingTokenType.SheetNumber && profile.NamingRule.Tokens[3].TokenType == NamingTokenType.SheetNumber)
                                    {
                                        profile.NamingRule.Tokens = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(profile.NamingRule.Tokens, 3));
                                        changed = true;
                                    }

                                    foreach (var token in profile.NamingRule.Tokens)
                                    {
                                        if (token.TokenType == NamingTokenType.Separator)
                                        {
                                            // A matching separator gets Value " - " and
                                            // DisplayName "___". A token already rewritten matches
                                            // none of the three tests, so the upgrade does not
                                            // trigger a save on every load.
                                            if (token.Value == "___" || token.DisplayName == "Underscore" || token.DisplayName == " - ")
                                            {
                                                token.Value = " - ";
                                                token.DisplayName = "___";
                                                changed = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Ensure Default profile exists
                        var defaultProfile = profiles.FirstOrDefault(x => x.ProfileName == "Custom Profile");
                        // After this block a "Custom Profile" always sits at index 0. It is either
                        // newly created or moved there from its saved position.
                        if (defaultProfile == null)
                        {
                            defaultProfile = PublishProfile.CreateDefault();
                            profiles.Insert(0, defaultProfile);
                            changed = true;
                        }
                        else
                        {
                            // Move Default Profile to the front
                            int index = profiles.IndexOf(defaultProfile);
                            if (index > 0)
                            {
                                profiles.RemoveAt(index);
                                profiles.Insert(0, defaultProfile);
                                changed = true;
                            }

                            // Force the default profile's PDF settings
                            if (defaultProfile.FormatSettings != null)
                            {
                                // Five settings are checked, but any mismatch rewrites seven,
                                // including zoom and colors. A change to zoom or colors alone does
                                // not trigger the reset.
                                if (!defaultProfile.FormatSettings.PdfVectorProcessing || defaultProfile.FormatSettings.PdfFitToPage || defaultProfile.FormatSettings.PdfCombineFiles || defaultProfile.FormatSettings.PdfRasterQuality != "High" || !defaultProfile.FormatSettings.PdfCenter)
                                {
                                    defaultProfile.FormatSettings.PdfCenter = true;
                                    defaultProfile.FormatSettings.PdfFitToPage = false;
                                    defaultProfile.FormatSettings.PdfZoomPercent = 100;
                                    defaultProfile.FormatSettings.PdfVectorProcessing = true;
                                    defaultProfile.FormatSettings.PdfCombineFiles = false;
                                    defaultProfile.FormatSettings.PdfRasterQuality = "High";
                                    defaultProfile.FormatSettings.PdfColors = "Color";
                                    changed = true;
                                }
                            }
                        }

                        // Saving only on change keeps ordinary loads from rewriting the file.
                        if (changed)
                        {
                            SaveProfiles(profiles);
                        }

                        return profiles;
                    }
                }
            }
            catch
            {
                // If loading fails, fall through to return default
                loadFailed = true;
            }

            // Return default profiles when no saved profiles exist
            List<PublishProfile> defaults = new List<PublishProfile>
            {
                PublishProfile.CreateDefault()
            };

            // Add sample profiles
            defaults.Add(new PublishProfile
            {
                ProfileName = "Architecture PDF & DWG (A200-A901)",
                SelectedFormats = ExportFormatType.PDF | ExportFormatType.DWG,
                FormatSettings = new ExportFormatSettings(),
                NamingRule = NamingRuleConfig.CreateDefault()
            });
            // The sample profiles differ from each other only in name and selected formats; both
            // use default format settings and the default naming rule.
            defaults.Add(new PublishProfile
            {
                ProfileName = "Structural DWG & IFC Model (S100-S901)",
                SelectedFormats = ExportFormatType.DWG | ExportFormatType.IFC,
                FormatSettings = new ExportFormatSettings(),
                NamingRule = NamingRuleConfig.CreateDefault()
            });

            // When profiles.json existed but could not be read or parsed, it is kept as it is.
            if (!loadFailed)
            {
                SaveProfiles(defaults);
            }
            return defaults;
        }

        /// <summary>
        /// Saves all publish profiles to local storage in JSON format.
        /// </summary>
        public static void SaveProfiles(List<PublishProfile> profiles)
        {
            try
            {
                // Creates the folder on first save; CreateDirectory also builds any missing parent
                // folders.
                if (!Directory.Exists(ProfilesFolder))
                {
                    Directory.CreateDirectory(ProfilesFolder);
                }

                // The whole list replaces the file in one write. Any failure is swallowed, so a
                // caller cannot tell whether the save happened.
                string json = JsonConvert.SerializeObject(profiles, Formatting.Indented);
                File.WriteAllText(ProfilesFile, json);
            }
            catch
            {
                // Silently fail on save errors
            }
        }
    }
}
