// Stand-in for the CAD library's DWG writer (WW.Cad.IO): no DWG codec is available, so it writes
// the same ASCII DXF text as DxfWriter; CadReader reads such a .dwg path back as DXF.
using WW.Cad.Model;

namespace WW.Cad.IO
{
    public static class DwgWriter
    {
        public static void Write(string path, DxfModel model) => DxfWriter.Write(path, model, true);
    }
}
