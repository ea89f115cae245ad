using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.WallFinish.ViewModels;

namespace Licensing
{
    public class WallFinishSettings
    {
        /// <summary>
        /// Создавать только остов — удалять всю отделку кроме остова
        /// </summary>
        public bool IsFullFinishStack { get; set; } = false;

        /// <summary>
        /// Добавлять новый слой к существующей отделке
        /// </summary>
        public bool IsAddNewLayer { get; set; } = false;

        /// <summary>
        /// Только на текущем виде
        /// </summary>
        public bool IsActiveViewOnly { get; set; } = false;

        /// <summary>
        /// Только выбранные помещения
        /// </summary>
        public bool IsUseSelection { get; set; } = false;

        /// <summary>
        /// Все помещения проекта
        /// </summary>
        public bool IsAllRoomsInProject { get; set; } = false;

        /// <summary>
        /// Автоприсоединение стен
        /// </summary>
        public bool JoinNewWallsAutomatically { get; set; } = false;

        /// <summary>
        /// Копировать базовое смещение (Base constraint)
        /// </summary>
        public bool CopyBaseConstraint { get; set; }

        /// <summary>
        /// Копировать верхнее смещение (Top constraint)
        /// </summary>
        public bool CopyTopConstraint { get; set; }

        /// <summary>
        /// Пользовательские ограничения уровней вместо копирования с оригинальной стены
        /// </summary>
        public bool IsCustomConstraints { get; set; } = false;

        /// <summary>
        /// Уровень низа (ElementId)
        /// </summary>
        public int? CustomBaseLevelId { get; set; } = null;

        /// <summary>
        /// Уровень верха (ElementId)
        /// </summary>
        public int? CustomTopLevelId { get; set; } = null;

        /// <summary>
        /// Смещение снизу
        /// </summary>
        public double BaseOffset { get; set; } = 0.0;

        /// <summary>
        /// Смещение сверху
        /// </summary>
        public double TopOffset { get; set; } = 0.0;

        /// <summary>
        /// Включить связанные модели в сканирование
        /// </summary>
        public bool IncludeLinkedModels { get; set; } = false;

        /// <summary>
        /// Создаёт опции из состояния ViewModel
        /// </summary>
        public static WallFinishSettings FromViewModel(WallFinishViewModel viewModel)
        {
            return new WallFinishSettings
            {
                IsFullFinishStack = viewModel.IsFullFinishStack,
                IsAddNewLayer = viewModel.IsAddNewLayer,
                IsActiveViewOnly = viewModel.IsActiveViewOnly,
                IsUseSelection = viewModel.IsUseSelection,
                IsAllRoomsInProject = viewModel.IsAllRoomsInProject,
                JoinNewWallsAutomatically = viewModel.JoinNewWallsAutomatically,
                CopyBaseConstraint = viewModel.CopyBaseConstraint,
                CopyTopConstraint = viewModel.CopyTopConstraint,
                IsCustomConstraints = viewModel.IsCustomConstraints,
                CustomBaseLevelId = viewModel.CustomBaseLevel?.Id,
                CustomTopLevelId = viewModel.CustomTopLevel?.Id,
                BaseOffset = viewModel.BaseOffset,
                TopOffset = viewModel.TopOffset,
                IncludeLinkedModels = viewModel.IncludeLinkedModels
            };
        }
    }
}
