/*
 * Exports a renderable tree as a file. Pattern fills are stripped from the tree, progress hooks
 * are attached, and the tree is rendered into a new DxfModel. The hooks are then detached, texts
 * with new lines are post-processed on the model, and WriteModel writes it in the chosen format.
 * The progress bar comes from the IProgress in the IoC container. Once BeginProgress has returned,
 * the finally block ends it even when a step throws.
 */
using WW.Cad.Model;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Interfaces;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Graphics.DXF;
using QUADATO.Harness.Graphics.Interfaces;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.IO;

namespace QUADATO.Harness.Exchange.DXF
{
    public partial class DxfExchange
    {
        /// <summary>
        /// Draws the symbol tree into a new DXF model, without its pattern fills, and writes the model in the asked
        /// format.
        /// </summary>
        public bool Export(IRenderable root, string targetPath, SymbolOutputFormat format, bool exportPDFA)
        {
            _fname = FlexIOBase.GetFileNameWithoutExt(targetPath);
            _progress = SimpleIoCContainer.GetInstance<IProgress>();
            _progress.BeginProgress(Singleton<LRS>.Instance["Exporting", "Exporting"], true);
            try
            {
                // The fills are taken out of the tree before anything is rendered. Each later step
                // then works on the tree without them.
                HACK_DestroyR2DPatternFill(root);
                AttachProgress(root);
                DxfModel model = new DxfModel();
                DxfLibrary.RenderToModel(root, model);
                DetachProgress(root);
                NewLineTextPostprocessing(model);
                return WriteModel(model, targetPath, format, exportPDFA);
            }
            finally
            {
                _progress.EndProgress();
            }
        }
    }
}
