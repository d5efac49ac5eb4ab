// Stand-in for the host application's core interfaces: the simple DXF drawing model service.
using System.Collections.Generic;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Geometries;

namespace QUADATO.Harness.Core.Interfaces
{
    public interface IHrnsDxfModel
    {
        void AddLine(Point2 pt1, Point2 pt2, System.Drawing.Color color);

        void AddCircle(Point2 center, float radius);

        void AddText(string text, Point2 point, float height);

        void AddTextsColumn(IEnumerable<string> texts, Point2 position, float height);

        Box GetModelSpaceBounds();

        float DrawTextInCircle(string text, Point2 point, float height);

        bool OutputToBitmap(string path);

        void Clear();
    }
}
