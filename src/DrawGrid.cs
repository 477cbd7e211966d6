using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using ZXing;
using ZXing.Common;

namespace LabelDesigner
{
    // Clase para manejar el dibujo de etiquetas en formato grid
    class DrawGrid
    {
        // Método helper para tracking de límites de contenido dibujado
        private static void TrackContentBounds(Rectangle bounds)
        {
            // Zero or negative sizes are ignored, so a collapsed element never widens the recorded
            // printable area.
            if (bounds.Width > 0 && bounds.Height > 0)
            {
                // The first real rectangle seeds the union, because a union with an empty
                // rectangle at the origin would stretch the area back to the origin.
                if (Grid.ContentBounds.IsEmpty)
                {
                    Grid.ContentBounds = bounds;
                }
                else
                {
                    // Expandir límites para incluir el nuevo elemento
                    int minX = Math.Min(Grid.ContentBounds.Left, bounds.Left);
                    int minY = Math.Min(Grid.ContentBounds.Top, bounds.Top);
                    int maxX = Math.Max(Grid.ContentBounds.Right, bounds.Right);
                    int maxY = Math.Max(Grid.ContentBounds.Bottom, bounds.Bottom);

                    // Union of both rectangles, e.g. (10,10,20,20) and (40,5,10,10) give
                    // (10,5,40,25).
                    Grid.ContentBounds = new Rectangle(minX, minY, maxX - minX, maxY - minY);
                }
            }
        }

        // Colores para cada nivel de profundidad (máximo 6 niveles)
        private static Dictionary<int, Color> DepthColors = new Dictionary<int, Color>
        {
            { 0, Color.Black },
            { 1, Color.DarkBlue },
            { 2, Color.DarkGreen },
            { 3, Color.DarkGray },
            { 4, Color.DarkMagenta },
            { 5, Color.SaddleBrown }
        };

