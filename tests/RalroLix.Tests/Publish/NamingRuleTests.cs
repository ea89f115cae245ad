/*
 * Tests SheetNaming, which joins a rule's tokens between its prefix and suffix, then applies the
 * casing and replaces "/" with "_". It also tests NamingRuleDialogViewModel, whose commands add,
 * move, remove and clear tokens and rebuild the live preview from a sample sheet on each change.
 */
using RalroLix.Publish.Models;
using RalroLix.Publish.ViewModels;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.Publish
{
    public class NamingRuleTests
    {
        [Fact]
        public void Rule_joins_tokens_between_prefix_and_suffix_then_cases_and_sanitises()
        {
            // The "/" in the number shows the replacement: A/101 comes out as A_101.
            var sheet = new SheetViewItem { IsSheet = true, Number = "A/101", Name = "Ground Floor", CurrentRevision = "b", ProjectNumber = "P-7" };
            sheet.ParameterCache["Drawn By"] = "jd";
            var rule = new NamingRuleConfig
            {
                Prefix = "x_", Suffix = "_final", DefaultSeparator = "_", Casing = NamingCasing.Uppercase,
                Tokens =
                {
                    new NamingToken(NamingTokenType.ProjectNumber, "Project Number", ""),
                    new NamingToken(NamingTokenType.Separator, "Default", ""),
                    new NamingToken(NamingTokenType.SheetNumber, "Sheet Number", ""),
                    new NamingToken(NamingTokenType.Separator, "-", " - "),
                    new NamingToken(NamingTokenType.SheetName, "Sheet Name", ""),
                    new NamingToken(NamingTokenType.CustomText, "\"rev\"", "rev"),
                    new NamingToken(NamingTokenType.CurrentRevision, "Revision", ""),
                    new NamingToken(NamingTokenType.CustomParameter, "[Drawn By]", "") { ParameterName = "Drawn By" },
                }
            };

            // Trace: x_ + P-7 + "_" (an empty separator token takes DefaultSeparator) + A_101 + "
            // - " + Ground Floor + rev + b + jd + _final. The result is then uppercased.
            Assert.Equal("X_P-7_A_101 - GROUND FLOORREVBJD_FINAL", SheetNaming.BuildSheetName(rule, sheet));

            rule.Casing = NamingCasing.TitleCase;
            rule.Prefix = rule.Suffix = "";
            // Tokens with no separator between them fuse into one word, so the tail stays
            // "Floorrevbjd" under title case.
            Assert.Equal("P-7_A_101 - Ground Floorrevbjd", SheetNaming.BuildSheetName(rule, sheet));

            // A view keeps its own name under the default number-separator-name rule.
            var view = new SheetViewItem { IsSheet = false, Number = "FloorPlan", Name = "Level 1" };
            // The view keeps just its name rather than becoming "FloorPlan - Level 1".
            Assert.Equal("Level 1", SheetNaming.BuildSheetName(NamingRuleConfig.CreateDefault(), view));
            // The sample uses a fixed sheet, A101 Ground Floor Plan.
            Assert.Equal("A101 - Ground Floor Plan", SheetNaming.BuildSampleName(NamingRuleConfig.CreateDefault()));
        }

        [Fact]
        public void Builder_commands_edit_the_rule_and_refresh_the_preview()
        {
            // "Drawn By" is offered as an available parameter, and the preview is built at once
            // from the default rule.
            var vm = new NamingRuleDialogViewModel(NamingRuleConfig.CreateDefault(), new[] { "Drawn By" });
            Assert.Equal("A101 - Ground Floor Plan", vm.LivePreview);

            // The clear empties the token list, so the tokens come only from the adds that follow.
            vm.ClearTokensCommand.Execute(null);
            vm.AddSheetNameCommand.Execute(null);
            vm.AddSeparatorCommand.Execute("_");
            vm.AddRevisionCommand.Execute(null);
            vm.AddProjectNumberCommand.Execute(null);
            vm.AddParameterCommand.Execute(null);
            vm.Prefix = "P-";
            vm.SelectedCasing = NamingCasing.Lowercase;

            // Sample names carry no project number; the parameter token falls back to its name.
            Assert.Equal("p-ground floor plan_01drawn by", vm.LivePreview);
            // The tokens are stored in the order the commands added them.
            Assert.Equal(new[] { NamingTokenType.SheetName, NamingTokenType.Separator, NamingTokenType.CurrentRevision, NamingTokenType.ProjectNumber, NamingTokenType.CustomParameter },
                vm.Config.Tokens.ConvertAll(t => t.TokenType));

            // Moving the revision (index 2) up gives name, revision, separator, project number,
            // parameter. Removing index 4 then drops the parameter, so the preview becomes
            // "p-ground floor plan" + "01" + "_".
            vm.SelectedToken = vm.ActiveTokens[2];
            vm.MoveTokenUpCommand.Execute(null);
            vm.RemoveTokenCommand.Execute(vm.ActiveTokens[4]);
            Assert.Equal("p-ground floor plan01_", vm.LivePreview);
        }
    }
}
