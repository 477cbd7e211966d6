/*
 * Turns label text into a barcode bitmap, parses CSS-like border strings into per-side pen
 * settings, and keeps process-wide caches of GDI+ drawing objects. GenerateBarcode normalises the
 * text and asks DetermineOptimalBarcodeFormat for a symbology. ConfigureBarcodeOptions then
 * adjusts the ZXing writer's size and margin, and GenerateBarcode renders the result and stretches
 * it to the requested size. BorderInfo.FromElement reads an element's shorthand and per-side
 * border strings through BorderStyle.Parse, and CacheGrid.GetCachedPen turns a parsed style into a
 * shared Pen. CacheGrid's static dictionaries are shared by all callers, trimmed when they reach
 * their size limits, and disposed and emptied only by ClearAllCaches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
namespace LabelDesigner
{
    /// <summary>
    /// Keeps no state apart from logging: each call builds its own ZXing writer, so a result
    /// depends only on the arguments and the Constants.Barcode and Constants.Rendering values.
    /// </summary>
    public static class BarcodeGenerator
    {
        /// <summary>
        /// Starting margin given to the writer; ConfigureBarcodeOptions replaces it for CODE_128
        /// and CODE_39 and sets it again for ITF.
        /// </summary>
        private const int ISO_RECOMMENDED_QUIET_ZONE = 10;
        /// <summary>
        /// Returns a bitmap of width×height and the count of dark pixels on the middle row of the
        /// unscaled ZXing output. Empty or whitespace text yields a 1×1 bitmap, and a failure
        /// during encoding yields a blank width×height bitmap, both with RealBarWidth 0, so
        /// encoding errors reach the caller as an image rather than an exception.
        /// </summary>
        public static BarcodeResult GenerateBarcode(string text, int width, int height)
        {
            int realBarWidth = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return new BarcodeResult
                {
                    Image = new Bitmap(1, 1),
                    RealBarWidth = 0
                };
            }
            // Uppercasing happens before every later check, so the format choice and the encoder
            // only see capital letters. Trimming first lets padded input such as " 7 " reach the
            // padding step as "7".
            text = text.ToUpper().Trim();
            // One- or two-digit values are zero-padded to three characters, e.g. "7" becomes "007"
            // and "42" becomes "042"; three or more digits are left alone.
            if (text.Length <= 2 && text.All(char.IsDigit))
            {
                text = text.PadLeft(3, '0');
            }
            // Asterisk-framed input such as "*ABC*" becomes "ABC". Trim removes every leading and
            // trailing asterisk, so "**A**" becomes "A", while text with an asterisk on only one
            // end keeps it.
            if (text.StartsWith("*") && text.EndsWith("*"))
            {
                text = text.Trim('*');
            }
            Logger.Debug("BARCODE_INPUT", $"Texto original para código de barras: '{text}'");
            // Computed once here and reused after rendering to choose the interpolation settings
            // for the resize.
            bool hasHyphens = text.Contains("-");
            if (hasHyphens)
            {
                Logger.Debug("BARCODE_HYPHENS", $"Texto contiene guiones: '{text}'");
                // IsMatch succeeds if any substring is digits, then one or more runs of spaces or
                // hyphens, then digits, e.g. "12 - 34" or "A12-5". Text whose hyphens never sit
                // between digits skips the rewriting below.
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"\d+(?:[\s-]+\d+)+"))
                {
                    Logger.Info("BARCODE_PATTERN_DETECTED", "Detectado patrón de números separados por guiones");
                    var hyphenCount = text.Count(c => c == '-');
                    // Empty pieces are dropped, so "12--34" gives two segments, and the loop
                    // strips the spaces around each piece: "12 - 34" gives "12" and "34".
                    var segments = text.Split(new char[]{'-'}, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < segments.Length; i++)
                    {
                        segments[i] = segments[i].Trim();
                    }
                    int segmentCount = segments.Length;
                    // Either enough segments or text longer than the complex-length limit selects
                    // the rebuild that drops stray spaces and repeated hyphens.
                    bool isVeryComplex = segmentCount >= Constants.Barcode.MIN_EXTREME_SEGMENTS || (text.Length > Constants.Barcode.MAX_COMPLEX_BARCODE_LENGTH);
                    if (isVeryComplex)
                    {
                        Logger.Warning("BARCODE_EXTREME_CASE", $"Caso extremo detectado: {hyphenCount} guiones, {segmentCount} segmentos");
                        text = text.Replace(" - ", "-")
                                  .Replace(" -", "-")
                                  .Replace("- ", "-");
                        // Rebuilding from the trimmed, non-empty segments removes runs of spaces
                        // and doubled hyphens as well, e.g. "12 -  34--56" splits into "12 ", "
                        // 34", "56" and becomes "12-34-56".
                        text = string.Join("-", segments);
                        Logger.Info("BARCODE_EXTREME_OPTIMIZED", $"Texto extremadamente optimizado: '{text}'");
                    }
                    else
                    {
                        // This path only removes spaces directly beside a hyphen, e.g. "12 - 34"
                        // becomes "12-34"; doubled hyphens stay.
                        text = text.Replace(" - ", "-")
                                  .Replace(" -", "-")
                                  .Replace("- ", "-");
                        Logger.Info("BARCODE_STANDARD_OPTIMIZED", $"Texto optimizado para escaneado: '{text}'");
                    }
                }
            }
            // The format is chosen from the rewritten text, so the hyphen handling above has to
            // run first.
            var format = DetermineOptimalBarcodeFormat(text);
            // PureBarcode leaves out the human-readable text under the bars. Width, Height and
            // Margin here are only starting values, which ConfigureBarcodeOptions rescales or
            // replaces.
            var barcodeWriter = new ZXing.BarcodeWriter
            {
                Format = format,
                Options = new ZXing.Common.EncodingOptions
                {
                    Width = width,
                    Height = height,
                    Margin = ISO_RECOMMENDED_QUIET_ZONE,
                    PureBarcode = true
                }
            };
            bool skipStandardScaling;
            // Must run before Write, because it replaces the size and margin and, for hyphenated
            // CODE_128, the encoder on barcodeWriter.
            ConfigureBarcodeOptions(barcodeWriter, text, format, width, height, out skipStandardScaling);
            try
            {
                Logger.Info("BARCODE_GENERATING", $"Generando código de barras con formato {format}, texto: '{text}'");
                var bitmap = barcodeWriter.Write(text);
                Logger.Success("BARCODE_SUCCESS", $"Código de barras generado exitosamente");
                // RealBarWidth is measured on the raw ZXing bitmap before any resizing. Every
                // pixel on the middle row whose red channel is below 128 counts as dark, so an
                // output with 150 such pixels reports 150, whatever size the image is stretched to
                // afterwards.
                int middleY = bitmap.Height / 2;
                for (int x = 0; x < bitmap.Width; x++)
                {
                    var pixel = bitmap.GetPixel(x, middleY);
                    if (pixel.R < 128)
                    {
                        realBarWidth++;
                    }
                }
                // The writer is usually asked for a scaled width or height, so the image is
                // redrawn into a new bitmap of exactly width×height. Bicubic interpolation blends
                // bar edges instead of duplicating pixel columns.
                if (bitmap.Width != width || bitmap.Height != height)
                {
                    var resized = new Bitmap(width, height);
                    using (var g = Graphics.FromImage(resized))
                    {
                        // Text over 15 characters with at least three hyphen-separated pieces,
                        // e.g. "12345-6789-01234" (16 characters, 3 pieces), takes this branch,
                        // which also sets a text-rendering hint.
                        if (hasHyphens && text.Length > 15 && text.Split('-').Length > 2)
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        }
                        else
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        }
                        // The whole source is stretched to fill the target, so its aspect ratio is
                        // not preserved.
                        g.DrawImage(bitmap, 0, 0, width, height);
                    }
                    // The ZXing bitmap is released once copied; the returned image belongs to the
                    // caller.
                    bitmap.Dispose();
                    bitmap = resized;
                }
                return new BarcodeResult
                {
                    Image = bitmap,
                    RealBarWidth = realBarWidth
                };
            }
            catch (Exception ex)
            {
                // Any exception from encoding, pixel reading or resizing ends here, and the blank
                // replacement keeps the requested size.
                Logger.Error("BARCODE_ERROR", "Error al generar código de barras: " + ex.Message);
                return new BarcodeResult
                {
                    Image = new Bitmap(width, height),
                    RealBarWidth = 0
                };
            }
        }
        /// <summary>
        /// Checks in a fixed order: any hyphen, then a length above the long-code limit, then
        /// all-digit text above the ITF threshold, with CODE_39 as the fallback. Only CODE_128, ITF
        /// or CODE_39 can be returned; e.g. "12-34" gives CODE_128.
        /// </summary>
        private static ZXing.BarcodeFormat DetermineOptimalBarcodeFormat(string text)
        {
            if (text.Contains("-"))
            {
                Logger.Info("BARCODE_CODE128_HYPHENS", "Usando CODE_128 para preservar guiones correctamente");
                return ZXing.BarcodeFormat.CODE_128;
            }
            if (text.Length > Constants.Barcode.MAX_LONG_BARCODE_LENGTH)
            {
                Logger.Info("BARCODE_LONG_CODE", $"Código muy largo ({text.Length} caracteres): usando CODE_128");
                return ZXing.BarcodeFormat.CODE_128;
            }

            // ITF encodes digits in pairs, so only an even digit count uses it. An odd count such
            // as 13 digits goes to CODE_128 and is not padded.
            if (text.Length > Constants.Barcode.MIN_NUMERIC_LENGTH_FOR_ITF)
            {
                bool isAllNumeric = text.All(c => char.IsDigit(c));
                if (isAllNumeric)
                {
                    if (text.Length % 2 == 0)
                    {
                        Logger.Info("BARCODE_NUMERIC_ITF", $"Código numérico largo ({text.Length} dígitos): usando ITF");
                        return ZXing.BarcodeFormat.ITF;
                    }
                    else
                    {
                        Logger.Info("BARCODE_NUMERIC_CODE128", $"Código numérico largo ({text.Length} dígitos): usando CODE_128");
                        return ZXing.BarcodeFormat.CODE_128;
                    }
                }
            }

            // Mixed or alphabetic text, and digit strings not above the ITF threshold, end up
            // here.
            Logger.Info("BARCODE_DEFAULT_CODE39", "Usando CODE_39 por defecto");
            return ZXing.BarcodeFormat.CODE_39;
        }

        /// <summary>
        /// Runs after the format is chosen. It sets a margin for each format, and for hyphenated
        /// CODE_128 text it may enlarge the requested width, height and margin by complexity tier.
        /// When a tier applies, skipStandardScaling becomes true and the length-based scaling at
        /// the end is skipped; otherwise text length alone picks the width multiplier.
        /// </summary>
        private static void ConfigureBarcodeOptions(ZXing.BarcodeWriter barcodeWriter, string text, ZXing.BarcodeFormat format, int width, int height, out bool skipStandardScaling)
        {
            skipStandardScaling = false;
            bool hasHyphens = text.Contains("-");

            // Hyphenated CODE_128 gets an explicit Code128Writer and a UTF-8 character-set hint.
            // If adding the hint throws, the failure is only logged and generation continues
            // without the hint.
            if (hasHyphens && format == ZXing.BarcodeFormat.CODE_128)
            {
                barcodeWriter.Encoder = new ZXing.OneD.Code128Writer();
                try
                {
                    barcodeWriter.Options.Hints.Add(ZXing.EncodeHintType.CHARACTER_SET, "UTF-8");
                }
                catch (Exception ex)
                {
                    Logger.Debug("BARCODE_CHARSET_FAIL", $"Nota: No se pudo configurar CHARACTER_SET: {ex.Message}");
                }
            }
            switch (format)
            {
                case ZXing.BarcodeFormat.CODE_128:
                    // Base CODE_128 margin; a complexity tier below may replace it.
                    barcodeWriter.Options.Margin = Constants.Barcode.CODE128_MARGIN;
                    
                    if (hasHyphens)
                    {
                        int hyphenCount = text.Count(c => c == '-');
                        // Unlike the split in GenerateBarcode, this one keeps empty pieces, so
                        // "12--34" counts three segments and two hyphens here.
                        var segments = text.Split('-');
                        int segmentCount = segments.Length;

                        // Very complex means the segments, hyphens or length reach their extreme
                        // limits. Moderately complex means the segments reach the complex limit,
                        // or enough hyphens come with a length above the complex minimum. When
                        // both hold, the very complex settings are used.
                        bool isVeryComplex = segmentCount >= Constants.Barcode.MIN_EXTREME_SEGMENTS || hyphenCount >= Constants.Barcode.MIN_HYPHEN_COUNT_FOR_EXTREME || text.Length > Constants.Barcode.MAX_COMPLEX_BARCODE_LENGTH;
                        bool isModeratelyComplex = segmentCount >= Constants.Barcode.MIN_COMPLEX_SEGMENTS || (hyphenCount >= Constants.Barcode.MIN_HYPHEN_COUNT_FOR_COMPLEX && text.Length > Constants.Barcode.MIN_COMPLEX_LENGTH);

                        if (isVeryComplex || isModeratelyComplex)
                        {
                            // When GenerateBarcode's digit-pattern rewrite already ran, this
                            // changes nothing. Text whose hyphens are not between digits can still
                            // be shortened here, e.g. "AB - CD" to "AB-CD".
                            string optimized = text.Replace(" - ", "-")
                                               .Replace(" -", "-")
                                               .Replace("- ", "-");

                            if (optimized != text)
                            {
                                Logger.Debug("BARCODE_SPACE_OPTIMIZED", $"Optimizando espacios: '{text}' -> '{optimized}'");
                                text = optimized;
                            }

                            if (isVeryComplex)
                            {
                                Logger.Warning("BARCODE_EXTREME_COMPLEXITY", $"Caso EXTREMO detectado: {hyphenCount} guiones, {segmentCount} segmentos, longitud {text.Length}");
                                
                                // The width multiplier is a base plus a fixed step per segment,
                                // capped at the extreme maximum. With width 300 and a resulting
                                // multiplier of 2.5, the writer is asked for 750 pixels; the int
                                // cast drops any fractional pixel.
                                float multiplier = Math.Min(Constants.Barcode.EXTREME_CASE_BASE_MULTIPLIER + (segmentCount * Constants.Barcode.EXTREME_CASE_SEGMENT_MULTIPLIER), Constants.Barcode.EXTREME_CASE_WIDTH_MULTIPLIER);
                                
                                barcodeWriter.Options.Width = (int)(width * multiplier);
                                barcodeWriter.Options.Height = (int)(height * Constants.Barcode.EXTREME_CASE_HEIGHT_MULTIPLIER);
                                barcodeWriter.Options.Margin = Constants.Barcode.EXTREME_CASE_MARGIN;
                                
                                Logger.Debug("BARCODE_WIDTH_MULTIPLIER", $"Multiplicador de ancho seguro: {multiplier}");
                                Logger.Info("BARCODE_EXTREME_CONFIG", "Aplicando configuración EXTREMA para código muy complejo");
                            }
                            else
                            {
                                // Same scheme for the moderate tier with a literal step of 0.1 per
                                // segment: 4 segments add 0.4 to the base before the cap applies.
                                float multiplier = Math.Min(Constants.Barcode.COMPLEX_CASE_BASE_MULTIPLIER + (segmentCount * 0.1f), Constants.Barcode.COMPLEX_CASE_WIDTH_MULTIPLIER);
                                barcodeWriter.Options.Width = (int)(width * multiplier);
                                barcodeWriter.Options.Height = (int)(height * Constants.Barcode.COMPLEX_CASE_HEIGHT_MULTIPLIER);
                                barcodeWriter.Options.Margin = Constants.Barcode.COMPLEX_CASE_MARGIN;
                                Logger.Info("BARCODE_COMPLEX_OPTIMIZATION", $"Aplicando optimización para código complejo con {segmentCount} segmentos");
                            }

                            // Keeps the length-based block at the end from overwriting this tier's
                            // width, height and margin.
                            skipStandardScaling = true;
                        }
                    }
                    break;                
                case ZXing.BarcodeFormat.CODE_39:
                    barcodeWriter.Options.Margin = Constants.Barcode.CODE39_MARGIN;
                    break;
                    
                // ITF keeps the ISO quiet zone. No other format reaches this switch, because
                // DetermineOptimalBarcodeFormat returns only these three.
                case ZXing.BarcodeFormat.ITF:
                    barcodeWriter.Options.Margin = ISO_RECOMMENDED_QUIET_ZONE;
                    break;
            }

            // Below the short threshold only the width is scaled. Above the long threshold the
            // width, height and margin all change, with that margin replacing the one set in the
            // switch. A length equal to either threshold uses the standard multiplier, and the
            // height otherwise stays as first given to the writer.
            if (!skipStandardScaling)
            {
                if (text.Length < Constants.Rendering.SHORT_BARCODE_LENGTH_THRESHOLD)
                {
                    barcodeWriter.Options.Width = (int)(width * Constants.Barcode.SHORT_BARCODE_WIDTH_MULTIPLIER);
                }
                else if (text.Length > Constants.Rendering.LONG_BARCODE_LENGTH_THRESHOLD)
                {
                    barcodeWriter.Options.Width = (int)(width * Constants.Barcode.LONG_BARCODE_WIDTH_MULTIPLIER);
                    barcodeWriter.Options.Height = (int)(height * Constants.Barcode.LONG_BARCODE_HEIGHT_MULTIPLIER);
                    barcodeWriter.Options.Margin = Constants.Barcode.LONG_BARCODE_MARGIN;
                }
                else
                {
                    barcodeWriter.Options.Width = (int)(width * Constants.Barcode.STANDARD_BARCODE_WIDTH_MULTIPLIER);
                }
            }
            else
            {
                Logger.Info("BARCODE_SPECIAL_CONFIG", "Usando configuración especial para código complejo - omitiendo escalado estándar");
            }
        }
    }

    /// <summary>
    /// Settings for one border side. The defaults, a visible 1-pixel solid black line, remain for
    /// any token Parse cannot read.
    /// </summary>
    public class BorderStyle
    {
        public float Width { get; set; } = 1.0f;
        public Color Color { get; set; } = Color.Black;
        public DashStyle DashStyle { get; set; } = DashStyle.Solid;
        public bool IsVisible { get; set; } = true;

        /// <summary>
        /// Reads a CSS-like "width style color" string split on whitespace, e.g. "2px dashed
        /// #FF0000" gives width 2, DashStyle.Dash and red. Null or whitespace input returns null,
        /// which GetCachedPen treats as no border, and tokens after the third are ignored.
        /// </summary>
        public static BorderStyle Parse(string borderStyle)
        {
            if (string.IsNullOrWhiteSpace(borderStyle))
                return null;

            var style = new BorderStyle();
            var parts = System.Text.RegularExpressions.Regex.Split(borderStyle.Trim(), @"\s+");

            if (parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]))
            {
                string widthStr = parts[0].ToLower();
                if (widthStr.EndsWith("px"))
                {
                    // Only a "px" suffix, in any letter case, is removed. Another unit such as
                    // "2pt" leaves the token unparseable, so the width stays 1.
                    widthStr = widthStr.Substring(0, widthStr.Length - 2);
                }

                // An unparseable width keeps the default of 1. A width of 0 or less hides the
                // border while keeping the parsed value. The template always writes '.' as the
                // decimal point, whatever the culture the program runs under.
                if (float.TryParse(widthStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float width))
                {
                    style.Width = width;
                    style.IsVisible = width > 0;
                }
            }

            if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]))
            {
                // Unknown style names such as "double" fall back to Solid, the same as an explicit
                // "solid".
                switch (parts[1].ToLower())
                {
                    case "dotted":
                        style.DashStyle = DashStyle.Dot;
                        break;
                    case "dashed":
                        style.DashStyle = DashStyle.Dash;
                        break;
                    case "solid":
                        style.DashStyle = DashStyle.Solid;
                        break;
                    default:
                        style.DashStyle = DashStyle.Solid;
                        break;
                }
            }

            if (parts.Length > 2 && !string.IsNullOrWhiteSpace(parts[2]))
            {
                try
                {
                    // FromHtml accepts hex forms such as "#FF0000" and named colours such as
                    // "red". Anything that makes it throw leaves the border black.
                    style.Color = System.Drawing.ColorTranslator.FromHtml(parts[2]);
                }
                catch
                {
                    style.Color = Color.Black;
                }
            }

            return style;
        }
    }

    /// <summary>
    /// Holds the four resolved sides. A side left null gets no pen from GetCachedPen, so nothing is
    /// drawn for it.
    /// </summary>
    public class BorderInfo
    {
        public BorderStyle Top { get; set; }
        public BorderStyle Right { get; set; }
        public BorderStyle Bottom { get; set; }
        public BorderStyle Left { get; set; }

        /// <summary>
        /// Fills sides from element.Border first, then lets each non-empty BorderTop, BorderRight,
        /// BorderBottom or BorderLeft replace its side, so per-side strings win over the shorthand.
        /// element must not be null, and with no border strings at all every side stays null.
        /// </summary>
        public static BorderInfo FromElement(LayoutElement element)
        {
            var borderInfo = new BorderInfo();

            if (!string.IsNullOrWhiteSpace(element.Border))
            {
                var borderParts = System.Text.RegularExpressions.Regex.Split(element.Border.Trim(), @"\s+");
                // Three or fewer tokens describe one border for all sides. The four properties
                // then share a single BorderStyle instance, so a change made through one side
                // shows on all four.
                if (borderParts.Length <= 3)
                {
                    var border = BorderStyle.Parse(element.Border);
                    borderInfo.Top = border;
                    borderInfo.Right = border;
                    borderInfo.Bottom = border;
                    borderInfo.Left = border;
                }
                else
                {
                    // Four or more tokens are read as top, right, bottom and left widths, then an
                    // optional style and colour for every side. For example, "1 2px 3 4 dotted
                    // red" gives widths 1, 2, 3 and 4, each dotted red, and a width token that
                    // does not parse keeps 1.
                    float topWidth = 1, rightWidth = 1, bottomWidth = 1, leftWidth = 1;
                    
                    for (int i = 0; i < 4 && i < borderParts.Length; i++)
                    {
                        string widthStr = borderParts[i].ToLower();
                        if (widthStr.EndsWith("px"))
                        {
                            widthStr = widthStr.Substring(0, widthStr.Length - 2);
                        }

                        if (float.TryParse(widthStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float width))
                        {
                            switch (i)
                            {
                                case 0: topWidth = width; break;
                                case 1: rightWidth = width; break;
                                case 2: bottomWidth = width; break;
                                case 3: leftWidth = width; break;
                            }
                        }
                    }

                    // Missing style and colour tokens default to "solid" and "black", which Parse
                    // reads as Solid and black.
                    string commonStyle = borderParts.Length > 4 ? borderParts[4] : "solid";
                    string commonColor = borderParts.Length > 5 ? borderParts[5] : "black";

                    // The width is formatted back into text and parsed again, so both steps use
                    // the invariant culture consistently.
                    borderInfo.Top = BorderStyle.Parse(FormattableString.Invariant($"{topWidth}px {commonStyle} {commonColor}"));
                    borderInfo.Right = BorderStyle.Parse(FormattableString.Invariant($"{rightWidth}px {commonStyle} {commonColor}"));
                    borderInfo.Bottom = BorderStyle.Parse(FormattableString.Invariant($"{bottomWidth}px {commonStyle} {commonColor}"));
                    borderInfo.Left = BorderStyle.Parse(FormattableString.Invariant($"{leftWidth}px {commonStyle} {commonColor}"));
                }
            }

            if (!string.IsNullOrWhiteSpace(element.BorderTop))
                borderInfo.Top = BorderStyle.Parse(element.BorderTop);
            if (!string.IsNullOrWhiteSpace(element.BorderRight))
                borderInfo.Right = BorderStyle.Parse(element.BorderRight);
            if (!string.IsNullOrWhiteSpace(element.BorderBottom))
                borderInfo.Bottom = BorderStyle.Parse(element.BorderBottom);
            if (!string.IsNullOrWhiteSpace(element.BorderLeft))
                borderInfo.Left = BorderStyle.Parse(element.BorderLeft);

            return borderInfo;
        }
    }

    /// <summary>
    /// Process-wide caches shared by every caller. A returned object may also be in use elsewhere,
    /// so callers must not dispose or change it, and each Get method trims its cache before the
    /// lookup.
    /// </summary>
    public class CacheGrid
    {
        /// <summary>
        /// Keys are built from the raw arguments, so "Bold" and "bold" make two entries holding
        /// equal fonts.
        /// </summary>
        private static Dictionary<string, Font> fontCache = new Dictionary<string, Font>();
        private static Dictionary<Color, Brush> brushCache = new Dictionary<Color, Brush>();
        private static Dictionary<string, StringFormat> formatCache = new Dictionary<string, StringFormat>();
        private static Dictionary<string, System.Drawing.Pen> penCache = new Dictionary<string, System.Drawing.Pen>();
        /// <summary>
        /// Only this class can set ContentBounds; besides its initial value, its only assignment
        /// resets it to Rectangle.Empty in ClearAllCaches.
        /// </summary>
        public static System.Drawing.Rectangle ContentBounds { get; private set; } = System.Drawing.Rectangle.Empty;
        /// <summary>
        /// Style matching ignores case and recognises "bold", "italic", and "bold,italic" or
        /// "italic,bold" without spaces. Anything else, including null, gives Regular.
        /// </summary>
        public static Font GetCachedFont(string family, float size, string style = "Regular")
        {
            string key = $"{family}_{size}_{style}";
            // Trimming runs before the lookup, so when the cache is full an entry requested
            // earlier can be evicted and then created again.
            CheckAndCleanFontCache();
            if (!fontCache.ContainsKey(key))
            {
                System.Drawing.FontStyle fontStyle = System.Drawing.FontStyle.Regular;
                if (!string.IsNullOrEmpty(style))
                {
                    switch (style.ToLower())
                    {
                        case "bold":
                            fontStyle = System.Drawing.FontStyle.Bold;
                            break;
                        case "italic":
                            fontStyle = System.Drawing.FontStyle.Italic;
                            break;
                        case "bold,italic":
                        case "italic,bold":
                            fontStyle = System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic;
                            break;
                        default:
                            fontStyle = System.Drawing.FontStyle.Regular;
                            break;
                    }
                }
                fontCache[key] = new Font(family, size, fontStyle);
            }
            return fontCache[key];
        }

        /// <summary>
        /// Color is the key itself, so this cache needs its own trimming helper instead of the
        /// string-keyed one.
        /// </summary>
        public static Brush GetCachedBrush(Color color)
        {
            CheckAndCleanBrushCache();
            if (!brushCache.ContainsKey(color))
            {
                brushCache[color] = new SolidBrush(color);
            }
            return brushCache[color];
        }

        /// <summary>
        /// Maps "center"/"right" and "middle"/"bottom", ignoring case, to Center/Far; any other
        /// value, including null, aligns to Near. Every format trims at word boundaries and
        /// measures trailing spaces.
        /// </summary>
        public static StringFormat GetCachedStringFormat(string horizontalAlign, string verticalAlign)
        {
            string key = $"{horizontalAlign}_{verticalAlign}";
            CheckAndCleanFormatCache();
            if (!formatCache.ContainsKey(key))
            {
                StringFormat format = new StringFormat();
                if (horizontalAlign?.ToLower() == "center")
                    format.Alignment = StringAlignment.Center;
                else if (horizontalAlign?.ToLower() == "right")
                    format.Alignment = StringAlignment.Far;
                else
                    format.Alignment = StringAlignment.Near;
                if (verticalAlign?.ToLower() == "middle")
                    format.LineAlignment = StringAlignment.Center;
                else if (verticalAlign?.ToLower() == "bottom")
                    format.LineAlignment = StringAlignment.Far;
                else
                    format.LineAlignment = StringAlignment.Near;
                format.Trimming = StringTrimming.Word;
                format.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.MeasureTrailingSpaces;
                formatCache[key] = format;
            }
            return formatCache[key];
        }

        /// <summary>
        /// Null or invisible styles return null, so callers must check before drawing. Styles with
        /// the same width, dash style and ARGB colour share one Pen, e.g. a 2px dashed red border
        /// on two elements.
        /// </summary>
        public static System.Drawing.Pen GetCachedPen(BorderStyle borderStyle)
        {
            if (borderStyle == null || !borderStyle.IsVisible)
                return null;

            string key = $"{borderStyle.Width}_{borderStyle.DashStyle}_{borderStyle.Color.ToArgb()}";
            CheckAndCleanPenCache();
            if (!penCache.ContainsKey(key))
            {
                var pen = new System.Drawing.Pen(borderStyle.Color, borderStyle.Width);
                pen.DashStyle = borderStyle.DashStyle;
                // Center alignment lays the line across the border edge, and flat caps end each
                // dash exactly at its endpoints.
                pen.Alignment = System.Drawing.Drawing2D.PenAlignment.Center;
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Flat;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Flat;
                penCache[key] = pen;
            }
            return penCache[key];
        }

        /// <summary>
        /// When the font cache reaches its maximum, it is cut down to 50 entries before the lookup;
        /// nothing is removed if it holds 50 or fewer.
        /// </summary>
        private static void CheckAndCleanFontCache()
        {
            if (fontCache.Count >= Constants.Cache.MAX_FONT_CACHE_SIZE)
            {
                Logger.Debug("CACHE_FONT_CLEANUP", $"Limpiando cache de fuentes: {fontCache.Count} elementos");
                CleanOldestCacheEntries(fontCache, 50);
            }
        }

        private static void CheckAndCleanBrushCache()
        {
            if (brushCache.Count >= Constants.Cache.MAX_BRUSH_CACHE_SIZE)
            {
                Logger.Debug("CACHE_BRUSH_CLEANUP", $"Limpiando cache de pinceles: {brushCache.Count} elementos");
                CleanOldestBrushCacheEntries(brushCache, 25);
            }
        }

        private static void CheckAndCleanFormatCache()
        {
            if (formatCache.Count >= Constants.Cache.MAX_FORMAT_CACHE_SIZE)
            {
                Logger.Debug("CACHE_FORMAT_CLEANUP", $"Limpiando cache de formatos: {formatCache.Count} elementos");
                CleanOldestCacheEntries(formatCache, 40);
            }
        }

        private static void CheckAndCleanPenCache()
        {
            if (penCache.Count >= Constants.Cache.MAX_PEN_CACHE_SIZE)
            {
                Logger.Debug("CACHE_PEN_CLEANUP", $"Limpiando cache de plumas: {penCache.Count} elementos");
                CleanOldestCacheEntries(penCache, 25);
            }
        }

        /// <summary>
        /// Removes keys from the start of the dictionary's enumeration until targetSize remain,
        /// e.g. 60 entries with a target of 50 drops the first 10. The keys are copied to a list
        /// first, because a Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static void CleanOldestCacheEntries<T>(Dictionary<string, T> cache, int targetSize) where T : IDisposable
        {
            if (cache.Count <= targetSize) return;

            var keysToRemove = cache.Keys.Take(cache.Count - targetSize).ToList();
            
            foreach (var key in keysToRemove)
            {
                try
                {
                    // An evicted object is only removed, not disposed: a caller may still hold the
                    // instance handed out earlier, and the garbage collector releases it later.
                    cache.Remove(key);
                }
                catch (Exception ex)
                {
                    Logger.Debug("CACHE_CLEANUP_ERROR", $"Error limpiando entrada de cache: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Same trimming as CleanOldestCacheEntries, for the Color-keyed brush cache.
        /// </summary>
        private static void CleanOldestBrushCacheEntries(Dictionary<Color, Brush> cache, int targetSize)
        {
            if (cache.Count <= targetSize) return;
            var keysToRemove = cache.Keys.Take(cache.Count - targetSize).ToList();
            foreach (var key in keysToRemove)
            {
                try
                {
                    cache.Remove(key);
                }
                catch (Exception ex)
                {
                    Logger.Debug("CACHE_CLEANUP_ERROR", $"Error limpiando entrada de cache: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Disposes every cached object and empties all four caches. Any Font, Brush, StringFormat
        /// or Pen handed out earlier is disposed too, so callers must fetch new ones afterwards. If
        /// a step throws, the caches after it are left as they are and the error is logged.
        /// </summary>
        public static void ClearAllCaches()
        {
            try
            {
                Logger.Debug("CACHE_CLEAR_ALL", "Limpiando todos los caches");
                foreach (var font in fontCache.Values)
                {
                    SafeOperations.DisposeGraphicsResources(font);
                }
                fontCache.Clear();

                foreach (var brush in brushCache.Values)
                {
                    SafeOperations.DisposeGraphicsResources(brush);
                }
                brushCache.Clear();

                foreach (var format in formatCache.Values)
                {
                    SafeOperations.DisposeGraphicsResources(format);
                }
                formatCache.Clear();

                foreach (var pen in penCache.Values)
                {
                    SafeOperations.DisposeGraphicsResources(pen);
                }
                penCache.Clear();

                ContentBounds = System.Drawing.Rectangle.Empty;
                
                Logger.Success("CACHE_CLEAR_SUCCESS", "Todos los caches limpiados exitosamente");
            }
            catch (Exception ex)
            {
                Logger.Error("CACHE_CLEAR_ERROR", "Error limpiando caches: " + ex.Message);
            }
        }
    }
}