        // Dibuja un elemento del layout con estilos de caja (border, padding)
        public static void DrawElement(Graphics g, LayoutElement element, Rectangle bounds, int depth)
        {
            // Guardar el estado actual del contexto gráfico
            GraphicsState originalState = g.Save();

            // The finally block restores the saved Graphics state on every exit, including the
            // early return after a grid and any exception thrown by a child.
            try
            {
                // Configurar modo de alta calidad para líneas y texto
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // These quality settings are undone by the Restore in the finally block, so they
                // never leak into the parent or sibling elements.
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                // Área total del elemento (incluyendo borde)
                Rectangle outerRectangle = bounds;

                // Dibujar borde del elemento
                BorderInfo borderInfo = BorderInfo.FromElement(element);

                // Si no hay borde definido y estamos en modo debug, usar un borde según profundidad
                if (Program.ShowDebugVisuals && borderInfo.Top == null && borderInfo.Right == null && borderInfo.Bottom == null && borderInfo.Left == null)
                {
                    // Depths 0 to 5 get their own colour; any deeper level is outlined in gray.
                    using (Pen debugPen = new Pen(
                        DepthColors.ContainsKey(depth) ? DepthColors[depth] : Color.Gray
                    ))
                    {
                        // Configurar línea con alta precisión
                        debugPen.Alignment = PenAlignment.Center;
                        debugPen.DashStyle = DashStyle.Solid;
                        debugPen.StartCap = System.Drawing.Drawing2D.LineCap.Flat;
                        debugPen.EndCap = System.Drawing.Drawing2D.LineCap.Flat;
                        debugPen.Width = 1.0f;

                        g.DrawRectangle(debugPen, outerRectangle);
                    }
                }

                // Configurar y dibujar bordes con alta precisión
                if (borderInfo.Top != null && borderInfo.Top.IsVisible)
                {
                    // Pens come from CacheGrid and are not disposed here.
                    Pen topPen = CacheGrid.GetCachedPen(borderInfo.Top);
                    // Right and Bottom are one past the last pixel, so the "- 1" keeps each edge
                    // inside the element's bounds.
                    g.DrawLine(topPen, outerRectangle.Left, outerRectangle.Top, outerRectangle.Right - 1, outerRectangle.Top);
                }

                if (borderInfo.Right != null && borderInfo.Right.IsVisible)
                {
                    Pen rightPen = CacheGrid.GetCachedPen(borderInfo.Right);
                    // Right, bottom and left edges share corner pixels with the top edge, so all
                    // four lines stay within the bounds.
                    g.DrawLine(rightPen, outerRectangle.Right - 1, outerRectangle.Top, outerRectangle.Right - 1, outerRectangle.Bottom - 1);
                }

                if (borderInfo.Bottom != null && borderInfo.Bottom.IsVisible)
                {
                    Pen bottomPen = CacheGrid.GetCachedPen(borderInfo.Bottom);
                    g.DrawLine(bottomPen, outerRectangle.Left, outerRectangle.Bottom - 1, outerRectangle.Right - 1, outerRectangle.Bottom - 1);
                }

                if (borderInfo.Left != null && borderInfo.Left.IsVisible)
                {
                    Pen leftPen = CacheGrid.GetCachedPen(borderInfo.Left);
                    g.DrawLine(leftPen, outerRectangle.Left, outerRectangle.Top, outerRectangle.Left, outerRectangle.Bottom - 1);
                }

                // Procesar el contenido del elemento si existe
                if (!string.IsNullOrEmpty(element.Content))
                {
                    // Aplicar padding al área de contenido
                    Rectangle innerRectangle = new Rectangle(
                        outerRectangle.X + element.PaddingLeft,
                        outerRectangle.Y + element.PaddingTop,
                        outerRectangle.Width - element.PaddingLeft - element.PaddingRight,
                        outerRectangle.Height - element.PaddingTop - element.PaddingBottom
                    );

                    // Each branch sets this flag once it has drawn something, even an error
                    // placeholder, so the later branches do not draw the same content again.
                    bool contentDrawn = false;

                    // Si es una URL de imagen
                    if (element.Content.StartsWith("http"))
                    {
                        // This extension check is case-sensitive and reads the end of the full
                        // string, so a URL ending in ".PNG" or carrying a query string is not
                        // drawn as an image and falls through to the barcode or text branches.
                        if (element.Content.EndsWith(".png") || element.Content.EndsWith(".jpg") || element.Content.EndsWith(".jpeg") || element.Content.EndsWith(".gif"))
                        {
                            try
                            {
                                // Validar URL antes de descargar
                                if (!SafeOperations.IsValidImageUrl(element.Content))
                                {
                                    // Thrown so that an invalid URL takes the same placeholder
                                    // path as a failed download.
                                    throw new ArgumentException("URL de imagen no válida");
                                }

                                // The downloaded image is disposed when this block ends.
                                using (var image = SafeOperations.DownloadImageSafely(element.Content))
                                {
                                    if (image == null)
                                    {
                                        // DownloadImageSafely returns null instead of throwing, so
                                        // a null result is turned into an exception to reach the
                                        // placeholder.
                                        throw new Exception("No se pudo descargar la imagen");
                                    }

                                    // Configurar interpolación de alta calidad para la imagen
                                    var originalInterpolation = g.InterpolationMode;
                                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                                    // Calcular dimensiones para dibujar la imagen manteniendo proporción con redondeo hacia abajo
                                    float scale = Math.Min(
                                        (float)innerRectangle.Width / image.Width,
                                        (float)innerRectangle.Height / image.Height
                                    );

                                    // Flooring keeps the drawn image inside the padded area, e.g.
                                    // a 300x100 image in a 200x80 area gives scale 0.667 and a
                                    // 200x66 image.
                                    int width = (int)Math.Floor(image.Width * scale);
                                    int height = (int)Math.Floor(image.Height * scale);

                                    // Centrar la imagen
                                    int x = innerRectangle.X + (innerRectangle.Width - width) / 2;
                                    // Centres on the axis with spare room; for the 200x66 example
                                    // in a 200x80 area, y moves down by 7.
                                    int y = innerRectangle.Y + (innerRectangle.Height - height) / 2;

                                    // Dibujar la imagen ajustada
                                    g.DrawImage(image, new Rectangle(x, y, width, height));

                                    // Para imágenes HTTP, también necesitamos tracking
                                    if (!string.IsNullOrEmpty(element.Content.Trim()))
                                    {
                                        var imageBounds = new Rectangle(x, y, width, height);
                                        TrackContentBounds(imageBounds);

                                        // Si es un código de barras, extender tracking para texto y padding
                                        if (element.Name.ToLower().Contains("barcode") || (element.Content.StartsWith("*") && element.Content.EndsWith("*")))
                                        {
                                            // The 15 extra pixels below the image reserve tracked
                                            // room for a barcode caption.
                                            TrackContentBounds(new Rectangle(imageBounds.X, imageBounds.Y, imageBounds.Width, imageBounds.Height + Constants.Rendering.BARCODE_PADDING));
                                        }
                                    }

                                    // Restaurar interpolación original
                                    g.InterpolationMode = originalInterpolation;
                                }
                                // Also reached if the image is drawn but tracking throws, because
                                // the catch below sets the same flag.
                                contentDrawn = true;
                            }
                            catch (Exception ex)
                            {
                                // On any failure a red placeholder is drawn instead of leaving the
                                // area blank.
                                Logger.Error("IMAGE_LOAD_ERROR", $"Error al cargar imagen: {ex.Message}");

                                // Si falla la carga de la imagen, mostrar un placeholder con texto
                                var sf = CacheGrid.GetCachedStringFormat("center", "middle");
                                var errorFont = CacheGrid.GetCachedFont("Arial", 8, "Regular");
                                var errorBrush = CacheGrid.GetCachedBrush(Color.Red);
                                g.DrawString("Error: Imagen", errorFont, errorBrush, innerRectangle, sf);
                                // Marking the content as drawn stops an image URL that failed from
                                // being rendered again as a barcode or as text.
                                contentDrawn = true;
                            }
                        }
                    }

                    // Si el elemento es un código de barras (contiene "barcode" en su nombre o empieza con *)
                    if (!contentDrawn && (element.Name.ToLower().Contains("barcode") || (element.Content.StartsWith("*") && element.Content.EndsWith("*"))))
                    {
                        // Barcode content is either a name containing "barcode" (any case) or text
                        // wrapped in asterisks.
                        try
                        {
                            // Detectar códigos con guiones que necesitan estrategias de renderizado especiales
                            bool hasHyphens = element.Content.Contains("-");

                            // Comprobar guiones múltiples
                            bool hasMultipleHyphens = hasHyphens && element.Content.Split('-').Length > 2;

                            // Caso extremo para códigos con muchos guiones o textos muy largos
                            bool isExtremeCase = hasHyphens && (element.Content.Split('-').Length >= Constants.Barcode.MIN_EXTREME_SEGMENTS || element.Content.Length > Constants.Barcode.MAX_COMPLEX_BARCODE_LENGTH);

                            // Ajustar dimensiones para renderizado perfecto
                            int width, height;
                            // Five or more dash-separated segments (four hyphens), or more than 30
                            // characters with any hyphen, shrink the target to 98%; e.g. a 300x100
                            // area asks for 294x98.
                            if (isExtremeCase)
                            {
                                Logger.Debug("BARCODE_RENDER_EXTREME", $"Aplicando ajustes extremos de renderizado para: '{element.Content}'");

                                // Reducir ligeramente para garantizar que quepa completamente en el contenedor
                                width = (int)(innerRectangle.Width * Constants.Barcode.EXTREME_CASE_RENDER_WIDTH);
                                height = (int)(innerRectangle.Height * Constants.Barcode.EXTREME_CASE_RENDER_HEIGHT);
                            }
                            else if (hasMultipleHyphens && System.Text.RegularExpressions.Regex.IsMatch(element.Content, @"\d+(?:-\d+)+"))
                            {
                                // This case needs at least three dash-separated segments and a run
                                // of digits joined by hyphens, and asks for 95% of the area.
                                Logger.Debug("BARCODE_MULTI_HYPHEN", $"Optimizando código multi-guión para escáneres D1/D2: '{element.Content}'");

                                // Tamaño muy cercano al contenedor para escáneres de alta sensibilidad
                                width = (int)(innerRectangle.Width * Constants.Barcode.COMPLEX_CASE_RENDER_WIDTH);
                                height = (int)(innerRectangle.Height * Constants.Barcode.COMPLEX_CASE_RENDER_HEIGHT);
                            }
                            else
                            {
                                width = innerRectangle.Width;
                                height = innerRectangle.Height;
                            }

                            // The generated bitmap may differ in size from the requested size, so
                            // centring below uses the bitmap's actual size.
                            using (Bitmap barcodeImage = BarcodeGenerator.GenerateBarcode(element.Content, width, height).Image)
                            {
                                // Centrar el código de barras con precisión
                                int x = innerRectangle.X + (innerRectangle.Width - barcodeImage.Width) / 2;
                                // When the bitmap is larger than the area, the offset goes
                                // negative and the barcode spreads past the padding.
                                int y = innerRectangle.Y + (innerRectangle.Height - barcodeImage.Height) / 2;

                                // Configurar alta calidad para la imagen del código de barras
                                var originalInterpolation = g.InterpolationMode;
                                var originalSmoothing = g.SmoothingMode;
                                var originalPixelOffset = g.PixelOffsetMode;
                                var originalCompositingQuality = g.CompositingQuality;
                                // The current settings are saved so they can be restored after
                                // drawing, in addition to the outer Restore.
                                var originalTextRendering = g.TextRenderingHint;

                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                g.CompositingQuality = CompositingQuality.HighQuality;

                                // Configurar rendering de texto específico para códigos con guiones
                                if (hasHyphens)
                                {
                                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                                    // Ajustes específicos para códigos extremos
                                    if (isExtremeCase)
                                    {
                                        // Usar antialiasing para los códigos de barras extremos
                                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                                    }
                                }

                                // Ajustar dimensiones específicamente para códigos complejos
                                if (isExtremeCase)
                                {
                                    // Reducir muy ligeramente la imagen si es necesario para mantenerla dentro del contenedor
                                    int adjustedWidth = Math.Min(barcodeImage.Width, innerRectangle.Width - 4);
                                    // The 4-pixel inset (2 per side) is applied only to extreme
                                    // cases; the image is scaled down into the inset size, not
                                    // cropped.
                                    int adjustedHeight = Math.Min(barcodeImage.Height, innerRectangle.Height - 4);

                                    // Si se ajustaron las dimensiones, también ajustar la posición para centrar
                                    if (adjustedWidth < barcodeImage.Width || adjustedHeight < barcodeImage.Height)
                                    {
                                        Logger.Debug("BARCODE_DIMENSION_ADJUST", $"Ajustando dimensiones para mantener dentro del contenedor: {barcodeImage.Width}x{barcodeImage.Height} -> {adjustedWidth}x{adjustedHeight}");
                                    }

                                    int adjustedX = innerRectangle.X + (innerRectangle.Width - adjustedWidth) / 2;
                                    // Centres the clamped size, e.g. a 300-wide area with a
                                    // 296-wide result starts 2 pixels in.
                                    int adjustedY = innerRectangle.Y + (innerRectangle.Height - adjustedHeight) / 2;

                                    g.DrawImage(barcodeImage, new Rectangle(adjustedX, adjustedY, adjustedWidth, adjustedHeight));

                                    // Tracking de límites para códigos de barras (caso extremo ajustado)
                                    TrackContentBounds(new Rectangle(adjustedX, adjustedY, adjustedWidth, adjustedHeight));
                                }
                                else
                                {
                                    // Dibujar el código de barras normalmente para otros casos
                                    g.DrawImage(barcodeImage, new Rectangle(x, y, barcodeImage.Width, barcodeImage.Height));

                                    // Tracking de límites para códigos de barras normales
                                    TrackContentBounds(new Rectangle(x, y, barcodeImage.Width, barcodeImage.Height));
                                }

                                // Restaurar configuraciones originales
                                g.InterpolationMode = originalInterpolation;
                                g.SmoothingMode = originalSmoothing;
                                g.PixelOffsetMode = originalPixelOffset;
                                g.CompositingQuality = originalCompositingQuality;
                                g.TextRenderingHint = originalTextRendering;
                            }
                            contentDrawn = true;
                        }
                        catch (Exception ex)
                        {
                            // When generation fails, the raw content is drawn in red so the value
                            // stays readable on the label.
                            Logger.Error("BARCODE_GENERATE_ERROR", $"Error al generar código de barras: {ex.Message}");

                            // Si falla la generación del código de barras, mostrar el texto
                            var sf = CacheGrid.GetCachedStringFormat("center", "middle");
                            var errorFont = CacheGrid.GetCachedFont("Arial", 8, "Regular");
                            var errorBrush = CacheGrid.GetCachedBrush(Color.Red);
                            g.DrawString(element.Content, errorFont, errorBrush, innerRectangle, sf);
                            contentDrawn = true;
                        }
                    }

                    // Dibujar texto normal
                    if (!contentDrawn)
                    {
                        // This text branch runs only when neither the image branch nor the barcode
                        // branch drew anything.
                        var format = CacheGrid.GetCachedStringFormat(element.TextAlign, element.TextVerticalAlign);
                        string fontFamily = element.FontFamily ?? "Arial";
                        float fontSize = element.FontSize ?? 10;
                        string fontStyleName = element.FontStyle ?? "Bold";
                        // ColorTranslator.FromHtml accepts named colours as well as hex, so the
                        // default "Black" resolves.
                        var brush = CacheGrid.GetCachedBrush(ColorTranslator.FromHtml(element.FontColor ?? "Black"));
                        var font = CacheGrid.GetCachedFont(fontFamily, fontSize, fontStyleName);

                        // Modo auto-ajustar texto solo para elementos texto
                        SizeF textSize = g.MeasureString(element.Content, font, innerRectangle.Width, format);

                        const float MIN_FONT_SIZE = 8f;
                        float currentSize = fontSize;
                        float sizeStep = 0.5f;

                        // The font steps down 0.5 points at a time until the text fits or reaches
                        // 8 points, e.g. 10, 9.5, 9 and so on; text that still overflows at 8
                        // points is drawn at 8 anyway.
                        while (currentSize > MIN_FONT_SIZE)
                        {
                            // Each try takes the font with the element's style from the cache, so no
                            // font is left undisposed per render.
                            font = CacheGrid.GetCachedFont(fontFamily, currentSize, fontStyleName);
                            textSize = g.MeasureString(element.Content, font, innerRectangle.Width, format);
                            if (textSize.Height <= innerRectangle.Height && textSize.Width <= innerRectangle.Width)
                                break;
                            currentSize -= sizeStep;
                        }

                        // Dibujar el texto con el tamaño final
                        g.DrawString(element.Content, font, brush, innerRectangle, format);
                    }
                }

                // GRID: si tiene rows y columns, renderizar como tabla
                if (element.Rows != null && element.Columns != null && element.Children.Count > 0)
                {
                    // A grid container draws only its grid cells and returns, skipping the
                    // orientation layout below; the finally block still restores the state.
                    DrawGridElements(g, element, bounds, depth);
                    return;
                }

                // Procesar hijos según la orientación con soporte para alineación
                if (element.Children != null && element.Children.Count > 0)
                {
                    // Any orientation other than "vertical", including null, lays the children out
                    // horizontally.
                    bool isHorizontal = element.Orientation?.ToLower() != "vertical";
                    string alignment = (element.Align ?? "left").ToLower();

                    if (isHorizontal)
                    {
                        // CÁLCULO DE ANCHO TOTAL USADO POR LOS HIJOS
                        double totalWidthPercent = 0;
                        foreach (var child in element.Children)
                        {
                            totalWidthPercent += child.WidthPercent;
                        }

                        // Ancho total que ocuparán los hijos
                        int totalContentWidth = (int)(bounds.Width * Math.Min(totalWidthPercent, 1.0));

                        // POSICIÓN INICIAL SEGÚN ALINEACIÓN
                        int startX = bounds.X;
                        if (alignment == "center")
                        {
                            startX = bounds.X + (bounds.Width - totalContentWidth) / 2;
                        }
                        else if (alignment == "right")
                        {
                            // Right alignment pushes the block flush against the right edge.
                            startX = bounds.X + (bounds.Width - totalContentWidth);
                        }

                        int currentX = startX;
                        // PROCESAMIENTO DE HIJOS HORIZONTALES
                        foreach (var child in element.Children)
                        {
                            // Calcular tamaño original
                            int originalWidth = (int)(bounds.Width * child.WidthPercent);
                            int originalHeight = (int)(bounds.Height * child.HeightPercent);

                            Rectangle childBounds = new Rectangle(
                                currentX,
                                bounds.Y,
                                originalWidth,
                                originalHeight
                            );

                            // Avanzar a la siguiente posición
                            currentX += originalWidth;

                            DrawElement(g, child, childBounds, depth + 1);
                        }
                    }
                    else // Vertical
                    {
                        // CÁLCULO DE ALTO TOTAL USADO POR LOS HIJOS
                        double totalHeightPercent = 0;
                        // In vertical mode, heights are summed the same way as widths.
                        foreach (var child in element.Children)
                        {
                            totalHeightPercent += child.HeightPercent;
                        }

                        // Alto total que ocuparán los hijos
                        int totalContentHeight = (int)(bounds.Height * Math.Min(totalHeightPercent, 1.0));

                        // POSICIÓN INICIAL SEGÚN ALINEACIÓN
                        int startY = bounds.Y;
                        if (alignment == "center")
                        {
                            startY = bounds.Y + (bounds.Height - totalContentHeight) / 2;
                        }
                        else if (alignment == "right")
                        {
                            // In vertical mode, "right" places the children at the bottom.
                            startY = bounds.Y + (bounds.Height - totalContentHeight);
                        }

                        // PROCESAMIENTO DE HIJOS VERTICALES
                        int currentY = startY;
                        foreach (var child in element.Children)
                        {
                            // Calcular tamaño original
                            int originalWidth = (int)(bounds.Width * child.WidthPercent);
                            int originalHeight = (int)(bounds.Height * child.HeightPercent);

                            Rectangle childBounds = new Rectangle(
                                bounds.X,
                                currentY,
                                originalWidth,
                                originalHeight
                            );

                            // Avanzar a la siguiente posición
                            currentY += originalHeight;

                            DrawElement(g, child, childBounds, depth + 1);
                        }
                    }
                }
            }
            finally
            {
                // Restaurar el estado original del contexto gráfico
                g.Restore(originalState);
            }
        }

