/*
 * Fills the finish window's view model from the open Revit document, previews how many rooms,
 * walls and columns a run would touch, and runs finish-wall generation. All three methods share
 * the same view model. PopulateFromDocument builds the layer rows and level list. UpdatePreview
 * and ApplyFinishes each turn the current view-model state into WallFinishSettings and scan rooms
 * with RoomBoundaryScanner. ApplyFinishes then passes the scanned rooms and the enabled layer rows
 * to WallFinishGenerator and writes its report into ResultText.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RalroLix.Helpers;
using RalroLix.WallFinish;
using RalroLix.WallFinish.Models;
using RalroLix.WallFinish.ViewModels;

namespace Licensing
{
    public static class WallFinishService
    {
        /// <summary>
        /// Инициализация данных окна при загрузке
        /// </summary>
        public static void PopulateFromDocument(Document document, WallFinishViewModel viewModel)
        {
            // Only basic walls are offered (curtain and stacked kinds are filtered out), sorted by
            // name so the rows appear alphabetically.
            var wallTypes = new FilteredElementCollector(document)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .Where(wt => wt.Kind == WallKind.Basic)
                .OrderBy(wt => wt.Name)
                .ToList();

            // Clearing first means a repeated call replaces the rows instead of appending
            // duplicates; every new row starts disabled and unordered, so nothing is generated
            // until the user enables it.
            viewModel.FinishLayers.Clear();

            foreach (var wt in wallTypes)
            {
                // Width is in Revit internal feet, and multiplying by 304.8 gives millimetres: a
                // 0.5 ft type shows "152.4" followed by the suffix text. WallTypeId is what the
                // generator uses later, not the name.
                viewModel.FinishLayers.Add(new FinishLayerModel
                {
                    Enabled = false,
                    Order = null,
                    WallType = wt.Name,
                    Example = (wt.Width * 304.8).ToString() + Resources2.Messages.fwu(),
                    WallTypeId = wt.Id
                });
            }

            viewModel.AvailableLevels.Clear();
            // Levels are sorted by elevation so the lowest level is listed first in the level
            // pickers.
            var levels = new FilteredElementCollector(document)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();

            foreach (var level in levels)
            {
                // The integer Id is what FromViewModel copies into CustomBaseLevelId and
                // CustomTopLevelId.
                viewModel.AvailableLevels.Add(new LevelItem
                {
                    Id = ElementIdConverter.GetIntegerValue(level.Id),
                    Name = level.Name
                });
            }

            // Единицы измерения
            var unitInfo = UniversalUnitHelper.GetUnitInfo(document);
            // Offsets the user types are in this unit; ApplyFinishes converts them to feet before
            // generation.
            viewModel.LengthUnit = unitInfo.Symbol;

            viewModel.ResultText = Resources2.Messages.fwv();
        }

        /// <summary>
        /// Предпросмотр — сколько помещений будет обработано
        /// </summary>
        public static void UpdatePreview(UIDocument uiDoc, WallFinishViewModel viewModel)
        {
            // Unlike ApplyFinishes, the offsets are not converted to feet here; the preview only
            // reports scan counts.
            var options = WallFinishSettings.FromViewModel(viewModel);
            var helper = new RoomBoundaryScanner();
            helper.ScanRooms(uiDoc, options);

            // Counts come straight from the scanner and are spliced between message fragments, so
            // the fragment order fixes the text layout.
            viewModel.PreviewText =
                Resources2.Messages.fww() + helper.RoomsFound + Resources2.Messages.fwx() +
                Resources2.Messages.fwy() + Resources2.Messages.fwz() + helper.WallsFound + Resources2.Messages.fhc() +
                Resources2.Messages.fxa() + helper.ColumnsFound + Resources2.Messages.fhc() +
                Resources2.Messages.fxb() + helper.ExistingFinishWalls + Resources2.Messages.fhc();
            if (options.IncludeLinkedModels)
            {
                // The linked-model section appears only when linking is enabled and at least one
                // linked wall or column was found.
                if (helper.LinkedWallsFound > 0 || helper.LinkedColumnsFound > 0)
                    viewModel.PreviewText += Resources2.Messages.fxc() +
                        Resources2.Messages.fxd() + helper.LinkedWallsFound + Resources2.Messages.fhc() +
                        Resources2.Messages.fxe() + helper.LinkedColumnsFound + Resources2.Messages.fhc();
            }
            viewModel.PreviewText += Resources2.Messages.fxf();

            // Generation is allowed only when at least one room was found; zero rooms disables it.
            viewModel.CanGenerate = helper.RoomsFound > 0;
            viewModel.ResultText = Resources2.Messages.fxg();
        }

        /// <summary>
        /// Основная генерация остовов стен
        /// </summary>
        public static void ApplyFinishes(UIDocument uiDoc, WallFinishViewModel viewModel)
        {
            var doc = uiDoc.Document;
            var options = WallFinishSettings.FromViewModel(viewModel);

            // Конвертируем смещения, которые пользователь ввел в UI (в единицах проекта)
            // в внутренние футы Revit перед отправкой в генератор
            try
            {
                // FromViewModel copied the raw UI values, so if conversion throws, the empty catch
                // leaves those unconverted values in place.
                options.BaseOffset = UniversalUnitHelper.ConvertToFeet(doc, viewModel.BaseOffset);
                options.TopOffset = UniversalUnitHelper.ConvertToFeet(doc, viewModel.TopOffset);
            }
            catch { }

            // The generator writes its outcome into this log, and its ToString becomes the result
            // text.
            var result = new ReportLog();

            // Сбор помещений
            var baseBuilderHelper = new RoomBoundaryScanner();
            // Rooms are scanned again at apply time instead of reusing the preview, so selection
            // or view changes made since the preview are included.
            baseBuilderHelper.ScanRooms(uiDoc, options);

            // With no rooms, the method stops before any layer is checked or any generator is
            // created.
            if (baseBuilderHelper.TargetRooms.Count == 0)
            {
                viewModel.ResultText = Resources2.Messages.fxh();
                return;
            }

            // Только включённые слои
            var enabledLayers = viewModel.FinishLayers
                .Where(l => l.Enabled)
                .OrderBy(l => l.Order ?? int.MaxValue)
                .ToList();

            // If every row is unchecked, the method stops with a message and changes nothing in
            // the model.
            if (enabledLayers.Count == 0)
            {
                viewModel.ResultText = Resources2.Messages.fxi();
                return;
            }

            // Запуск процесса
            var processor = new WallFinishGenerator(uiDoc.Document, options, result);
            processor.CreateWallsForRooms(baseBuilderHelper.TargetRooms, enabledLayers);

            viewModel.ResultText = result.ToString() + Resources2.Messages.fxj();
        }
    }
}
