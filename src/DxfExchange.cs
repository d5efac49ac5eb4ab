/*
 * Imports a DXF/DWG file into a renderable vector symbol and writes DXF models out as DXF, DWG,
 * PDF, PostScript, SVG or raster images. Import reads the file with CadReader, hands the model to
 * a DxfTransformer that fills a FlexDxfLayer built on a 2D or 3D symbol factory, and reports
 * progress and cancellation through an IProgress taken from the IoC container. WriteModel sizes a
 * custom page from the model's bounds, builds a view transform to that page and dispatches on the
 * format, and some branches change the model passed in before drawing it. AttachProgress,
 * Root_Updated and OnProgress share the _progMax and _progCur counters and the _progress sink.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using WW.Cad.Base;
using WW.Cad.Drawing;
using WW.Cad.IO;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Drawing;
using WW.Math;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.Interfaces;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Core.Exchange;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.Interfaces;
using QUADATO.Harness.Graphics.NonInclude;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.Graphics.Renderables.Nailboard.Pattern;
using QUADATO.Harness.IO;

using Point3D = WW.Math.Point3D;

namespace QUADATO.Harness.Exchange.DXF
{
    public partial class DxfExchange : IImportSymbol, IExportSymbol
    {
        /// <summary>
        /// Passed unchanged to every DxfTransformer that Import creates.
        /// </summary>
        private bool _swapColors;
        private IProgress _progress;
        /// <summary>
        /// File name without extension of the last imported file; used as the default progress
        /// caption and as the name of the returned root.
        /// </summary>
        private string _fname;
        
        /// <summary>
        /// Number of roots attached through AttachProgress; Root_Updated divides by it.
        /// </summary>
        private int _progMax;
        private int _progCur;

        /// <summary>
        /// Largest PDF page side, in the hundredths of an inch that PaperSize uses: 20000 is 200
        /// inches.
        /// </summary>
        private const int PDF14_MAX_SIZE = 20000;

        public DxfExchange(bool swapColors)
        {
            _swapColors = swapColors;
        }

        public ExchangeResult OperationResult { get; private set; }

        /// <summary>
        /// The 2D import passes true to FlexDxfLayer and the 3D import passes false, along with its
        /// render parameters.
        /// </summary>
        public IImportedVectorSymbol Import2D(string sourcePath)
        {
            return Import(sourcePath, new FlexDxfLayer(new VectorSymbolFactory2D(), true));
        }

        public IImportedVectorSymbol Import3D(string sourcePath, IRenderableParams param)
        {
            return Import(sourcePath, new FlexDxfLayer(new VectorSymbolFactory3D(param), false));
        }

        private IImportedVectorSymbol Import(string sourcePath, FlexDxfLayer flexModel)
        {
            // Full message logging is chosen only when RedPillMod is active and verbose logging is
            // on; otherwise only important messages, errors and warnings are logged.
            if (!RedPillMod.IsActive || !Common.Log.Verbose)
            {
                Logger.Init(Logger.Verbosity.ImportantMessages | Logger.Verbosity.Errors | Logger.Verbosity.Warnings);
            }
            else
            {
                Logger.Init(Logger.Verbosity.Messages | Logger.Verbosity.Errors | Logger.Verbosity.Warnings);
            }

            _fname = FlexIOBase.GetFileNameWithoutExt(sourcePath);
            // The transformer is created before the try block so the finally block can always
            // unregister its handlers; OnProgress lets it report progress and learn about
            // cancellation.
            DxfTransformer transformer = new DxfTransformer(flexModel, _swapColors, OnProgress);

            // _progress must be set before the transformer runs, because OnProgress skips
            // reporting while it is null.
            _progress = SimpleIoCContainer.GetInstance<IProgress>();
            _progress.BeginProgress(Singleton<LRS>.Instance["Importing", "Importing"], true);
            try
            {
                // Registering inside the try and unregistering in finally removes the global
                // handlers even when reading or transforming throws.
                transformer.RegisterGlobalEventHandlers();
                Logger.Write("Starting drawing import");
                Logger.IncreaseIndentationLevel();
                DxfModel dxfModel = CadReader.Read(sourcePath);
                Logger.Write("file: " + sourcePath);
                Logger.Write("DXF version: " + dxfModel.Header.AcadVersionString);
                transformer.Transform(dxfModel);
                OperationResult = transformer.Result;
            }
            catch (Exception exc)
            {
                // Any exception, including a failed read, is logged and becomes
                // ExchangeResult.Error; it is not rethrown to the caller.
                Logger.WriteError($"Error importing DXF/DWG {exc}");
                OperationResult = ExchangeResult.Error;
            }
            finally
            {
                transformer.UnregisterGlobalEventHandlers();
                Logger.Write("Import finished: {0}".FormatMe(OperationResult));
                Logger.DecreaseIndentationLevel();
            }

            // These run after the try block, so the progress display closes and the log finishes
            // after a caught exception as well.
            _progress.EndProgress();
            Logger.Finish();

            // Anything except Ok, such as a cancelled or partial import, returns null and not a
            // partial symbol.
            if (OperationResult != ExchangeResult.Ok)
            {
                return null;
            }

            // The returned root takes the file name, so importing "C:\parts\bracket.dxf" yields a
            // root named "bracket".
            flexModel.Root.Name = _fname;
            return flexModel.Root;
        }

        /// <summary>
        /// For "C:\out\drawing.pdf" this returns "drawing_part_"; the directory and extension are
        /// dropped.
        /// </summary>
        protected static string GetExportedImagePrefix(string targetFile)
        {
            return Path.GetFileNameWithoutExtension(targetFile) + "_part_";
        }

        /// <summary>
        /// ToList collects the fills before any is destroyed, so Destroy runs while nothing is
        /// enumerating the tree. Every ancestor of a destroyed fill is then marked dirty with a
        /// full update, so each level up to the root redraws without it.
        /// </summary>
        private void HACK_DestroyR2DPatternFill(IRenderable root)
        {
            foreach (R2DPatternFill fill in root.ChildrenFlat().OfType<R2DPatternFill>().ToList())
            {
                fill.Destroy();
                for (IRenderable node = fill.Parent; node != null; node = node.Parent)
                {
                    node.Dirty = true;
                    node._needUpdate = RenderableUpdateType.All;
                }
            }
        }

        private void Root_Updated(object sender, EventArgs e)
        {
            // The float casts avoid integer division; with _progMax still zero the result is NaN
            // or infinity. Each attached root that has been drawn counts one step.
            _progCur++;
            OnProgress((float) _progCur/(float) _progMax, null);
        }

        /// <summary>
        /// Returns true to continue: always when no progress sink is set, otherwise until the user
        /// cancels. A null caption falls back to the file name.
        /// </summary>
        private bool OnProgress(float progress, string caption)
        {
            if (_progress == null)
            {
                return true;
            }

            _progress.DoProgress(progress, caption ?? _fname);


            return !_progress.IsCancelled;
        }

        /// <summary>
        /// Deletes any existing destination file first, then sizes the page from the model bounds.
        /// For bounds of 254 by 127 units the page is 1000 by 500 hundredths of an inch, and a PDF
        /// adds 100 to each side to give 1100 by 600.
        /// </summary>
        private bool WriteModel(DxfModel model, string destPath, SymbolOutputFormat format, bool exportPDFA)
        {
            FlexIOBase.DeleteFile(destPath, true);

            GraphicsConfig config = new GraphicsConfig(false, ArgbColors.White) {TryDrawingTextAsText = true};

            int pageWidthHundredthsOfInch;
            int pageHeightHundredthsOfInch;
            PaperSize paperSize;
            Bounds3D bounds = GetBounds(model);
            // Hundredths of an inch are the unit PaperSize uses; 254 drawing units come to 1000.
            pageWidthHundredthsOfInch = ConvertToHundredthsOfInch(bounds.Delta.X);
            pageHeightHundredthsOfInch = ConvertToHundredthsOfInch(bounds.Delta.Y);
            if (format == SymbolOutputFormat.Pdf)
            {
                pageWidthHundredthsOfInch += 100;
                pageHeightHundredthsOfInch += 100;

                // Pages wider or taller than PDF14_MAX_SIZE are scaled down with their aspect
                // ratio kept.
                Size pageSize = LimitPdfSize(pageWidthHundredthsOfInch, pageHeightHundredthsOfInch);
                paperSize = new PaperSize(PaperKind.Custom.ToString(), pageSize.Width, pageSize.Height);
            }
            else
            {
                paperSize = new PaperSize(PaperKind.Custom.ToString(), pageWidthHundredthsOfInch, pageHeightHundredthsOfInch);
            }

            // Only the PDF and PostScript branches draw with this transform; SVG builds its own
            // and DXF and DWG write the model as it is.
            Matrix4D viewTransform =
                GetTransformTo2D(bounds, paperSize.Width, paperSize.Height);
            // Used only by the raster branches to turn the model's extents into pixel counts.
            double dotsPerMillimetre = DxfUtils.DotsPerInch/DxfUtils.MilimetresPerInch;

            switch (format)
            {
                case SymbolOutputFormat.Dxf:
                    // DXF and DWG write the model without any of the postprocessing steps.
                    DxfWriter.Write(destPath, model, true);
                    return true;
                case SymbolOutputFormat.Dwg:
                    DwgWriter.Write(destPath, model);
                    return true;
                case SymbolOutputFormat.Pdf:
                    using (Stream stream = File.Create(destPath))
                    {
                        PdfExporter exporter = new PdfExporter(stream);
                        exporter.EmbedFonts = true;

                        if (exportPDFA)
                        {
                            // PDF/A output is written with PackContent off.
                            exporter.PackContent = false;
                        }

                        // These steps change the caller's model: colour index 7 becomes explicit
                        // RGB, hatches with alpha under 128 are removed, and zero-length pattern
                        // dashes are lengthened.
                        ColorPostprocessing(model);
                        TransparencyPostprocessing(model);
                        PatternLineThicknessPostprocessing(model);
                        exporter.DrawPage(model, config, viewTransform, paperSize);
                        exporter.EndDocument();
                    }
                    return true;
                case SymbolOutputFormat.Ps:
                    ColorPostprocessing(model);
                    using (Stream stream = File.Create(destPath))
                    {
                        PsExporter exporter = new PsExporter(stream, paperSize);
                        exporter.Draw(model, config, viewTransform);
                    }
                    return true;
                case SymbolOutputFormat.Svg:
                    ColorPostprocessing(model);
                    using (Stream stream = File.Create(destPath))
                    {
                        SvgExporter exporter = new SvgExporter(stream, paperSize);
                        // The Y values of the two corners are swapped before the SVG transform is
                        // built, and that transform uses a factor of 256 instead of 72.
                        double y = bounds.Corner1.Y;
                        bounds.Corner1 = new Point3D(bounds.Corner1.X, bounds.Corner2.Y, 0);
                        bounds.Corner2 = new Point3D(bounds.Corner2.X, y, 0);
                        Matrix4D svgViewTransform = GetTransformTo2D(bounds, paperSize.Width, paperSize.Height, 256);
                        exporter.Draw(model, config, svgViewTransform);
                    }
                    return true;
                case SymbolOutputFormat.Bmp:
                case SymbolOutputFormat.Tiff:
                case SymbolOutputFormat.Gif:
                case SymbolOutputFormat.Jpeg:
                case SymbolOutputFormat.Png:
                    // Pixel size is the model extent times dots per millimetre, with each side
                    // raised to at least one pixel.
                    Size sizePixel = new Size((int) (dotsPerMillimetre*bounds.Delta.X), (int) (dotsPerMillimetre*bounds.Delta.Y));
                    if (sizePixel.Height < 1) sizePixel.Height = 1;
                    if (sizePixel.Width < 1) sizePixel.Width = 1;
                    ColorPostprocessing(model);
                    // Each failed attempt shrinks both sides by a tenth of the smaller side: 1000
                    // by 600 gives a step of 60, then 940 by 540, 880 by 480 and so on. If the
                    // smaller side is under 10 pixels the step is 0 and every retry uses the same
                    // size.
                    int step = Math.Min(sizePixel.Width, sizePixel.Height)/10;
                    int i = 1;
                    Bitmap bitmap = null;
                    bool success = false;
                    // The loop makes at most nine attempts: i starts at 1 and the check i++ < 9
                    // fails when i reaches 9.
                    do
                    {
                        try
                        {
                            // A null bitmap throws nothing, so it is retried at the same size;
                            // only an exception shrinks the size.
                            bitmap = ImageExporter.CreateAutoSizedBitmap(model, Matrix4D.Identity, config, sizePixel);
                            if (bitmap != null)
                            {
                                using (bitmap)
                                using (Stream stream = File.Create(destPath))
                                {
                                    switch (format)
                                    {
                                        case SymbolOutputFormat.Bmp:
                                            ImageExporter.EncodeImageToBmp(bitmap, stream);
                                            break;
                                        case SymbolOutputFormat.Tiff:
                                            ImageExporter.EncodeImageToTiff(bitmap, stream);
                                            break;
                                        case SymbolOutputFormat.Gif:
                                            ImageExporter.EncodeImageToGif(bitmap, stream);
                                            break;
                                        case SymbolOutputFormat.Jpeg:
                                            ImageExporter.EncodeImageToJpeg(bitmap, stream);
                                            break;
                                        case SymbolOutputFormat.Png:
                                            ImageExporter.EncodeImageToPng(bitmap, stream);
                                            break;
                                    }
                                }

                                success = true;
                            }
                        }
                        catch (Exception)
                        {
                            sizePixel = new Size(sizePixel.Width - step, sizePixel.Height - step);
                        }
                    } while ((bitmap == null || !success) && i++ < 9);

                    // A bitmap that rendered but failed to encode on the final attempt returns
                    // false.
                    if (bitmap == null || !success)
                    {
                        return false;
                    }
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only top-level entities with colour index 7 are changed, each to the fixed RGB its
        /// current colour resolves to, so the exporter no longer picks the colour from the
        /// background.
        /// </summary>
        private void ColorPostprocessing(DxfModel model)
        {
            foreach (DxfEntity entity in model.Entities.Where(ent => ent.Color.ColorIndex == 7))
            {
                entity.Color = EntityColor.CreateFromRgb(ColorType.ByColor, entity.Color.ToArgbColor().Rgb);
            }
        }

        /// <summary>
        /// ToList takes the hatches first, so removing entities does not change the collection
        /// being enumerated.
        /// </summary>
        private void TransparencyPostprocessing(DxfModel model)
        {
            foreach (DxfEntity entity in model.Entities.Where(ent =>
                    ent is DxfHatch hatch && hatch.Transparency.Alpha < 128).ToList())
            {
                model.Entities.Remove(entity);
            }
        }

        private void PatternLineThicknessPostprocessing(DxfModel model)
        {
            model.Entities.OfType<DxfHatch>()
                    .Where(hatch => hatch.Pattern != null)
                    .SelectMany(ent => ent.Pattern.Lines)
                    .ForEach(line =>
                    {
                        // Zero-length dashes (dots) become 0.01 long in place so they stay
                        // visible and the dash order is kept.
                        for (int i = 0; i < line.DashLengths.Count; i++)
                            if (Math.Abs(line.DashLengths[i]) < double.Epsilon) line.DashLengths[i] = 0.01;
                    });
        }

        /// <summary>
        /// An MText ending in "\P}" gets one more "\P" before the closing brace, so "abc\P}"
        /// becomes "abc\P\P}".
        /// </summary>
        private void NewLineTextPostprocessing(DxfModel model)
        {
            model.Entities.OfType<DxfMText>()
                    .ForEach(txt =>
                    {
                        if (txt.Text.EndsWith("\\P}"))
                        {
                            txt.Text = txt.Text.Insert(txt.Text.Length - 1, "\\P");
                        }
                    });
        }

        private Bounds3D GetBounds(DxfModel model)
        {
            // Bounds come from drawing the model through a BoundsCalculator, so they cover what is
            // actually drawn.
            BoundsCalculator boundsCalculator = new BoundsCalculator();
            boundsCalculator.GetBounds(model);
            return boundsCalculator.Bounds;
        }

        /// <summary>
        /// Page sizes in hundredths of an inch are multiplied by fac/100: with fac 72 a page of
        /// 1100 by 600 becomes 792 by 432 points. The bounds corners map to the page inset by half
        /// of fac on each side, here 36 to 756 by 36 to 396, and the bounds centre maps to the page
        /// centre, 396 by 216.
        /// </summary>
        private Matrix4D GetTransformTo2D(Bounds3D bounds, double pageWidth, double pageHeight, double fac = 72)
        {
            double centerOffset = 0.5*fac;

            pageWidth *= 1/100.0 * fac;
            pageHeight *= 1/100.0 * fac;

            return DxfUtil.GetScaleTransform(
                bounds.Corner1, bounds.Corner2,
                bounds.Center,
                new Point3D(centerOffset, centerOffset, 0),
                new Point3D(pageWidth - centerOffset, pageHeight - centerOffset, 0),
                new Point3D(pageWidth*0.5, pageHeight*0.5, 0));
        }

        /// <summary>
        /// Rounds to the nearest hundredth of an inch, with exact halves going up: 1 mm gives
        /// 3.937, which becomes 4, and 0.127 mm gives 0.5, which becomes 1.
        /// </summary>
        private static int ConvertToHundredthsOfInch(double mm)
        {
            double ans = (mm/0.254);
            double op1 = Math.Floor(ans);
            double op2 = Math.Ceiling(ans);
            if (Math.Abs(ans - op1) < Math.Abs(ans - op2))
                return (int) op1;
            return (int) op2;
        }

        /// <summary>
        /// 72 points per inch, so 2 inches gives 144.
        /// </summary>
        private static int ConvertInchesToPoints(int inches)
        {
            return inches*72;
        }

        /// <summary>
        /// Scales by the larger ratio so both sides fit: 40000 by 10000 gives ratios 2 and 0.5 and
        /// returns 20000 by 5000. The int casts drop any fractions.
        /// </summary>
        private static Size LimitPdfSize(int width, int height)
        {
            if (width > PDF14_MAX_SIZE || height > PDF14_MAX_SIZE)
            {
                double ratioWidth = width/(double) PDF14_MAX_SIZE;
                double ratioHeight = height/(double) PDF14_MAX_SIZE;

                return ratioWidth >= ratioHeight
                    ? new Size((int) (width/ratioWidth), (int) (height/ratioWidth))
                    : new Size((int) (width/ratioHeight), (int) (height/ratioHeight));
            }

            return new Size(width, height);
        }

        /// <summary>
        /// Same scaling as the int overload but without truncation, so 30000 by 15000 becomes 20000
        /// by 10000 exactly.
        /// </summary>
        private static Tuple<double, double> LimitPdfSize(double width, double height)
        {
            if (width > PDF14_MAX_SIZE || height > PDF14_MAX_SIZE)
            {
                double ratioWidth = width/PDF14_MAX_SIZE;
                double ratioHeight = height/PDF14_MAX_SIZE;

                return ratioWidth >= ratioHeight
                    ? new Tuple<double, double>(width/ratioWidth, height/ratioWidth)
                    : new Tuple<double, double>(width/ratioHeight, height/ratioHeight);
            }

            return new Tuple<double, double>(width, height);
        }

        /// <summary>
        /// Subscribes Root_Updated and flags the root for a full update.
        /// </summary>
        private void AttachProgress(IRenderable root)
        {
            root.Updated += Root_Updated;
            root._needUpdate = RenderableUpdateType.All;
            // Each attached root adds one to the total that Root_Updated divides by.
            _progMax += 1;
        }

        /// <summary>
        /// Only unsubscribes; the counters stay as they are.
        /// </summary>
        private void DetachProgress(IRenderable root)
        {
            root.Updated -= Root_Updated;
        }
    }
}