        // Dibuja los elementos hijos en modo grid (filas y columnas) a partir de la definición de un contenedor.
        public static void DrawGridElements(Graphics g, LayoutElement container, Rectangle bounds, int depth)
        {
            // Both Rows and Columns must be set and non-zero; a zero value makes the division
            // below throw.
            int numRows = container.Rows.Value;
            int numCols = container.Columns.Value;
            int cellWidth = bounds.Width / numCols;
            // Integer division leaves the remainder unused at the right and bottom, e.g. a width
            // of 100 over 3 columns gives 33-pixel cells with 1 pixel left over.
            int cellHeight = bounds.Height / numRows;

            // Dibujar líneas divisorias solo en debug
            if (Program.ShowDebugVisuals && (numRows > 1 || numCols > 1))
            {
                using (var gridLinePen = new Pen(Color.LightGray, 1.0f))
                {
                    gridLinePen.DashStyle = DashStyle.Dot;
                    gridLinePen.Alignment = PenAlignment.Center;

                    // Configurar líneas con alta precisión
                    var originalSmoothing = g.SmoothingMode;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // Only interior dividers are drawn, so n rows give n-1 lines.
                    for (int i = 1; i < numRows; i++)
                    {
                        int y = bounds.Y + i * cellHeight;
                        g.DrawLine(gridLinePen, bounds.X, y, bounds.X + bounds.Width, y);
                    }
                    for (int i = 1; i < numCols; i++)
                    {
                        int x = bounds.X + i * cellWidth;
                        g.DrawLine(gridLinePen, x, bounds.Y, x, bounds.Y + bounds.Height);
                    }

                    // Restaurar configuración original
                    g.SmoothingMode = originalSmoothing;
                }
            }

            // Usar lista temporal en lugar de asignar directamente Bounds
            var elementBounds = new List<(LayoutElement element, Rectangle bounds)>();

            foreach (var child in container.Children)
            {
                // Children without both Row and Column are skipped.
                if (child.Row.HasValue && child.Column.HasValue)
                {
                    int r = child.Row.Value;
                    int c = child.Column.Value;
                    int rowSpan = child.RowSpan ?? 1;
                    int colSpan = child.ColSpan ?? 1;

                    // Cells past the last row or column are dropped; negative indexes are not
                    // checked.
                    if (r < numRows && c < numCols)
                    {
                        rowSpan = Math.Min(rowSpan, numRows - r);
                        // A span is clipped to the grid edge, e.g. column 2 with span 3 in 4
                        // columns becomes span 2.
                        colSpan = Math.Min(colSpan, numCols - c);

                        Rectangle cellRect = new Rectangle(
                            bounds.X + c * cellWidth,
                            bounds.Y + r * cellHeight,
                            cellWidth * colSpan,
                            cellHeight * rowSpan
                        );

                        // Cell rectangles are collected before any drawing, so layout is finished
                        // before the children render.
                        elementBounds.Add((child, cellRect));
                    }
                }
            }

            // Dibujar usando bounds temporales
            foreach (var (element, cellBounds) in elementBounds)
            {
                // Pasar bounds por parámetro en lugar de usar element.Bounds
                DrawElement(g, element, cellBounds, depth + 1);
            }
        }
    }
}
