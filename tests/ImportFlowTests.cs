/*
 * Runs whole imports through the DXF importer taken from the plug-in container, checking the
 * result status, the symbol that comes back and the log written to standard error. Progress and
 * cancellation are steered through the static Plugin.Progress sink, which every test shares. xUnit
 * builds a new instance for each test and disposes it afterwards, so Dispose puts the sink's hooks
 * back to their defaults and a cancelling rule cannot carry into the next test.
 */
using System;
using System.IO;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Events;
using QUADATO.Harness.Core.Exchange;
using QUADATO.Harness.Graphics.Interfaces;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.Graphics.Renderables.Workdesk;
using Xunit;

namespace Tests
{
    public class ImportFlowTests : IDisposable
    {
        public void Dispose()
        {
            Plugin.Progress.CancelAt = n => false;
            Plugin.Progress.OnProgress = () => { };
        }

        [Fact]
        public void Import3D_keeps_the_entities_unflattened_in_3D_groups_with_the_render_parameters()
        {
            var param = new RenderableParams();
            var importer = Plugin.Get<IImportSymbol>();
            // The cast throws if Import3D returns any other type, so the test also pins the
            // concrete symbol type.
            var symbol = (R3DImportedVectorSymbol)importer.Import3D(Plugin.Data("all.dxf"), param);

            Assert.Equal(ExchangeResult.Ok, importer.OperationResult);
            Assert.Same(param, symbol.Params);
            var groups = ImportTests.Groups(symbol);
            // dynamic looks up Params at run time on each group's actual type; each group must
            // hold the very same instance that was passed in.
            Assert.All(groups, g => Assert.Same(param, ((dynamic)g).Params));
            // Of the lines, this picks one whose end lies past 0.09 m and expects it to end at 0.1
            // m within 1e-6.
            var line = groups.SelectMany(g => g.Entities).OfType<EntLine>().First(l => l.End.x > 0.09f);
            ImportTests.Near(new QUADATO.Harness.MathLib.Point3(0.1f, 0, 0), line.End);
            Assert.Contains(groups.SelectMany(g => g.Entities), e => e is EntEllipticalArc);
            // A polyline whose last point still has z above 0.004 shows that the import keeps
            // depth instead of flattening it.
            Assert.Contains(groups.SelectMany(g => g.Entities).OfType<EntPolyLine>(), p => p.Points.Last().z > 0.004f);
        }

        [Fact]
        public void Progress_rises_to_one_through_blocks_and_a_cancelling_sink_stops_the_import()
        {
            var importer = Plugin.Get<IImportSymbol>();
            importer.Import2D(Plugin.Data("all.dxf"));
            var reported = Plugin.Progress.Reported.ToList();
            Assert.Equal(1f, reported.Last());
            // Comparing the reports with a sorted copy of themselves requires progress to never go
            // down.
            Assert.Equal(reported.OrderBy(p => p), reported);
            // The drawing has 25 entities; steps inside its two inserts fall between the outer ones.
            Assert.Contains(reported, p => System.Math.Abs(p * 25 - System.Math.Round(p * 25)) > 0.01);

            // IsCancelled passes the count of reports so far, so this turns true once three values
            // have been reported; the import is expected to stop there and leave exactly 3
            // entries.
            Plugin.Progress.CancelAt = n => n >= 3;
            // BeginProgress clears Reported, so the count starts again at zero for this second
            // import.
            Assert.Null(importer.Import2D(Plugin.Data("all.dxf")));
            Assert.Equal(ExchangeResult.Cancelled, importer.OperationResult);
            Assert.Equal(3, Plugin.Progress.Reported.Count);
        }

        [Fact]
        public void The_global_cancelled_event_stops_a_running_import_and_is_not_heard_after_it()
        {
            var importer = Plugin.Get<IImportSymbol>();
            // DoProgress calls this hook after it adds the value, so the event is raised while the
            // importer handles its second progress step.
            Plugin.Progress.OnProgress = () =>
            {
                if (Plugin.Progress.Reported.Count == 2)
                    Singleton<EventProvider>.Instance.Raise(NamedEvents.Cancelled, this, new EPEventArg());
            };
            Assert.Null(importer.Import2D(Plugin.Data("all.dxf")));
            Assert.Equal(ExchangeResult.Cancelled, importer.OperationResult);

            Plugin.Progress.OnProgress = () => { };
            // Raised while no import is running; the next import must still finish with Ok.
            Singleton<EventProvider>.Instance.Raise(NamedEvents.Cancelled, this, new EPEventArg());
            Assert.NotNull(importer.Import2D(Plugin.Data("all.dxf")));
            Assert.Equal(ExchangeResult.Ok, importer.OperationResult);
        }

        [Fact]
        public void A_missing_or_unreadable_file_ends_in_error_and_an_empty_drawing_logs_no_entities()
        {
            var importer = Plugin.Get<IImportSymbol>();
            var log = new StringWriter();
            var stderr = Console.Error;
            // Console.Error is sent into a StringWriter so the importer's messages can be checked;
            // the finally block puts the old writer back even when an assert fails.
            Console.SetError(log);
            try
            {
                Assert.Null(importer.Import2D(Plugin.Data("missing.dxf")));
                Assert.Equal(ExchangeResult.Error, importer.OperationResult);

                // GetTempFileName creates a file, and the appended extension gives a new path
                // beside it that the next line fills.
                string binary = Path.GetTempFileName() + ".dwg";
                // The content is binary-looking rather than DXF group codes, so the read is
                // expected to fail with Error.
                File.WriteAllText(binary, "AC1015\0\0binary");
                Assert.Null(importer.Import2D(binary));
                Assert.Equal(ExchangeResult.Error, importer.OperationResult);

                string empty = Path.GetTempFileName() + ".dxf";
                // A minimal DXF: code and value alternate line by line, and the ENTITIES section
                // is empty.
                File.WriteAllText(empty, "0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n");
                // The result is not asserted; only the "No entities found" message in the log is
                // checked below.
                importer.Import2D(empty);
            }
            finally
            {
                Console.SetError(stderr);
            }
            // The message for the missing file has to name the file.
            Assert.Contains("missing.dxf", log.ToString());
            Assert.Contains("No entities found", log.ToString());
        }
    }
}
