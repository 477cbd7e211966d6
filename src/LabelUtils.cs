/*
 * Loads, previews and renders label layouts whose top-level LayoutElement children are stacked top
 * to bottom as full-width bands. LoadJsonTemplate picks one of two template files from the CEDIBLE
 * entry in the user data. It seeds a working file in a local template folder from any copy found
 * on disk, then downloads a fresh copy over it. If the download fails it falls back to a dual
 * template or older local files, then returns the JSON text. ShowCustomLabelPreview opens a modal
 * window whose paint handler lays out the bands, passes each to DrawGrid.DrawElement, and offers
 * zoom, area-highlight and print controls; RenderLayoutToGraphics does the same band layout on any
 * Graphics without the preview's height adjustments.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using ZXing.Common;

namespace LabelDesigner
{
    /// <summary>
    /// Only static methods and no fields; the state they share lives outside the class, in Logger,
    /// DrawGrid and the Grid cache that the preview clears when it closes.
    /// </summary>
    public class LabelUtils
    {
        /// <summary>
        /// Shows a modal preview of layout drawn at width by height pixels and blocks until it
        /// closes; dpi and the layout's centimetre size appear only in the caption text. printDoc
        /// must be ready to print, because the Print button calls its Print method directly.
        /// </summary>
        public static void ShowCustomLabelPreview(LayoutElement layout, int width, int height, int dpi, PrintDocument printDoc)
        {
            Logger.Info("PREVIEW_START", "Mostrando visualizador personalizado de etiquetas...");
            
            // The using disposes the form and all controls added to it once ShowDialog returns,
            // because closing a modal form hides it without disposing it.
            using (Form previewForm = new Form())
            {
                previewForm.Text = "Vista previa de etiqueta";
                previewForm.StartPosition = FormStartPosition.CenterScreen;
                previewForm.AutoScroll = true;
                previewForm.BackColor = Color.LightGray;
                // The extra 120 by 160 pixels leave room for the 40-pixel margins, the caption
                // label and the 40-pixel control strip; e.g. a 400x300 label gives a 520x460
                // window that cannot be shrunk below that size.
                previewForm.MinimumSize = new Size(width + 120, height + 160);
                previewForm.Size = new Size(width + 120, height + 160);
                
                // Captured by the zoom, fit and paint handlers: the paint handler scales drawing
                // by it while the handlers resize the panel to match, so both must always change
                // together.
                float zoomFactor = 1.0f;
                
                Panel labelPanel = new Panel();
                labelPanel.BackColor = Color.White;
                labelPanel.Size = new Size(width, height);
                // Provisional position only; it is recomputed to centre the panel after the panel
                // has been added to the form.
                labelPanel.Location = new Point(40, 40);
                labelPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
                labelPanel.AutoScroll = false;
                
                Label infoLabel = new Label();
                infoLabel.Text = $"Dimensiones: {layout.WidthCm}cm x {layout.HeightCm}cm ({width}x{height}px @ {dpi}DPI)";
                infoLabel.AutoSize = true;
                infoLabel.Location = new Point(40, 10);
                infoLabel.Font = new Font("Arial", 9);
                previewForm.Controls.Add(infoLabel);
                
                Panel controlPanel = new Panel();
                controlPanel.Dock = DockStyle.Bottom;
                controlPanel.Height = 40;
                controlPanel.BackColor = Color.WhiteSmoke;
                previewForm.Controls.Add(controlPanel);
                
                Button printButton = new Button();
                printButton.Text = "Imprimir";
                printButton.Location = new Point(10, 8);
                printButton.Size = new Size(80, 25);
                // Closes the preview and prints through the caller's document, so the page comes
                // from whatever that document draws, not from this panel.
                printButton.Click += (sender, e) => {
                    previewForm.Close();
                    printDoc.Print();
                };
                controlPanel.Controls.Add(printButton);
                
                Label zoomLabel = new Label();
                zoomLabel.Text = "Zoom:";
                zoomLabel.Location = new Point(100, 12);
                zoomLabel.AutoSize = true;
                controlPanel.Controls.Add(zoomLabel);
                
                ComboBox zoomCombo = new ComboBox();
                zoomCombo.Location = new Point(140, 8);
                zoomCombo.Size = new Size(80, 25);
                zoomCombo.DropDownStyle = ComboBoxStyle.DropDownList;
                zoomCombo.Items.AddRange(new object[] { "50%", "75%", "100%", "125%", "150%", "200%" });
                // Index 2 is "100%", matching the initial zoomFactor of 1.0; it is set before the
                // handler is attached, so it triggers no resize.
                zoomCombo.SelectedIndex = 2;
                zoomCombo.SelectedIndexChanged += (sender, e) => {
                    // Strips the trailing percent sign and parses the rest, e.g. "150%" gives 150
                    // and a factor of 1.5, so a 400x300 label panel becomes 600x450 and is
                    // repainted at that scale.
                    if (float.TryParse(zoomCombo.SelectedItem.ToString().TrimEnd('%'), out float percent))
                    {
                        zoomFactor = percent / 100.0f;
                        labelPanel.Size = new Size((int)(width * zoomFactor), (int)(height * zoomFactor));
                        labelPanel.Invalidate();
                    }
                };
                controlPanel.Controls.Add(zoomCombo);
                
                Button fitButton = new Button();
                fitButton.Text = "Ajustar";
                fitButton.Location = new Point(230, 8);
                fitButton.Size = new Size(80, 25);
                fitButton.Click += (sender, e) => {
                    // Fit scale is the client space left after 80 pixels of width and 120 of
                    // height for margins and controls, divided by the label size. The smaller
                    // ratio keeps the whole label visible and 0.95 leaves a border. E.g. a 600x500
                    // client area and a 400x300 label give min(1.3, 1.267) * 0.95 ≈ 1.20.
                    float fitWidth = (previewForm.ClientSize.Width - 80) / (float)width;
                    float fitHeight = (previewForm.ClientSize.Height - 120) / (float)height;
                    zoomFactor = Math.Min(fitWidth, fitHeight) * 0.95f;
                    labelPanel.Size = new Size((int)(width * zoomFactor), (int)(height * zoomFactor));
                    labelPanel.Invalidate();
                    zoomCombo.Text = $"{(int)(zoomFactor * 100)}%";
                };
                controlPanel.Controls.Add(fitButton);
                
                CheckBox showAreasCheck = new CheckBox();
                showAreasCheck.Text = "Mostrar áreas";
                showAreasCheck.Location = new Point(320, 10);
                showAreasCheck.AutoSize = true;
                // Only forces a repaint; the paint handler reads Checked each time it draws.
                showAreasCheck.CheckedChanged += (sender, e) => labelPanel.Invalidate();
                controlPanel.Controls.Add(showAreasCheck);
                
                // Recomputes the whole band layout on every repaint, so zooming, toggling areas or
                // resizing needs only Invalidate. Drawing uses unscaled label pixels.
                labelPanel.Paint += (sender, e) => {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // Applies the zoom to everything drawn after it, so bounds and section
                    // rectangles below stay in 100% label coordinates.
                    e.Graphics.ScaleTransform(zoomFactor, zoomFactor);
                    
                    Rectangle bounds = new Rectangle(0, 0, width, height);
                    e.Graphics.DrawRectangle(Pens.LightGray, bounds);
                    
                    // Reset on each paint; it sums the final band heights for the caption.
                    int totalHeight = 0;
                    if (layout.Children != null && layout.Children.Count > 0)
                    {
                        int yPos = bounds.Y;
                        
                        foreach (var child in layout.Children)
                        {
                            // Starting height is the child's share of the full label height,
                            // truncated to an int; e.g. HeightPercent 0.25 on a 300-pixel label
                            // gives 75.
                            int sectionHeight = (int)(bounds.Height * child.HeightPercent);
                            
                            // Section kind is chosen by a lower-cased substring of the name. A
                            // name containing both "barcode" and "notes" enters both branches
                            // below, and the notes cap then applies to the fixed barcode height.
                            bool isBarCodeSection = child.Name.ToLower().Contains("barcode");
                            bool isObservacionesSection = child.Name.ToLower().Contains("observaciones") || 
                                                          child.Name.ToLower().Contains("notes");
                            
                            if (isBarCodeSection)
                            {
                                bool hasMultipleCodes = false;
                                // Counts as multiple codes only with more than one child and at
                                // least one whose name contains "ced" in any case. A single child
                                // never counts, even if it is named that way.
                                if (child.Children != null && child.Children.Count > 1)
                                {
                                    foreach (var code in child.Children)
                                    {
                                        if (code.Name != null && code.Name.ToLower().Contains("ced"))
                                        {
                                            hasMultipleCodes = true;
                                            break;
                                        }
                                    }
                                }
                                
                                // Barcode bands ignore HeightPercent and take a fixed 160 pixels
                                // when a "ced" child exists, or 80 otherwise, in unscaled label
                                // pixels.
                                sectionHeight = hasMultipleCodes ? 160 : 80;
                                
                                Logger.Debug("BARCODE_SECTION_ADJUSTED", $"Sección de códigos de barras ajustada a {sectionHeight}px de altura (múltiples códigos: {hasMultipleCodes})");
                            }
                            
                            // A notes band whose children all have blank Content is capped at 30
                            // pixels; with any content it keeps its percentage height. E.g. an
                            // empty 90-pixel share shrinks to 30, while an empty 20-pixel share
                            // stays 20.
                            if (isObservacionesSection)
                            {
                                bool hasObservaciones = false;
                                foreach (var child2 in child.Children)
                                {
                                    if (!string.IsNullOrWhiteSpace(child2.Content))
                                    {
                                        hasObservaciones = true;
                                        break;
                                    }
                                }
                                
                                if (!hasObservaciones)
                                {
                                    sectionHeight = Math.Min(sectionHeight, 30);
                                }
                            }
                            
                            // yPos grows by each band's final height, so the fixed and capped
                            // heights above shift every later band up or down.
                            Rectangle sectionBounds = new Rectangle(
                                bounds.X,
                                yPos,
                                bounds.Width,
                                sectionHeight
                            );
                            
                            if (showAreasCheck.Checked)
                            {
                                // Alpha 30 gives a faint tint: blue for barcode bands, green for
                                // notes bands and gray otherwise; the barcode test is checked
                                // first when both apply.
                                using (Brush brush = new SolidBrush(Color.FromArgb(30, isBarCodeSection ? Color.Blue : isObservacionesSection ? Color.Green : Color.Gray)))
                                {
                                    e.Graphics.FillRectangle(brush, sectionBounds);
                                }
                                e.Graphics.DrawRectangle(Pens.Gray, sectionBounds);
                                
                                using (Font font = new Font("Arial", 6))
                                using (Brush brush = new SolidBrush(Color.DarkGray))
                                {
                                    e.Graphics.DrawString(child.Name, font, brush, 
                                        new PointF(sectionBounds.X + 2, sectionBounds.Y + 2));
                                }
                            }
                            
                            // Drawn after the tint and outline, so the content appears over the
                            // highlight; the same call with the same last argument is used by
                            // RenderLayoutToGraphics.
                            DrawGrid.DrawElement(e.Graphics, child, sectionBounds, 1);
                            
                            yPos += sectionHeight;
                            totalHeight += sectionHeight;
                        }
                    }
                    
                    // E.g. bands of 80, 75 and 30 pixels on a 300-pixel label read "185px
                    // (61.7%)". Fixed barcode heights can push the figure past 100%. The caption
                    // is rewritten on every repaint.
                    string totalHeightInfo = $"Contenido: {totalHeight}px ({(totalHeight*100.0/height):F1}% de la altura total)";
                    infoLabel.Text = $"Dimensiones: {layout.WidthCm}cm x {layout.HeightCm}cm ({width}x{height}px @ {dpi}DPI) - {totalHeightInfo}";
                };
                
                previewForm.Controls.Add(labelPanel);
                
                // The panel is centred above the control strip.
                labelPanel.Location = new Point(
                    (previewForm.ClientSize.Width - labelPanel.Width) / 2,
                    (previewForm.ClientSize.Height - controlPanel.Height - labelPanel.Height) / 2
                );
                
                // Zoom changes resize the panel without re-centring it; it is only re-centred when
                // the form itself is resized, never above or left of the client area, so AutoScroll
                // can still reach all of a panel larger than the window.
                previewForm.Resize += (sender, e) => {
                    labelPanel.Location = new Point(
                        Math.Max(0, (previewForm.ClientSize.Width - labelPanel.Width) / 2),
                        Math.Max(0, (previewForm.ClientSize.Height - controlPanel.Height - labelPanel.Height) / 2)
                    );
                };
                
                // Blocks until the window closes, whether by the window's close box or by the
                // Print button.
                previewForm.ShowDialog();
                
                // Runs after the dialog returns, however it was closed.
                Grid.ClearCache();
                Logger.Info("PREVIEW_CLOSED", "Visualizador cerrado");
            }
        }
        
        /// <summary>
        /// Función única para cargar template JSON con lógica de selección basada en CEDIBLE
        /// </summary>
        /// <param name="userData">Datos del usuario que pueden contener CEDIBLE</param>
        /// <param name="jsonSettings">Configuración JSON para deserialización</param>
        /// <returns>Contenido del template JSON</returns>
        public static string LoadJsonTemplate(Dictionary<string, string> userData, JsonSerializerSettings jsonSettings)
        {
            // SELECCIÓN PRECISA DEL TEMPLATE
            bool isCedibleMode = false;
            // Stays empty when userData is null or has no CEDIBLE key, which selects the
            // single-barcode template.
            string cedibleValue = "";
            
            if (userData != null && userData.ContainsKey("CEDIBLE"))
            {
                cedibleValue = userData["CEDIBLE"] ?? "";
                // Only "true", "1", "sí", "si" and "yes", compared lower-cased, turn on dual mode.
                // Anything else, including an empty value or a null one mapped to empty above,
                // selects the single template.
                isCedibleMode = cedibleValue != null && (cedibleValue.ToLower() == "true" || 
                                                         cedibleValue.ToLower() == "1" || 
                                                         cedibleValue.ToLower() == "sí" || 
                                                         cedibleValue.ToLower() == "si" || 
                                                         cedibleValue.ToLower() == "yes");
            }
            
            // Logger.Log writes only ERROR and FATAL entries to standard error, so these Info
            // lines, like the Success and Warning lines throughout this method, produce no output.
            Logger.Info("TEMPLATE_SELECTION_START", "\n===== SELECCIÓN DE TEMPLATE =====");
            Logger.Info("CEDIBLE_DETECTED", $"Variable CEDIBLE detectada: '{cedibleValue}'");
            Logger.Info("CEDIBLE_INTERPRETED", $"Valor interpretado como: {(isCedibleMode ? "TRUE" : "FALSE")}");
            
            string selectedTemplateName;
            string templateDescription;
            string templateUrl;
            
            // The two branches differ in file name, remote URL and expected width. The width (11.5
            // cm dual, 10.5 cm single) is checked again after loading.
            if (isCedibleMode)
            {
                selectedTemplateName = "ShippingLabelTemplate4V2.json";
                templateDescription = "DUAL - Contiene CED_BARCODE y OD_BARCODE (Width: 11.5cm)";
                templateUrl = "https://storage.googleapis.com/lordatia-almacenamiento/printer-templates/ShippingLabelTemplate4V2.json";
                Logger.Success("CEDIBLE_TRUE", "✓ CEDIBLE=true detectado - Usando template con doble código de barras");
            }
            else
            {
                selectedTemplateName = "ShippingLabelTemplate4_SingleBarcodeV4.json";
                templateDescription = "SIMPLE - Solo contiene OD_BARCODE (Width: 10.5cm)";
                templateUrl = "https://storage.googleapis.com/lordatia-almacenamiento/printer-templates/ShippingLabelTemplate4_SingleBarcodeV4.json";
                Logger.Success("CEDIBLE_FALSE", "✓ CEDIBLE=false o no especificado - Usando template con código único");
            }
            
            Logger.Info("TEMPLATE_SELECTED", $"Template seleccionado: {selectedTemplateName}");
            Logger.Info("TEMPLATE_DESCRIPTION", $"Descripción: {templateDescription}");
            Logger.Info("TEMPLATE_URL", $"URL de storage: {templateUrl}");
            Logger.Info("TEMPLATE_SELECTION_END", "================================\n");
            
            // Add cache buster to ensure fresh template
            var cacheBuster = new Random().Next(10000, 99999);
            // Appends a random value from 10000 to 99998 so each call requests a different URL.
            templateUrl += $"?nocache={cacheBuster}";
            
            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            
            // Use a template folder in the parent directory when it is LabelDesigner
            string templateDir;
            var parentDir = Directory.GetParent(currentDir)?.FullName;
            if (parentDir != null && new DirectoryInfo(parentDir).Name.Equals("LabelDesigner", StringComparison.OrdinalIgnoreCase))
            {
                templateDir = Path.Combine(parentDir, "template");
                Logger.Info("TEMPLATE_DIR_PARENT", $"Usando directorio padre LabelDesigner: {templateDir}");
            }
            else
            {
                // Otherwise use a template folder in the current directory
                templateDir = Path.Combine(currentDir, "template");
                Logger.Info("TEMPLATE_DIR_CURRENT", $"Usando directorio actual: {templateDir}");
            }
            
            if (!Directory.Exists(templateDir))
            {
                // Created up front because the copy and download steps below write into this
                // folder and would throw on a missing directory.
                Directory.CreateDirectory(templateDir);
                Logger.Success("TEMPLATE_DIR_CREATED", $"✓ Creado directorio de templates: {templateDir}");
            }
            
            // This is the single working file: every branch below writes to it, and the final read
            // comes only from it.
            string localTempPath = Path.Combine(templateDir, selectedTemplateName);
            
            // Local template search paths
            string[] possiblePaths = new string[]
            {
                localTempPath, // Always check cached template first
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "CLI", selectedTemplateName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, selectedTemplateName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", selectedTemplateName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", selectedTemplateName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", selectedTemplateName)
            };
            
            // The first existing candidate wins. Because the working file is listed first, once it
            // exists the other paths are never used as sources.
            string localTemplatePath = null;
            
            // Search for existing local template files
            foreach (string path in possiblePaths)
            {
                Logger.Debug("TEMPLATE_SEARCH", $"Buscando template local en: {path}");
                if (File.Exists(path))
                {
                    localTemplatePath = path;
                    Logger.Success("TEMPLATE_FOUND_LOCAL", $"✓ Encontrado template local en: {localTemplatePath}");
                    break;
                }
            }
            
            if (localTemplatePath != null)
            {
                try
                {
                    // Copy local template to temporary location for usage
                    bool shouldUpdateCache = true;
                    
                    // When the candidate found is the working file itself, both timestamps are
                    // equal and no copy happens; copying a file onto itself would throw.
                    if (File.Exists(localTempPath))
                    {
                        // Check if local temp file is older than the source
                        DateTime sourceTime = File.GetLastWriteTime(localTemplatePath);
                        DateTime cacheTime = File.GetLastWriteTime(localTempPath);
                        // Copies only when the source was written strictly later than the working
                        // file; equal times keep the existing copy.
                        shouldUpdateCache = sourceTime > cacheTime;
                        
                        if (shouldUpdateCache)
                        {
                            Logger.Info("TEMPLATE_UPDATE_NEEDED", $"Template temporal está desactualizado, actualizando desde local...");
                        }
                        else
                        {
                            Logger.Info("TEMPLATE_UP_TO_DATE", $"Template temporal está actualizado con la versión local.");
                        }
                    }
                    
                    if (shouldUpdateCache)
                    {
                        File.Copy(localTemplatePath, localTempPath, true);
                        Logger.Success("TEMPLATE_COPIED_LOCAL", $"✓ Template local copiado exitosamente a: {localTempPath}");
                    }
                }
                catch (Exception copyEx)
                {
                    Logger.Warning("TEMPLATE_COPY_ERROR", $"⚠ Error al copiar template local: {copyEx.Message}");
                    // A failed copy is only logged; the method continues to the download either
                    // way.
                    localTemplatePath = null;
                }
            }
            
            
            // DOWNLOAD TEMPLATE FROM GOOGLE STORAGE (SIEMPRE)
            Logger.Info("TEMPLATE_DOWNLOAD_START", $"Descargando template desde storage...");
            // The download runs on every call, even after a local copy; on success it overwrites
            // the working file, so the remote template takes precedence over any local one.
            try
            {
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    // The timeout comes from a shared constant; an expired timeout throws and
                    // lands in the catch below like any other failure.
                    httpClient.Timeout = TimeSpan.FromSeconds(Constants.Http.TEMPLATE_DOWNLOAD_TIMEOUT_SECONDS);
                    Logger.Debug("TEMPLATE_DOWNLOAD_URL", $"Descargando desde: {templateUrl}");
                    
                    // Result blocks the calling thread until the request completes; a failure
                    // arrives wrapped in an AggregateException, whose message is what gets logged.
                    var response = httpClient.GetAsync(templateUrl).Result;
                    // A non-success status code throws here, so it takes the same fallback path as
                    // a network failure.
                    response.EnsureSuccessStatusCode();
                    var content = response.Content.ReadAsByteArrayAsync().Result;
                    // Stored as raw bytes without parsing; the content is only checked when the
                    // file is read back below.
                    File.WriteAllBytes(localTempPath, content);
                    Logger.Success("TEMPLATE_DOWNLOAD_SUCCESS", $"✓ Template descargado y sobrescrito correctamente desde storage ({content.Length} bytes)");
                }
            }
            catch (Exception downloadEx)
            {
                Logger.Warning("TEMPLATE_DOWNLOAD_ERROR", $"⚠ Error descargando template desde storage: {downloadEx.Message}");
                
                // FALLBACK AL DUAL SI EL SINGLE FALLA Y NO HAY UNO LOCAL EN CACHÉ
                if (selectedTemplateName.Contains("SingleBarcode") && !File.Exists(localTempPath))
                {
                    Logger.Warning("FALLBACK_SINGLE_BARCODE", "Implementando fallback: Template SingleBarcode no disponible");
                    Logger.Info("FALLBACK_DUAL_ATTEMPT", $"→ Intentando descargar template dual como fallback...");
                    
                    // Intentar descargar el template dual como fallback
                    string fallbackUrl = "https://storage.googleapis.com/lordatia-almacenamiento/printer-templates/ShippingLabelTemplate4V2.json";
                    try
                    {
                        using (var httpClient = new System.Net.Http.HttpClient())
                        {
                            httpClient.Timeout = TimeSpan.FromSeconds(Constants.Http.TEMPLATE_DOWNLOAD_TIMEOUT_SECONDS);
                            Logger.Debug("FALLBACK_DOWNLOAD_URL", $"Descargando fallback desde: {fallbackUrl}");
                            
                            var response = httpClient.GetAsync(fallbackUrl).Result;
                            response.EnsureSuccessStatusCode();
                            var content = response.Content.ReadAsByteArrayAsync().Result;
                            // The dual content is written under the single template's file name only
                            // when no single template was cached, so a later run can find it there.
                            File.WriteAllBytes(localTempPath, content);
                            Logger.Success("FALLBACK_DOWNLOAD_SUCCESS", $"✓ Template de fallback descargado exitosamente");
                            Logger.Warning("FALLBACK_NOTE", $"⚠ NOTA: Se usará el template dual, pero CED_BARCODE será procesado como vacío");
                        }
                    }
                    catch (Exception fallbackEx)
                    {
                        Logger.Error("FALLBACK_DOWNLOAD_ERROR", $"⚠ Error descargando template de fallback: {fallbackEx.Message}");
                    }
                }
                
                // Si aún no tenemos template, intentar buscar localmente
                if (!File.Exists(localTempPath))
                {
                    Logger.Warning("FALLBACK_LOCAL_SEARCH", "Implementando fallback: Buscando templates locales alternativos...");
                    
                    string[] fallbackPaths = new string[]
                    {
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "CLI", "ShippingLabelTemplate4.json"),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShippingLabelTemplate4.json"),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "ShippingLabelTemplate4.json")
                    };
                    
                    // Stops at the first candidate that copies successfully; a failed copy is
                    // logged and the loop tries the next one.
                    foreach (string fallbackPath in fallbackPaths)
                    {
                        Logger.Debug("FALLBACK_SEARCH", $"Buscando template alternativo en: {fallbackPath}");
                        if (File.Exists(fallbackPath))
                        {
                            Logger.Success("FALLBACK_FOUND", $"✓ Encontrado template alternativo: {fallbackPath}");
                            try
                            {
                                File.Copy(fallbackPath, localTempPath, true);
                                Logger.Success("FALLBACK_COPIED", $"✓ Template alternativo copiado exitosamente");
                                break;
                            }
                            catch (Exception fallbackCopyEx)
                            {
                                Logger.Error("FALLBACK_COPY_ERROR", $"Error copiando template alternativo: {fallbackCopyEx.Message}");
                            }
                        }
                    }
                }
                
                // Último recurso: Si aún no hay template, parar con error claro
                if (!File.Exists(localTempPath))
                {
                    Logger.Fatal("TEMPLATE_CRITICAL_ERROR", $"⚠ ERROR CRÍTICO: No se pudo cargar ningún template desde Google Storage");
                    Logger.Fatal("TEMPLATE_FALLBACK_FAILED", $"⚠ Todos los fallbacks fallaron. La aplicación no puede continuar.");
                    Logger.Fatal("TEMPLATE_CHECK_CONNECTION", $"⚠ Verifique su conexión a internet e intente nuevamente.");
                    // The only exit before reading: reached when the download failed and neither
                    // the cache nor any fallback produced a working file.
                    throw new FileNotFoundException($"No se pudo cargar el template requerido: {selectedTemplateName}");
                }
            }
            
            // CARGA DEL TEMPLATE FINAL CON VALIDACIÓN
            try
            {
                Logger.Info("TEMPLATE_LOADING_FINAL", $"\n===== CARGANDO TEMPLATE FINAL =====");
                Logger.Info("TEMPLATE_READING_FROM", $"Leyendo desde: {localTempPath}");
                
                // A read failure here, like any other exception in this block, ends in the
                // InvalidOperationException at the end.
                string templateContent = File.ReadAllText(localTempPath);
                
                // Validación final del contenido
                bool hasCedBarcode = templateContent.Contains("CED_BARCODE");
                bool hasOdBarcode = templateContent.Contains("OD_BARCODE");
                
                Logger.Info("TEMPLATE_VALIDATION", $"Validación de contenido:");
                Logger.Info("TEMPLATE_CED_CHECK", $"  - Contiene CED_BARCODE: {(hasCedBarcode ? "✓" : "✗")}");
                Logger.Info("TEMPLATE_OD_CHECK", $"  - Contiene OD_BARCODE: {(hasOdBarcode ? "✓" : "✗")}");
                
                // Verificar coherencia
                if (isCedibleMode && !hasCedBarcode)
                {
                    Logger.Warning("TEMPLATE_CED_MISMATCH", $"⚠ ADVERTENCIA: Se esperaba CED_BARCODE pero no se encontró");
                    Logger.Warning("TEMPLATE_FALLBACK_NOTE", $"  → Esto puede indicar uso de template de fallback");
                    Logger.Warning("TEMPLATE_CED_EMPTY", $"  → CED_BARCODE será tratado como vacío durante el procesamiento");
                }
                else if (!isCedibleMode && hasCedBarcode)
                {
                    Logger.Warning("TEMPLATE_CED_UNEXPECTED", $"⚠ ADVERTENCIA: Se encontró CED_BARCODE pero CEDIBLE=false");
                    Logger.Warning("TEMPLATE_CED_IGNORED", $"  → CED_BARCODE será removido/ignorado durante el procesamiento");
                }
                else
                {
                    Logger.Success("TEMPLATE_COHERENT", $"✓ Template cargado es coherente con la configuración CEDIBLE");
                }
                
                // A missing OD_BARCODE logs at FATAL, which does reach standard error, but the
                // method still returns the content.
                if (!hasOdBarcode)
                {
                    Logger.Fatal("TEMPLATE_MISSING_OD", $"⚠ CRÍTICO: Template no contiene OD_BARCODE (requerido)");
                    // No lanzar excepción, dejar que el procesamiento maneje esto
                }
                
                // Validar las dimensiones si se puede deserializar
                try
                {
                    // Parsed only to check the width and then discarded; the raw string is what is
                    // returned. A parse failure, or a null result that makes the width read throw,
                    // is swallowed by the inner catch, so the template is still returned.
                    LayoutElement templateLayout = JsonConvert.DeserializeObject<LayoutElement>(templateContent, jsonSettings);
                    Logger.Info("TEMPLATE_DIMENSIONS", $"Dimensiones del template: {templateLayout.WidthCm}cm x {templateLayout.HeightCm}cm");
                    
                    double expectedWidth = isCedibleMode ? 11.5 : 10.5;
                    // Uses a 0.1 cm tolerance: 10.55 passes in single mode, while 11.5 in single
                    // mode warns, as happens when the dual fallback was saved under the single
                    // file name.
                    if (Math.Abs(templateLayout.WidthCm - expectedWidth) > 0.1)
                    {
                        Logger.Warning("TEMPLATE_WIDTH_UNEXPECTED", $"⚠ ADVERTENCIA: Ancho inesperado (esperado: {expectedWidth}cm, actual: {templateLayout.WidthCm}cm)");
                    }
                    else
                    {
                        Logger.Success("TEMPLATE_DIMENSIONS_CORRECT", $"✓ Dimensiones correctas para template {(isCedibleMode ? "DUAL" : "SIMPLE")}");
                    }
                }
                catch (Exception dimEx)
                {
                    Logger.Warning("TEMPLATE_DIMENSION_ERROR", $"⚠ No se pudo validar dimensiones: {dimEx.Message}");
                }
                
                Logger.Success("TEMPLATE_LOADED_SUCCESS", $"✓ Template cargado exitosamente: {(isCedibleMode ? "DUAL (CED + OD)" : "SIMPLE (solo OD)")}");
                Logger.Info("TEMPLATE_FINAL_LOCATION", $"Ubicación final: {localTempPath}");
                
                return templateContent;
            }
            catch (Exception loadEx)
            {
                Logger.Fatal("TEMPLATE_LOAD_CRITICAL", $"⚠ Error crítico cargando template: {loadEx.Message}");
                Logger.Fatal("TEMPLATE_CANNOT_CONTINUE", $"⚠ La aplicación no puede continuar sin un template válido.");
                // Wraps any failure from the read or validation above, keeping the original
                // exception as InnerException.
                throw new InvalidOperationException($"Error crítico cargando template desde: {localTempPath}", loadEx);
            }
        }
        
        /// <summary>
        /// Renderiza un layout completo con sus hijos en un rectángulo específico
        /// </summary>
        public static void RenderLayoutToGraphics(Graphics g, LayoutElement layout, int width, int height)
        {
            // Sets the same quality modes as the preview on the caller's Graphics and does not
            // restore them afterwards.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            
            // The drawn area starts at the Graphics origin, so callers position the label with the
            // Graphics transform, not with arguments.
            Rectangle bounds = new Rectangle(0, 0, width, height);
            
            g.DrawRectangle(Pens.LightGray, bounds);
            
            if (layout.Children != null && layout.Children.Count > 0)
            {
                int yPos = bounds.Y;
                
                foreach (var child in layout.Children)
                {
                    // Unlike the preview, every band takes exactly its HeightPercent share, with
                    // no fixed barcode or capped notes heights and no zoom. Output matches the
                    // preview only at 100% and when no such sections exist. E.g. 0.25 of 300
                    // pixels gives 75.
                    int sectionHeight = (int)(bounds.Height * child.HeightPercent);
                    
                    Rectangle sectionBounds = new Rectangle(
                        bounds.X,
                        yPos,
                        bounds.Width,
                        sectionHeight
                    );
                    
                    // Each band is drawn in full label pixels; nothing here clips bands to the
                    // label, so shares summing above 1 draw past the bottom edge.
                    DrawGrid.DrawElement(g, child, sectionBounds, 1);
                    
                    yPos += sectionHeight;
                }
            }
        }
    }
}
