using System.Drawing;
using System.Drawing.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace LabelDesigner
{
    /// <summary>
    /// Pairs the rendered image with the bar width that was actually used, which may differ from
    /// the width requested.
    /// </summary>
    public class BarcodeResult
    {
        public Bitmap Image { get; set; }
        public int RealBarWidth { get; set; }  // Ancho real de barra usado
    }
    /// <summary>
    /// ContentBounds is static and shared process-wide; it keeps its value between uses until
    /// ClearCache resets it.
    /// </summary>
    public class Grid
    {
        // Variable estática para compartir datos entre métodos
        public static Rectangle ContentBounds { get; set; } = Rectangle.Empty;

        // Método para reiniciar el caché
        public static void ClearCache()
        {
            // Rectangle.Empty is the "no bounds yet" state.
            ContentBounds = Rectangle.Empty;
        }
    }
}
