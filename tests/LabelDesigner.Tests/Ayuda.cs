/*
 * Shared helpers for the test classes. They parse arguments and fill templates through the
 * program's own CLIUtils and LabelUtils, draw a layout JSON onto a white bitmap, search pixel
 * regions with colour predicates and read barcodes back with ZXing. They also launch a lone copy
 * of the executable under Mono. The PDF helpers count files in the PDF folder under HOME, so a
 * test can take the count before printing and then poll until it grows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

// Las pruebas comparten estado estático del programa (flags, cachés, impresora): se ejecutan en serie.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LabelDesigner.Tests
{
    // Utilidades compartidas por las pruebas
    static class Ayuda
    {
        /// <summary>
        /// Default values, nulls and unknown members are ignored, so the short hand-written JSON in
        /// the tests deserializes and any omitted property keeps its default.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        static string PdfDir => Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", "PDF");

        public static int PdfCount() => Directory.Exists(PdfDir) ? Directory.GetFiles(PdfDir, "*.pdf").Length : 0;

        // La cola PDF escribe el archivo de forma asíncrona
        public static bool WaitForPdf(int before)
        {
            // Polls at most 120 times at 250 ms, about 30 seconds, and stops as soon as the count
            // exceeds the earlier count; the final check reports whether it did.
            for (int i = 0; i < 120 && PdfCount() <= before; i++) Thread.Sleep(250);
            return PdfCount() > before;
        }

        public static Dictionary<string, string> Parse(params string[] args)
        {
            // Only the ninth out value, the leftover key/value dictionary, is kept; the flags,
            // template number and margins are discarded.
            CLIUtils.ParseCommandLineArgs(out _, out _, out _, out _, out _, out _, out _, out _, out var data, args);
            return data;
        }

        // Carga y reemplaza como lo hace Program.Main
        public static LayoutElement Fill(Dictionary<string, string> data, out string json)
        {
            json = CLIUtils.ReplaceWithSampleData(LabelUtils.LoadJsonTemplate(data, Settings), "https://logos.example/logos/2222/2222.png", data);
            return JsonConvert.DeserializeObject<LayoutElement>(json, Settings);
        }

        // Dibuja un layout como lo hace el manejador de impresión
        public static Bitmap Render(string json, int width = 400, int height = 300)
        {
            var layout = JsonConvert.DeserializeObject<LayoutElement>(json, Settings);
            var bmp = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                LabelUtils.RenderLayoutToGraphics(g, layout, width, height);
            }
            return bmp;
        }

        public static bool Any(Bitmap bmp, Rectangle area, Func<Color, bool> match)
        {
            // The area is clipped to the bitmap, so rectangles that stick out are allowed; one
            // lying fully outside becomes empty and the method returns false. Example: (390, 223,
            // 20, 5) on a 400-wide bitmap scans x 390 to 399.
            area.Intersect(new Rectangle(0, 0, bmp.Width, bmp.Height));
            for (int x = area.Left; x < area.Right; x++)
                for (int y = area.Top; y < area.Bottom; y++)
                    if (match(bmp.GetPixel(x, y))) return true;
            return false;
        }

        /// <summary>
        /// Each predicate accepts a range of channel values rather than one exact colour, so a
        /// blended edge pixel of the right hue still matches.
        /// </summary>
        public static bool Red(Color c) => c.R > 150 && c.G < 110 && c.B < 110;
        public static bool Green(Color c) => c.G > 100 && c.R < 80 && c.B < 80;
        public static bool Blue(Color c) => c.B > 150 && c.R < 110 && c.G < 110;
        public static bool Dark(Color c) => c.R < 90 && c.G < 90 && c.B < 90;

        public static ZXing.Result Decode(Bitmap bmp)
        {
            var reader = new ZXing.BarcodeReader();
            reader.Options.TryHarder = true;
            // Only these three symbologies are tried, so a barcode drawn in any other format
            // decodes as null.
            reader.Options.PossibleFormats = new[] { ZXing.BarcodeFormat.CODE_128, ZXing.BarcodeFormat.CODE_39, ZXing.BarcodeFormat.ITF };
            return reader.Decode(bmp);
        }

        // Copia LabelDesigner.exe solo (y opcionalmente el template simple) a una carpeta vacía y lo ejecuta con Mono
        public static (int code, string stderr) RunAlone(bool withTemplate, string args, string cupsServer = null)
        {
            // A fresh, uniquely named folder nested a few levels deep makes the copied files the
            // only ones in it and in its parents up to the temp directory.
            string dir = Path.Combine(Path.GetTempPath(), "ld-" + Guid.NewGuid().ToString("N"), "a", "b", "c");
            Directory.CreateDirectory(dir);
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(baseDir, "LabelDesigner.exe"), Path.Combine(dir, "LabelDesigner.exe"));
            if (withTemplate)
                File.Copy(Path.Combine(baseDir, "ShippingLabelTemplate4_SingleBarcodeV4.json"), Path.Combine(dir, "ShippingLabelTemplate4_SingleBarcodeV4.json"));
            var info = new ProcessStartInfo("mono", "LabelDesigner.exe " + args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            if (cupsServer != null) info.EnvironmentVariables["CUPS_SERVER"] = cupsServer;
            using (var p = Process.Start(info))
            {
                // Standard output is drained in the background so that a full pipe cannot stall
                // the child while standard error is read to its end.
                p.StandardOutput.ReadToEndAsync();
                string err = p.StandardError.ReadToEnd();
                // Waits up to 180000 ms, three minutes, and fails the test rather than hanging.
                Assert.True(p.WaitForExit(180000), "LabelDesigner.exe no terminó");
                return (p.ExitCode, err);
            }
        }
    }
}
