using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using Newtonsoft.Json;

namespace LabelDesigner
{
    /// <summary>
    /// This class turns a filled label JSON into a PrintDocument on the default printer. It either
    /// sends the document to print or opens a preview.
    /// </summary>
    public class ProccessPage
    {
        // Predefined constant jsonSettings to avoid reinitialization.
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        /// <summary>
        /// Procesa un JSON de diseño de etiqueta y lo imprime o muestra una vista previa
        /// </summary>
        public static bool ProcessPage(string text, bool ShowDebugVisuals, bool PrintDirectly, 
            Dictionary<string, string> UserData, int MarginTop = 0, int MarginBottom = 0, int MarginLeft = 0, 
            int MarginRight = 0, bool AutoDetectMargins = true)
        {
            try
            {
                // Deserializar el JSON recibido usando la configuración predefinida
                var layout = JsonConvert.DeserializeObject<LayoutElement>(text, jsonSettings);

                // Crear un nuevo objeto de impresión
                PrintDocument pd = new PrintDocument();
                
                // Si está activada la detección automática de márgenes, obtenerlos de la impresora directamente
                if (AutoDetectMargins)
                {
                    // Detected values replace any margins passed in. The caller's manual margins
                    // count only when AutoDetectMargins is false.
                    Printer.DetectPrinterMargins(pd, out MarginLeft, out MarginRight, out MarginTop, out MarginBottom);
                }
                
                // Preparar la configuración del documento
                // The paper size comes from the default printer's settings. The same width and
                // height are passed to the preview below.
                PaperSize paperSize = pd.DefaultPageSettings.PaperSize;
                pd.DefaultPageSettings.PaperSize = paperSize;
                // The Margins constructor takes left, right, top, bottom in that order, which
                // differs from the parameter order of this method. System.Drawing.Printing
                // measures Margins in hundredths of an inch.
                pd.DefaultPageSettings.Margins = new Margins(MarginLeft, MarginRight, MarginTop, MarginBottom);
                
                pd.DefaultPageSettings.Landscape = false;
                
                // Definir el manejador del evento PrintPage
                PrintPageEventHandler printPageHandler = (sender, e) => 
                {
                    // Renderizar el layout usando el manejador común; e.Graphics pertenece al
                    // controlador de impresión, que lo sigue usando después, así que no se libera aquí
                    Graphics g = e.Graphics;

                    // Configurar g para máxima calidad
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                    // Renderizar con calidad alta directamente
                    LabelUtils.RenderLayoutToGraphics(g, layout, e.PageBounds.Width, e.PageBounds.Height);
                };
                
                // Asociar el manejador de eventos
                pd.PrintPage += printPageHandler;
                
                // Enviar la impresión o mostrar vista previa
                if (PrintDirectly)
                {
                    pd.Print();
                }
                else
                {
                    LabelUtils.ShowCustomLabelPreview(layout, paperSize.Width, paperSize.Height, 
                        (pd.DefaultPageSettings.PrinterResolution.X + pd.DefaultPageSettings.PrinterResolution.Y) / 2, pd);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, from deserialization, printer access or preview, is logged and
                // returned as false. It is not thrown to the caller.
                Logger.Error("PROCESSING_FAILED", $"[ERROR] [PROCESSING_FAILED] {ex.Message}");
                return false;
            }
        }
        
        // Método para calcular dimensiones óptimas conservando la relación de aspecto
        private static Rectangle CalculateOptimalLayoutBounds(Rectangle originalBounds, Rectangle pageBounds)
        {
            // Calcular la escala necesaria para ajustar la página
            float scaleX = (float)pageBounds.Width / originalBounds.Width;
            // Whichever axis needs the smaller scale sets the scale for both, which keeps the
            // aspect ratio.
            float scaleY = (float)pageBounds.Height / originalBounds.Height;
            
            // Usar la menor escala para mantener proporciones
            float scale = Math.Min(scaleX, scaleY) * 0.95f; // 95% para dejar margen de seguridad
            
            // Calcular nuevas dimensiones
            int newWidth = (int)(originalBounds.Width * scale);
            int newHeight = (int)(originalBounds.Height * scale);
            
            // Centrar en la página
            int xOffset = (pageBounds.Width - newWidth) / 2;
            // The same example centres with offsets (800-760)/2 = 20 and (800-380)/2 = 210. A zero
            // layout width or height gives an infinite scale.
            int yOffset = (pageBounds.Height - newHeight) / 2;
            
            return new Rectangle(
                pageBounds.X + xOffset,
                pageBounds.Y + yOffset,
                newWidth,
                newHeight
            );
        }
    }
}
