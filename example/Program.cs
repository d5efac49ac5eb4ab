// The host application's part of the start: loads the plug-in the way the host does, takes its jobs from the
// IoC container and prints what they give.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using QUADATO.Harness.Common.Interfaces;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Graphics.Interfaces;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.MathLib;

namespace Example
{
    internal static class Program
    {
        private const string Usage = "usage: Example.exe import2d FILE | import3d FILE | export FILE OUT | draw OUT.png TEXT...";

        /// <summary>
        /// Keys are lower-case extensions that include the dot, matching what Path.GetExtension
        /// returns after ToLowerInvariant. The table decides whether an export target is accepted
        /// and also picks its format. For example, "out.JPG" becomes ".jpg" and gives Jpeg, while
        /// "out.txt" is refused with the usage text.
        /// </summary>
        private static readonly Dictionary<string, SymbolOutputFormat> Formats = new Dictionary<string, SymbolOutputFormat>
        {
            { ".dxf", SymbolOutputFormat.Dxf }, { ".dwg", SymbolOutputFormat.Dwg }, { ".pdf", SymbolOutputFormat.Pdf },
            { ".ps", SymbolOutputFormat.Ps }, { ".svg", SymbolOutputFormat.Svg }, { ".bmp", SymbolOutputFormat.Bmp },
            { ".tif", SymbolOutputFormat.Tiff }, { ".tiff", SymbolOutputFormat.Tiff }, { ".gif", SymbolOutputFormat.Gif },
            { ".jpg", SymbolOutputFormat.Jpeg }, { ".jpeg", SymbolOutputFormat.Jpeg }, { ".png", SymbolOutputFormat.Png },
        };

        private static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            // Each command needs its own argument count: import2d and import3d exactly one file,
            // export two paths whose second has an extension in Formats, and draw an output path
            // plus at least one text. The checks short-circuit, so args[2] is read only when it
            // exists. With no arguments the command is empty and nothing matches.
            bool known = (command == "import2d" || command == "import3d") && args.Length == 2
                         || command == "export" && args.Length == 3 && Formats.ContainsKey(Path.GetExtension(args[2]).ToLowerInvariant())
                         || command == "draw" && args.Length >= 3;
            if (!known)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            // IProgress is registered before the plug-in loads and before any command runs. Export
            // in the plug-in fetches IProgress from this container, so exporting depends on this
            // registration.
            SimpleIoCContainer.Register(typeof(IProgress), LifeDefinition.Singleton, () => new ConsoleProgress(), null);
            SimpleIoCContainer.LoadPlugin(Assembly.Load("QUADATO.Harness.Exchange.DXF"));

            switch (command)
            {
                case "import2d":
                case "import3d":
                    var importer = SimpleIoCContainer.GetInstance<IImportSymbol>();
                    // Import3D gets default RenderableParams. Either call may give null, and
                    // OperationResult is printed in both cases.
                    IImportedVectorSymbol symbol = command == "import2d"
                        ? importer.Import2D(args[1])
                        : importer.Import3D(args[1], new RenderableParams());
                    Console.WriteLine(importer.OperationResult);
                    if (symbol != null)
                        Print(symbol);
                    // The import commands exit with 0 whatever the import gave. Only export and
                    // draw report failure through the exit code.
                    return 0;
                case "export":
                    var source = SimpleIoCContainer.GetInstance<IImportSymbol>();
                    var imported = source.Import2D(args[1]);
                    Console.WriteLine("import: " + source.OperationResult);
                    if (imported == null)
                        return 1;
                    // The symbol is passed on as an IRenderable. The format comes from the same
                    // lower-cased extension that the check in Main already accepted, so the lookup
                    // finds it. PDF/A output is off.
                    bool exported = SimpleIoCContainer.GetInstance<IExportSymbol>()
                        .Export((IRenderable)imported, args[2], Formats[Path.GetExtension(args[2]).ToLowerInvariant()], false);
                    Console.WriteLine("export: " + exported);
                    return exported ? 0 : 1;
                default:
                    // Only draw can reach here, because the check in Main let no other command
                    // through. args[1] is the image path and the texts start at args[2], so the
                    // list holds at least one entry.
                    return Draw(args[1], args.Skip(2).ToList());
            }
        }

        private static void Print(IImportedVectorSymbol symbol)
        {
            Console.WriteLine("symbol: " + symbol.Name + " (" + symbol.GetType().Name + ")");
            // Each child prints a header for the first case it matches, or none if it matches no
            // case. Its entities are listed after that either way.
            foreach (IRenderable child in ((IRenderable)symbol).Children)
            {
                switch (child)
                {
                    case IImportedVectorTextRenderable text:
                        Console.WriteLine($"text group: colour {text.Color}, font {text.Font.FamilyName} {text.Font.Size}pt, direction {text.Direction}");
                        break;
                    case IImportedVectorDimensionRenderable dim:
                        Console.WriteLine($"dimension group: font {dim.Font.FamilyName} {dim.Font.Size}pt, direction {dim.Direction}");
                        break;
                    case IImportedVectorGraphicsRenderable gr:
                        Console.WriteLine(gr.MarkerVisible
                            ? $"graphics group: colour {gr.Color}, marker {gr.MarkerSymbol} {gr.MarkerSize}"
                            : $"graphics group: colour {gr.Color}, pattern {gr.Pattern}, width {gr.Width}" + (gr.Fill.Enable ? $", fill {gr.Fill}" : ""));
                        break;
                }
                // Every child must be an ImportedVectorSubSymbol, because any other type throws
                // InvalidCastException here.
                foreach (var entity in ((QUADATO.Harness.Graphics.Renderables.Lib2D.ImportedVectorSubSymbol)child).Entities)
                    Console.WriteLine("  " + entity + (entity.Visible ? "" : " (invisible)"));
            }
        }

        private static int Draw(string output, IList<string> texts)
        {
            var model = SimpleIoCContainer.GetInstance<IHrnsDxfModel>();
            model.AddLine(new Point2(0, 0), new Point2(100, 0), System.Drawing.Color.Blue);
            model.AddCircle(new Point2(50, 40), 30);
            model.AddText(texts[0], new Point2(50, 40), 8);
            // With a single text, the column gets an empty sequence.
            model.AddTextsColumn(texts.Skip(1), new Point2(0, -10), 5);
            // texts[0] is drawn a second time, in a circle at (150, 40), and the float that comes
            // back is printed as the radius.
            float radius = model.DrawTextInCircle(texts[0], new Point2(150, 40), 8);
            Console.WriteLine("bounds: " + model.GetModelSpaceBounds());
            Console.WriteLine("radius: " + radius);
            bool written = model.OutputToBitmap(output);
            Console.WriteLine("bitmap: " + written);
            // The exit code follows OutputToBitmap, giving 0 only when it returns true.
            return written ? 0 : 1;
        }
    }
}
