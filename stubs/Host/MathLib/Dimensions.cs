// Stand-in for the host application's units of measure.
using System.Collections.Generic;

namespace QUADATO.Harness.MathLib.Utils.Dimensions
{
    public enum UNIT_CLASS
    {
        LENGTH
    }

    public class Unit
    {
        internal Unit(string name, double ratio)
        {
            Name = name;
            Ratio = ratio;
        }

        public string Name { get; }

        // Units per metre, the application's length unit.
        public double Ratio { get; }
    }

    public class UnitClass
    {
        private readonly Dictionary<string, Unit> units = new Dictionary<string, Unit>();

        internal UnitClass(params Unit[] members)
        {
            foreach (Unit u in members)
            {
                units.Add(u.Name, u);
            }
        }

        public IReadOnlyDictionary<string, Unit> Units => units;
    }

    public static class UnitClassExtension
    {
        private static readonly UnitClass length = new UnitClass(
            new Unit("m", 1), new Unit("cm", 100), new Unit("mm", 1000), new Unit("in", 1 / 0.0254), new Unit("ft", 1 / 0.3048));

        public static UnitClass ToUnitClass(this UNIT_CLASS unitClass) => length;
    }
}
