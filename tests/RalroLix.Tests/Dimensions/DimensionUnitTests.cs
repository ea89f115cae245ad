using Autodesk.Revit.DB;
using RalroLix.Dimensions.Exterior.Models;
using RalroLix.Dimensions.Helpers;
using Xunit;

namespace RalroLix.Tests.Dimensions
{
    public class DimensionUnitTests
    {
        /// <summary>
        /// The window copies the project unit's factors into the settings, and the planners turn
        /// the typed offsets into feet with them: 500 mm and 19.68 in are both about 1.64 ft.
        /// </summary>
        [Fact]
        public void TypedOffsetsBecomeFeetForMetricAndImperialUnits()
        {
            DimensionProjectUnitInfo metric = DimensionUnitUtils.GetProjectLengthUnit(new Document());
            var inches = new DimensionProjectUnitInfo { Symbol = "in", FactorToFeet = 1 / 12.0, FactorFromFeet = 12 };

            foreach (DimensionProjectUnitInfo unit in new[] { metric, inches })
            {
                var settings = new ExteriorDimensionSettings { FactorToFeet = unit.FactorToFeet, FactorFromFeet = unit.FactorFromFeet };
                double offset = DimensionUnitUtils.GetDefaultExteriorOffset(unit);
                Assert.Equal(1.64, settings.ConvertToFeet(offset), 2);
                Assert.Equal(DimensionUnitUtils.ProjectUnitToFeet(offset, unit), settings.ConvertToFeet(offset), 9);
                Assert.Equal(offset, settings.ConvertFromFeet(settings.ConvertToFeet(offset)), 9);
            }
            Assert.Equal(500.0, DimensionUnitUtils.GetDefaultOffset(metric));
            Assert.Equal(3048.0, DimensionUnitUtils.FeetToProjectUnit(10, null), 9);
        }
    }
}
