/*
 * End-to-end tests drive the program through Bootstrap.Main or run the executable alone under
 * Mono. They check exit codes, the stderr format, PDFs reaching the printer folder, the filled
 * template JSON and rendered pixels. The preview test runs a Windows Forms timer that inspects and
 * operates the open preview window while Main blocks, then presses Print so that Main can return.
 * Rendering tests draw small JSON layouts at 400 by 300 and probe regions whose coordinates follow
 * from the section and grid sizes.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;
using static LabelDesigner.Tests.Ayuda;

namespace LabelDesigner.Tests
{
    // Una prueba corta por trabajo (J1-J12 de JOBS.md)
    public class JobTests
    {
        /// <summary>
        /// Pre-order walk: the element itself, then each child's subtree depth-first, so assertions
        /// can search the whole tree.
        /// </summary>
        static IEnumerable<LayoutElement> All(LayoutElement e) => new[] { e }.Concat(e.Children.SelectMany(All));

        /// <summary>
        /// Counts pixels exactly equal to opaque white by mapping index i to x = i % width, y = i /
        /// width; on a 400-wide bitmap, i = 401 is pixel (1, 1).
        /// </summary>
        static int White(Bitmap b) => Enumerable.Range(0, b.Width * b.Height).Count(i => b.GetPixel(i % b.Width, i / b.Width).ToArgb() == Color.White.ToArgb());

        /// <summary>
        /// Returns every descendant control but not the root, so nested labels, panels and buttons
        /// can be found by type.
        /// </summary>
        static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));

        [Fact]
        public void J1_Fastcheck_WinsOverInvalidArguments()
        {
            // The fast-check flag decides the exit code, 95, even with a malformed argument and a
            // print request present.
            Assert.Equal(95, Bootstrap.Main(new[] { "=roto", "-FastCheck", "print=true" }));
        }

        [Fact]
        public void J2_Print_ReachesDefaultPrinter()
        {
            int before = PdfCount();
            Assert.Equal(0, Bootstrap.Main(new[] { "print=true", "OD_BARCODE=4711" }));
            Assert.True(WaitForPdf(before), "no llegó ningún PDF a la impresora");
        }

        [Fact]
        public void J3_Preview_ZoomFitAreasAndPrintButton()
        {
            int before = PdfCount();
            // Starts as a failure message, so the test fails if the handler never reaches its
            // checks.
            string failure = "la vista previa no se mostró";
            var timer = new Timer { Interval = 200 };
            // The tick runs on the message loop started inside Main, so it can touch the form; it
            // returns early until the window exists and its info label has been filled.
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Vista previa de etiqueta");
                if (form == null) return;
                var all = Controls(form).ToList();
                var info = all.OfType<Label>().First(l => l.Text.StartsWith("Dimensiones"));
                if (!info.Text.Contains("Contenido")) return; // aún no se ha pintado
                timer.Stop();
                // Assertion exceptions are caught and stored because one thrown from a tick would
                // never reach the test method.
                try
                {
                    var res = new System.Drawing.Printing.PrintDocument().DefaultPageSettings.PrinterResolution;
                    // Expects the average of the horizontal and vertical resolution with integer
                    // division: 203 and 204 DPI give 203.
                    Assert.Contains($"@ {(res.X + res.Y) / 2}DPI", info.Text);
                    var panel = all.OfType<Panel>().Single(p => p.BackColor == Color.White);
                    var zoom = all.OfType<ComboBox>().Single();
                    Assert.Equal(new[] { "50%", "75%", "100%", "125%", "150%", "200%" }, zoom.Items.Cast<string>());
                    Size normal = panel.Size;
                    zoom.SelectedItem = "200%";
                    // Doubling at 200% means the panel's starting size must be its 100% size.
                    Assert.Equal(normal.Width * 2, panel.Width);

                    all.OfType<Button>().Single(b => b.Text == "Ajustar").PerformClick();
                    // Fit keeps the panel within the client area less 120 pixels of height and 80
                    // of width and fills at least 90% of one of them: an 800 by 600 client allows
                    // up to 720 by 480 and needs 432 high or 648 wide.
                    Assert.True(panel.Height <= form.ClientSize.Height - 120 && panel.Width <= form.ClientSize.Width - 80);
                    Assert.True(panel.Height >= (form.ClientSize.Height - 120) * 0.9 || panel.Width >= (form.ClientSize.Width - 80) * 0.9);

                    var rect = new Rectangle(0, 0, panel.Width, panel.Height);
                    var plain = new Bitmap(panel.Width, panel.Height);
                    panel.DrawToBitmap(plain, rect);
                    all.OfType<CheckBox>().Single(c => c.Text == "Mostrar áreas").Checked = true;
                    var tinted = new Bitmap(panel.Width, panel.Height);
                    panel.DrawToBitmap(tinted, rect);
                    Assert.True(Any(plain, rect, Dark), "la etiqueta no se dibujó");
                    // With areas shown, fewer than half as many pure white pixels may remain as in
                    // the plain drawing.
                    Assert.True(White(tinted) < White(plain) / 2, "las secciones no se colorearon");
                    failure = null;
                }
                catch (System.Exception ex) { failure = ex.Message; }
                // Print is pressed even after a failure, so the preview closes and Main returns.
                all.OfType<Button>().Single(b => b.Text == "Imprimir").PerformClick();
            };
            timer.Start();
            int code = Bootstrap.Main(new[] { "OD_BARCODE=4711" });
            timer.Dispose();
            Assert.Null(failure);
            Assert.Equal(0, code);
            Assert.True(WaitForPdf(before), "Imprimir no envió la etiqueta");
        }

        [Fact]
        public void J4_FillData_UserValuesSamplesAndReservedKeys()
        {
            // Covers a value containing '=', which keeps everything after the first one; a value
            // with quotes and a backslash; and the reserved keys template, mt and print, which
            // must not reach the replacement data.
            var data = Parse("cliente=ACME=SA", "LOGO=http://localhost:1/logo.png", "template=2", "mt=-3", "print=false", @"OBSERVACIONES=Dejar en ""porteria"" C:\caja");
            var layout = Fill(data, out string json);
            Assert.Contains(All(layout), e => e.Content == @"Dejar en ""porteria"" C:\caja");
            Assert.Contains("CLIENTE: ACME=SA", json);
            Assert.Contains("\"content\": \"http://localhost:1/logo.png\"", json);
            // A field that was not given is filled with sample text, and no ${...} placeholder may
            // remain.
            Assert.Contains("ALTO HOSPICIO", json);
            Assert.DoesNotContain("${", json);
            Assert.DoesNotContain(data.Keys, k => k == "TEMPLATE" || k == "MT" || k == "PRINT");
        }

        [Fact]
        public void J5_Cedible_DualTemplateWithSecondBarcode()
        {
            // A true CEDIBLE selects the 11.5 cm template, whose barcode container holds the OD
            // and CED codes in that order.
            var layout = Fill(Parse("CEDIBLE=true", "OD_BARCODE=555666", "CED_BARCODE=987654321"), out _);
            Assert.Equal(11.5, layout.WidthCm);
            var codes = layout.Children.Single(c => c.Name.Contains("barcode")).Children;
            Assert.Equal(new[] { "555666", "987654321" }, codes.Select(c => c.Content));
            Assert.Contains(All(layout), e => e.Content == "00000000\n(CEDIBLE)");
        }

        [Fact]
        public void J6_TemplateLoading_CachedLocallyOrExit2()
        {
            string cache = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "template", "ShippingLabelTemplate4_SingleBarcodeV4.json");
            // Removing the cached copy forces LoadJsonTemplate to produce the template again and
            // write it back under the template folder beside the test binaries.
            File.Delete(cache);
            Assert.Contains("${OD_BARCODE}", LabelUtils.LoadJsonTemplate(new Dictionary<string, string>(), Settings));
            Assert.True(File.Exists(cache));

            // Without a template beside it, the lone executable must exit with 2 and print a
            // TEMPLATE_ERROR line.
            var (code, stderr) = RunAlone(false, "print=true");
            Assert.Equal(2, code);
            Assert.Contains("[ERROR] [TEMPLATE_ERROR]", stderr);
        }

        [Fact]
        public void J7_Margins_DetectedFromDefaultPrinter()
        {
            var doc = new System.Drawing.Printing.PrintDocument();
            // These two checks are preconditions on the machine's default printer; the detected
            // margins are then expected to be 15 on every side.
            Assert.True(doc.DefaultPageSettings.PrinterResolution.X >= 200);
            Assert.True(doc.DefaultPageSettings.HardMarginX < 13 && doc.DefaultPageSettings.HardMarginY < 13);
            Printer.DetectPrinterMargins(doc, out int left, out int right, out int top, out int bottom);
            Assert.Equal(new[] { 15, 15, 15, 15 }, new[] { left, right, top, bottom });
        }

        [Fact]
        public void J8_DebugVisuals_DepthOutlinesAndGridLines()
        {
            try
            {
                // The flag is written straight into the static Program.ShowDebugVisuals through
                // the out argument, and the finally block resets it so later renders run without
                // debug visuals.
                CLIUtils.ParseCommandLineArgs(out Program.ShowDebugVisuals, out _, out _, out _, out _, out _, out _, out _, out _, new[] { "-debugVisual" });
                var bmp = Render("{'children':[{'name':'s','heightPercent':1,'rows':2,'columns':2,'children':[{'name':'c','row':0,'column':0}]}]}");
                // In the 400 by 300 render the section covers everything and its 2 by 2 grid has
                // 200 by 150 cells. The test expects a blue outline along the top edge, a green
                // one along the bottom of the single cell at row 0, column 0, and lines with equal
                // red and green between 180 and 240 in the empty right column near y 150.
                Assert.True(Any(bmp, new Rectangle(250, 0, 150, 2), c => c.B > 100 && c.R < 60 && c.G < 60), "sin contorno de profundidad 1");
                Assert.True(Any(bmp, new Rectangle(0, 145, 200, 4), c => c.G > 70 && c.R < 50 && c.B < 50), "sin contorno de profundidad 2");
                Assert.True(Any(bmp, new Rectangle(250, 148, 100, 4), c => c.R > 180 && c.R < 240 && c.R == c.G), "sin líneas de la grilla");
            }
            finally { Program.ShowDebugVisuals = false; }
        }

        [Fact]
        public void J9_Layout_SectionsGridBordersAndText()
        {
            var bmp = Render(@"{'children':[
                {'name':'texto','heightPercent':0.5,'children':[{'name':'t','content':'HOLA','fontSize':20,'fontColor':'#0000FF','textAlign':'center','textVerticalAlign':'middle'}]},
                {'name':'tabla','heightPercent':0.5,'rows':2,'columns':2,'children':[{'name':'c','row':1,'column':0,'colSpan':2,'borderTop':'2px solid #FF0000'}]}]}");
            // The top section spans y 0 to 150; centred blue text is expected in the middle and
            // nowhere in the left 120 pixels.
            Assert.True(Any(bmp, new Rectangle(150, 50, 100, 50), Blue), "texto centrado ausente");
            Assert.False(Any(bmp, new Rectangle(0, 0, 120, 150), Blue));
            // The table rows are 75 pixels tall, so row 1 starts at y 225. Its top border must
            // reach both ends of the width because colSpan 2 covers both columns, and no red may
            // appear above y 220.
            Assert.True(Any(bmp, new Rectangle(0, 223, 10, 5), Red) && Any(bmp, new Rectangle(390, 223, 10, 5), Red), "borde de la celda extendida ausente");
            Assert.False(Any(bmp, new Rectangle(0, 0, 400, 220), Red));

            string texto = "{'children':[{'name':'s','heightPercent':1,'children':[{'name':'t','content':'HOLA','fontSize':20,'fontStyle':'ESTILO'}]}]}";
            // Bold strokes cover more pixels, so the bold render must leave fewer white pixels
            // than the regular one.
            Assert.True(White(Render(texto.Replace("ESTILO", "Bold"))) < White(Render(texto.Replace("ESTILO", "Regular"))), "el estilo de la fuente no se respetó");
        }

        [Fact]
        public void J10_Barcode_DrawnAndReadBack()
        {
            // The element named od_barcode is drawn as a barcode and must decode back to its
            // content.
            var bmp = Render("{'children':[{'name':'s','heightPercent':1,'children':[{'name':'od_barcode','content':'12345-678'}]}]}", 500, 150);
            var result = Decode(bmp);
            Assert.Equal("12345-678", result?.Text);
        }

        [Fact]
        public void J11_ErrorReporting_NoPrinterGivesExit4()
        {
            // The unreachable CUPS socket makes printing fail with exit code 4. Every non-blank
            // stderr line must carry a millisecond timestamp, an ERROR or FATAL level and an
            // upper-case code.
            var (code, stderr) = RunAlone(true, "print=true", "/nonexistent/cups.sock");
            Assert.Equal(4, code);
            Assert.Contains("[ERROR] [PROCESSING_FAILED]", stderr);
            var lines = stderr.Split('\n').Where(l => l.Trim().Length > 0);
            Assert.All(lines, l => Assert.Matches(new Regex(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\] \[(ERROR|FATAL)\] \[[A-Z_]+\] "), l));
        }

        [Fact]
        public void J12_SingleFile_ExeAloneStartsAndPrints()
        {
            int before = PdfCount();
            var (code, stderr) = RunAlone(true, "print=true OD_BARCODE=4711");
            // stderr is the failure message, so a non-zero exit shows why.
            Assert.True(code == 0, stderr);
            Assert.True(WaitForPdf(before));
        }
    }
}
