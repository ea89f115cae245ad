// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Wall sweeps: Create adds a sweep of the given type along its host wall, keeping the placement info.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class WallSweepInfo
    {
        public WallSweepInfo(WallSweepType wallSweepType, bool isVertical)
        {
            WallSweepType = wallSweepType;
            IsVertical = isVertical;
        }

        public WallSweepType WallSweepType { get; set; }
        public bool IsVertical { get; set; }
        public double Distance { get; set; }
        public DistanceMeasuredFrom DistanceMeasuredFrom { get; set; } = DistanceMeasuredFrom.Base;
        public double WallOffset { get; set; }
        public WallSide WallSide { get; set; } = WallSide.Exterior;
    }

    public partial class WallSweep : Element
    {
        private WallSweepInfo _info;
        private readonly List<ElementId> _hostIds = new List<ElementId>();

        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Cornices;

        /// <summary>A sweep of type <paramref name="wallSweepType"/> along <paramref name="wall"/>, placed as the info says.</summary>
        public static WallSweep Create(Wall wall, ElementId wallSweepType, WallSweepInfo wallSweepInfo)
        {
            if (wall == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(wall));
            if (wallSweepInfo == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(wallSweepInfo));
            if (!(wall.Document?.GetElement(wallSweepType) is ElementType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("wallSweepType is not a wall sweep type.");
            var sweep = new WallSweep { _info = wallSweepInfo, LevelId = wall.LevelId };
            sweep._hostIds.Add(wall.Id);
            sweep.ChangeTypeId(wallSweepType);
            wall.Document.AddElement(sweep);
            return sweep;
        }

        public WallSweepInfo GetWallSweepInfo() => _info;
        public IList<ElementId> GetHostIds() => new List<ElementId>(_hostIds);

        internal protected override bool DependsOn(ElementId id) => base.DependsOn(id) || _hostIds.Contains(id);
    }
}
