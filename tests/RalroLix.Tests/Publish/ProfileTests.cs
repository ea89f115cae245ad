/*
 * Tests ProfileStorage. With no file, it returns the default profiles and writes them out. Saves
 * keep renames and deletions. Older content is upgraded and written back on load. A file that
 * cannot be parsed is left alone. StoredProfiles reads the storage's private file path and moves
 * the real file aside around each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using RalroLix.Publish.Models;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.Publish
{
    /// <summary>
    /// ProfileStorage keeps one file per user; each test starts without it and puts back what was
    /// there before. The tests that touch it run one at a time.
    /// </summary>
    [Collection("PublishProfiles")]
    public class ProfileTests
    {
        internal sealed class StoredProfiles : IDisposable
        {
            /// <summary>
            /// Reading the private ProfilesFile field means the fixture works on exactly the path
            /// the storage reads and writes.
            /// </summary>
            public readonly string File = (string)typeof(ProfileStorage).GetField("ProfilesFile", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            private readonly byte[] _before;

            public StoredProfiles()
            {
                // The user's existing file is kept in memory and removed, so each test starts with
                // no file.
                if (System.IO.File.Exists(File)) { _before = System.IO.File.ReadAllBytes(File); System.IO.File.Delete(File); }
            }

            public void Dispose()
            {
                // Restores the saved bytes if there were any; otherwise deletes whatever the test
                // created.
                if (_before != null) System.IO.File.WriteAllBytes(File, _before);
                else if (System.IO.File.Exists(File)) System.IO.File.Delete(File);
            }
        }

        [Fact]
        public void Profiles_start_with_defaults_save_rename_and_delete()
        {
            // The using declaration disposes at the end of the method, so the file is restored
            // even when an assertion fails.
            using var stored = new StoredProfiles();
            string file = stored.File;

            // With no file, the defaults are returned with "Custom Profile" first and a DWG plus
            // IFC profile third, and the file is created.
            var profiles = ProfileStorage.LoadProfiles();
            Assert.Equal("Custom Profile", profiles[0].ProfileName);
            Assert.Equal(ExportFormatType.DWG | ExportFormatType.IFC, profiles[2].SelectedFormats);
            Assert.True(File.Exists(file));

            var site = new PublishProfile { ProfileName = "Site", SelectedFormats = ExportFormatType.IMG, OutputDirectory = "/out" };
            site.FormatSettings.ImgRasterQuality = "DPI_72";
            profiles.Add(site);
            ProfileStorage.SaveProfiles(profiles);

            site.ProfileName = "Site plan";            // rename
            profiles.RemoveAt(1);                       // delete
            // The second save writes both the rename and the removal of the second default.
            ProfileStorage.SaveProfiles(profiles);

            var loaded = ProfileStorage.LoadProfiles();
            // Three defaults plus Site, less the removed second one, leaves three profiles in this
            // order.
            Assert.Equal(new[] { "Custom Profile", "Structural DWG & IFC Model (S100-S901)", "Site plan" }, loaded.Select(p => p.ProfileName));
            Assert.Equal("DPI_72", loaded[2].FormatSettings.ImgRasterQuality);
            // A new profile gets a default naming rule with three tokens.
            Assert.Equal(3, loaded[2].NamingRule.Tokens.Count);
        }

        [Fact]
        public void Legacy_profiles_are_upgraded_on_load()
        {
            using var stored = new StoredProfiles();
            string file = stored.File;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Two older entries. "Site" gives its formats as the number 2. The second has PDF
            // combining switched on, a "___" separator, and the number, separator and name tokens
            // written twice.
            File.WriteAllText(file, @"[
              { ""ProfileName"": ""Site"", ""SelectedFormats"": 2 },
              { ""ProfileName"": ""Default (Sheets Only)"", ""FormatSettings"": { ""PdfCombineFiles"": true },
                ""NamingRule"": { ""DefaultSeparator"": ""___"", ""Tokens"": [
                  { ""TokenType"": ""SheetNumber"" }, { ""TokenType"": ""Separator"", ""Value"": ""___"" }, { ""TokenType"": ""SheetName"" },
                  { ""TokenType"": ""SheetNumber"" }, { ""TokenType"": ""Separator"" }, { ""TokenType"": ""SheetName"" } ] } } ]");

            var profiles = ProfileStorage.LoadProfiles();

            // The former "Default (Sheets Only)" entry now comes first as "Custom Profile".
            // Combining is off, the separator is reset to " - ", and the repeated tokens are cut
            // to a single number, separator, name set.
            var custom = profiles[0];
            Assert.Equal("Custom Profile", custom.ProfileName);
            Assert.False(custom.FormatSettings.PdfCombineFiles);
            Assert.Equal(" - ", custom.NamingRule.DefaultSeparator);
            Assert.Equal(new[] { NamingTokenType.SheetNumber, NamingTokenType.Separator, NamingTokenType.SheetName }, custom.NamingRule.Tokens.Select(t => t.TokenType));
            Assert.Equal(" - ", custom.NamingRule.Tokens[1].Value);
            // The stored number 2 loads as the DWG flag.
            Assert.Equal(ExportFormatType.DWG, profiles[1].SelectedFormats);
            // The upgraded profiles are written back to the file during the load.
            Assert.Contains("Custom Profile", File.ReadAllText(file));

            // A file that cannot be parsed is left as it is; only the defaults are returned.
            File.WriteAllText(file, "[ { \"ProfileName\": ");
            // Defaults are still returned, and the next assert shows the broken file is unchanged.
            Assert.Equal("Custom Profile", ProfileStorage.LoadProfiles()[0].ProfileName);
            Assert.Equal("[ { \"ProfileName\": ", File.ReadAllText(file));
        }
    }
}
