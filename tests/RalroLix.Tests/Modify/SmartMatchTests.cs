/*
 * Tests the four SmartMatch modes against an in-memory document: face material, instance
 * parameters, element type and per-view graphic overrides. Each test calls the matching helper
 * directly. It checks the values written to the target, and the Success, Skipped or Reason result
 * that tells the caller whether anything changed.
 */
using Autodesk.Revit.DB;
using RalroLix.Modify.SmartMatch.Models;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.Modify
{
    public class SmartMatchTests
    {
        /// <summary>
        /// Puts the element in the Doors category. The type id is changed only when one is given,
        /// so doors made without it keep their default type.
        /// </summary>
        private static Element AddDoor(Document doc, string name, ElementId typeId = null)
        {
            var door = doc.AddElement(new Element { Name = name });
            door.SetCategory(BuiltInCategory.OST_Doors);
            if (typeId != null) door.ChangeTypeId(typeId);
            return door;
        }

        [Fact]
        public void Material_PaintsTargetFaceWithSourceFaceMaterial_OnceOnly()
        {
            var doc = new Document();
            var brick = doc.AddElement(new Material { Name = "Brick", Color = new Color(200, 80, 60) });
            var plaster = doc.AddElement(new Material { Name = "Plaster" });
            var source = doc.AddElement(new Element { Name = "Wall 1" });
            var target = doc.AddElement(new Element { Name = "Wall 2" });
            // The source face carries the brick material and a +X normal, and both should come
            // back in the MaterialInfo.
            var sourceFace = new PlanarFace { MaterialElementId = brick.Id, FaceNormal = XYZ.BasisX };
            var targetFace = new PlanarFace { MaterialElementId = plaster.Id };

            MaterialInfo info = FaceMaterialHelpers.BuildFaceMaterialInfo(doc, source, sourceFace);
            // The info carries the material's name and its colour channels, shown here by red
            // being 200.
            Assert.Equal(("Brick", (byte)200), (info.MaterialName, info.Red));
            Assert.True(info.SourceFaceNormal.IsAlmostEqualTo(XYZ.BasisX));

            // The first paint succeeds and the document then records brick on that target face.
            Assert.True(FaceMaterialHelpers.TryPaintFace(doc, target, targetFace, info.MaterialId, out _));
            Assert.Equal(brick.Id, doc.GetPaintedMaterial(target.Id, targetFace));
            // Painting the same material onto a face that already has it returns false and gives a
            // non-empty reason.
            Assert.False(FaceMaterialHelpers.TryPaintFace(doc, target, targetFace, info.MaterialId, out string reason));
            Assert.NotEmpty(reason);
        }

        [Fact]
        public void Instance_CopiesSelectedParameters_SharedOnesByGuid_SkipsPinnedTarget()
        {
            var doc = new Document();
            var guid = Guid.NewGuid();
            var source = AddDoor(doc, "D1");
            // The source has three kinds of parameter: the built-in comments, a plain named one,
            // and a shared one. The shared one is "Fire Rating" on the source but "FireRating" on
            // the target with the same GUID, so it can only be matched by GUID.
            source.AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "Fire exit", name: "Comments");
            source.AddParameter("Sill Offset", StorageType.Double, 0.25);
            source.AddSharedParameter("Fire Rating", guid, StorageType.String, "EI60");
            var target = AddDoor(doc, "D2");
            target.AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "", name: "Comments");
            target.AddParameter("Sill Offset", StorageType.Double, 0.0);
            target.AddSharedParameter("FireRating", guid, StorageType.String, "");
            var pinned = AddDoor(doc, "D3");
            pinned.Pinned = true;

            var items = ParameterMatcher.CollectParameterMatches(doc, source);
            // Comments is already selected when the items are collected. Every item is then
            // selected so all three kinds are copied.
            Assert.True(items.Single(i => i.Name == "Comments").IsSelected);
            items.ForEach(i => i.IsSelected = true);

            MatchTargetResult result = ParameterMatcher.ApplyParameterMatches(doc, source, target, items);
            Assert.True(result.Success, result.Reason);
            Assert.Equal("Fire exit", target.LookupParameter("Comments").AsString());
            Assert.Equal(0.25, target.LookupParameter("Sill Offset").AsDouble());
            // The shared value lands on the differently named target parameter, which proves the
            // GUID match.
            Assert.Equal("EI60", target.LookupParameter("FireRating").AsString());
            // A pinned target is skipped rather than written to.
            Assert.True(ParameterMatcher.ApplyParameterMatches(doc, source, pinned, items).Skipped);
        }

        [Fact]
        public void Type_AssignTypeSwitchesTargetToSourceType_CopyParametersWritesTargetType()
        {
            var doc = new Document();
            var wide = doc.AddElement(new ElementType { Name = "1200" });
            var narrow = doc.AddElement(new ElementType { Name = "900" });
            wide.AddParameter("Keynote", StorageType.String, "08 14 16");
            narrow.AddParameter("Keynote", StorageType.String, "");
            // The source uses the 1200 type and the target the 900 type.
            var source = AddDoor(doc, "D1", wide.Id);
            var target = AddDoor(doc, "D2", narrow.Id);

            // The palette's "assign type" choice is the action the match commands run as the switch.
            Assert.Equal(TypeMatchAction.SwitchType, TypeMatchAction.AssignType);
            // Copying parameters is a separate action from switching the type.
            Assert.NotEqual(TypeMatchAction.SwitchType, TypeMatchAction.CopyParameters);

            Assert.Same(wide, TypeMatchHelper.GetElementType(doc, source));
            // Switching sets the target's type id to the source's type.
            Assert.True(TypeMatchHelper.ApplyTypeToElement(doc, source, target).Success);
            Assert.Equal(wide.Id, target.GetTypeId());
            // A second switch finds the target already on that type and reports Skipped.
            Assert.True(TypeMatchHelper.ApplyTypeToElement(doc, source, target).Skipped);
            // The source and the switched target now both count as instances of the wide type.
            Assert.Equal(2, TypeMatchHelper.CountInstancesOfType(doc, wide.Id));

            // The items list the source type's parameters, with Keynote selected by default.
            // Applying them writes values onto the other type, not onto instances.
            var typeItems = TypeMatchHelper.GetTypeParameterItems(doc, wide);
            Assert.True(typeItems.Single(i => i.Name == "Keynote").IsSelected);
            Assert.True(TypeMatchHelper.ApplyTypeParameters(doc, wide, narrow, typeItems).Success);
            Assert.Equal("08 14 16", narrow.LookupParameter("Keynote").AsString());
        }

        [Fact]
        public void Override_LaysSourceOverridesOverTarget_ResetModeReplacesThem()
        {
            var doc = new Document();
            View view = doc.AddElement(new View());
            var source = AddDoor(doc, "D1");
            var kept = AddDoor(doc, "D2");
            var replaced = AddDoor(doc, "D3");
            // The source gets halftone and line weight 5. Both targets start with a red projection
            // line colour, so merging and resetting give different results.
            view.SetElementOverrides(source.Id, new OverrideGraphicSettings().SetHalftone(true).SetProjectionLineWeight(5));
            foreach (var target in new[] { kept, replaced })
                view.SetElementOverrides(target.Id, new OverrideGraphicSettings().SetProjectionLineColor(new Color(255, 0, 0)));

            OverrideMatchInfo info = OverrideMatcher.ReadCurrentOverrides(doc, view, source);
            Assert.True(info.HasOverrides);
            // The summary names each set override, comma-separated, in this order.
            Assert.Equal("Halftone, Projection line weight", info.SummaryText);
            Assert.Equal("Projection line color", OverrideMatcher.ReadCurrentOverrides(doc, view, kept).SummaryText);

            OverrideGraphicSettings sourceSettings = view.GetElementOverrides(source.Id);
            // Default options merge the source's overrides into the target's. ResetMode replaces
            // the target's overrides with the source's.
            Assert.True(OverrideMatcher.ApplyOverrides(doc, view, sourceSettings, kept, new OverrideCopyOptions()).Success);
            Assert.True(OverrideMatcher.ApplyOverrides(doc, view, sourceSettings, replaced, new OverrideCopyOptions { ResetMode = true }).Success);

            // The merged target keeps its red colour and gains halftone and weight 5.
            OverrideGraphicSettings merged = view.GetElementOverrides(kept.Id);
            Assert.True(merged.Halftone);
            Assert.Equal(5, merged.ProjectionLineWeight);
            Assert.Equal(255, merged.ProjectionLineColor.Red);
            // The reset target gains halftone but loses the red colour, which is no longer valid.
            OverrideGraphicSettings reset = view.GetElementOverrides(replaced.Id);
            Assert.True(reset.Halftone);
            Assert.False(reset.ProjectionLineColor.IsValid);
        }
    }
}
