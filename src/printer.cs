using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LabelDesigner
{
    public static class Printer
    {
        /// <summary>
        /// Detecta los márgenes automáticamente usando los valores físicos y añadiendo un pequeño margen extra
        /// </summary>
        public static void DetectPrinterMargins(PrintDocument printDoc, out int MarginLeft, out int MarginRight,
                                          out int MarginTop, out int MarginBottom)
        {
            // Valores por defecto en caso de error
            MarginLeft = 0;
            // Every margin starts at zero, so if anything goes wrong before the end the caller
            // receives zeros.
            MarginRight = 0;
            MarginTop = 0;
            MarginBottom = 0;

            try
            {
                Logger.Info("PRINTER_DETECTION", "Detectando márgenes de la impresora predeterminada...");

                // Usar una nueva instancia del PrintDocument para no afectar al actual
                using (PrintDocument tempDoc = new PrintDocument())
                {

                    // Configurar la impresora actual en nuestro documento temporal
                    if (!string.IsNullOrEmpty(printDoc.PrinterSettings.PrinterName))
                    {
                        // Copies only the printer name, so the detection reads that printer's
                        // default page settings and leaves printDoc's own settings unchanged.
                        tempDoc.PrinterSettings.PrinterName = printDoc.PrinterSettings.PrinterName;
                    }

                    // Verificar que la impresora sea válida
                    if (!tempDoc.PrinterSettings.IsValid)
                    {
                        Logger.Warning("PRINTER_INVALID", "No se pudo detectar una impresora válida. Usando márgenes por defecto.");
                        // An invalid printer leaves all four margins at zero.
                        return;
                    }

                    // Obtener los márgenes físicos (que están en centésimas de pulgada)
                    int systemMarginLeft = (int)Math.Ceiling(tempDoc.DefaultPageSettings.HardMarginX); // Usamos Ceiling en lugar de acceder directamente
                    // HardMarginX and HardMarginY are floats in hundredths of an inch; Ceiling
                    // rounds them up, so 12.3 becomes 13 and the printable area is never
                    // overstated.
                    int systemMarginTop = (int)Math.Ceiling(tempDoc.DefaultPageSettings.HardMarginY);  // Usamos Ceiling en lugar de acceder directamente

                    // Obtener resolución de la impresora
                    int dpi = tempDoc.DefaultPageSettings.PrinterResolution.X;
                    if (dpi <= 0)
                    {
                        // dpi is used only for logging and for the 200 DPI threshold below, so
                        // this fallback only decides whether the high-resolution minimum applies.
                        dpi = Constants.Printing.DEFAULT_DPI_FALLBACK; // Valor por defecto si no se detecta
                    }

                    // Registrar información de detección
                    Logger.Info("PRINTER_INFO", $"Impresora: {tempDoc.PrinterSettings.PrinterName}");
                    Logger.Info("PRINTER_RESOLUTION", $"Resolución: {dpi} DPI");
                    Logger.Info("PRINTER_MARGINS", $"Límites físicos: X={systemMarginLeft}, Y={systemMarginTop}");

                    // Añadir un margen adicional pequeño (1 punto) para seguridad
                    int safetyMargin = 1;

                    // Los HardMargins son la distancia mínima desde el borde físico del papel
                    // Añadimos un margen de seguridad y aseguramos al menos 1 punto

                    MarginLeft = systemMarginLeft > 0 ? systemMarginLeft + safetyMargin : safetyMargin;
                    // A hard margin of 0 still gives 1; a hard margin of 13 gives 14.
                    MarginTop = systemMarginTop > 0 ? systemMarginTop + safetyMargin : safetyMargin;

                    // Los márgenes derechos e inferiores son iguales a los izquierdos y superiores
                    // en la mayoría de impresoras, pero añadimos margen de seguridad
                    MarginRight = MarginLeft + safetyMargin;
                    // Right and bottom are derived from left and top plus one more unit, not
                    // measured; for example a left margin of 14 gives a right margin of 15.
                    MarginBottom = MarginTop + safetyMargin;

                    // Si la impresora es de alta resolución (más de 200 DPI),
                    // hay más control sobre el posicionamiento, así que podemos usar márgenes más precisos
                    if (dpi >= Constants.Printing.HIGH_RESOLUTION_DPI_THRESHOLD)
                    {
                        // Para impresoras de alta resolución, podemos obtener márgenes más precisos
                        // pero seguimos usando valores conservadores
                        int highResMargin = 15;

                        // At 200 DPI or more each margin is at least 15; larger detected values
                        // are kept, for example a left margin of 14 becomes 15 and 20 stays 20.
                        MarginLeft = Math.Max(MarginLeft, highResMargin);
                        MarginRight = Math.Max(MarginRight, highResMargin);
                        MarginTop = Math.Max(MarginTop, highResMargin);
                        MarginBottom = Math.Max(MarginBottom, highResMargin);

                        Logger.Info("PRINTER_HIGH_RES", $"Detectada impresora de alta resolución ({dpi} DPI): aplicando márgenes específicos");
                    }


                    Logger.Success("MARGINS_DETECTED", $"Márgenes detectados (LRTB): {MarginLeft}, {MarginRight}, {MarginTop}, {MarginBottom}");
                }
            }
            catch (Exception ex)
            {
                // The margins keep whatever values were assigned before the exception, which may
                // be partly set.
                Logger.Error("PRINTER_DETECTION_ERROR", $"Error al detectar márgenes: {ex.Message}");
                Logger.Info("PRINTER_FALLBACK", "Usando márgenes por defecto o proporcionados por línea de comandos.");
            }
        }
     

        /// <summary>
        /// Método de diagnóstico para calcular factores de escala
        /// </summary>
        public static (float widthScale, float heightScale, float scale)
            CalculatePreciseScaling(
                PrintDocument printDoc,
                LayoutElement layout,
                Graphics graphics)
        {
            // Convertir dimensiones de centímetros a puntos (1 cm = 28.35 puntos)
            float totalContentWidthCm = (float)layout.WidthCm;
            // A WidthCm or HeightCm of 0 gives 0 points below, so the division yields infinity,
            // and the Min picks the other axis or infinity.
            float totalContentHeightCm = (float)layout.HeightCm;

            // Calcular tamaños en puntos
            const float CM_TO_POINTS = 28.35f;
            float totalContentWidthPoints = totalContentWidthCm * CM_TO_POINTS;
            // For example, 10 cm × 28.35 gives 283.5 points.
            float totalContentHeightPoints = totalContentHeightCm * CM_TO_POINTS;

            // Obtener resolución de la impresora
            float printerXResolution = graphics.DpiX;
            float printerYResolution = graphics.DpiY;

            // Área imprimible de la página en puntos (viene en centésimas de pulgada; 1/100" = 0.72 puntos)
            RectangleF printableArea = printDoc.DefaultPageSettings.PrintableArea;

            // Calcular factor de escala TOTAL que cuadra la etiqueta al tamaño real de impresión
            float widthScale = printableArea.Width * 0.72f / totalContentWidthPoints;
            // Divides printable points by label points; for example a printable width of 576
            // points (8 inches) over a 10 cm label of 283.5 points gives about 2.03.
            float heightScale = printableArea.Height * 0.72f / totalContentHeightPoints;

            // Taking the smaller factor keeps the aspect ratio and makes both axes fit.
            float scale = Math.Min(widthScale, heightScale);

            // Añadir factor de seguridad
            float safetyFactor = 0.95f;
            // Only the combined scale gets the 0.95 reduction; for example 2.03 becomes about
            // 1.93, while widthScale and heightScale are returned unreduced.
            scale *= safetyFactor;


            // Información de diagnóstico escencial para entender el escalado de información
            Logger.Error("PRECISE_SCALING_DIAGNOSTIC",
                "Advanced Scaling Analysis:\n" +
                $"- Physical Label Size: {totalContentWidthCm}cm x {totalContentHeightCm}cm\n" +
                $"- Label Size in Points: {totalContentWidthPoints:F2} x {totalContentHeightPoints:F2}\n" +
                $"- Printer Resolution: {printerXResolution} x {printerYResolution} DPI\n" +
                "- Scaling Calculation:\n" +
                $"  * Width Scale: {widthScale:F4}\n" +
                $"  * Height Scale: {heightScale:F4}\n" +
                $"  * Overall Scale: {scale:F4}\n" +
                $"  * Safety Factor: {safetyFactor:F4}\n" +
                "- Scaling Strategy: Adaptive Minimum with Safety Margin");


            // The page comes from printDoc; graphics gives only the resolution shown above.
            return (widthScale, heightScale, scale);
        }
    }
}
