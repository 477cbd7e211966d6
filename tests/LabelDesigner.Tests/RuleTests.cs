/*
 * Rule tests pin down smaller behaviours: argument parsing, the choice of the cedible template and
 * its second barcode, barcode symbology, border parsing, grid and horizontal layout, and image
 * loading. Most tests either call the program's parsers directly or render a JSON layout with the
 * shared helpers and probe pixels. ImageRules starts a local HTTP listener on a free port for each
 * test instance, serves a green PNG on one path and plain text on any other, and closes the
 * listener on dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Xunit;
using static LabelDesigner.Tests.Ayuda;

namespace LabelDesigner.Tests
{
    // Reglas de los argumentos de línea de comandos
    public class ArgumentRules
    {
        [Fact]
        public void FlagsAnyCase_InvalidValuesDropped_KeysUpperCased()
        {
            // Flags match in any case. Template 9 falls back to 4, the negative and non-numeric
            // margins and the text and -otro arguments are dropped, and CLIENTE keeps everything
            // after its first '='.
            CLIUtils.ParseCommandLineArgs(out bool debug, out int template, out _, out _, out _, out _, out bool auto, out bool print,
                out var data, new[] { "-DEBUGVISUAL", "PRINT=TRUE", "template=9", "mt=-3", "Mb=x", "text=true", "-otro=1", "cliente=A=B" });
            Assert.True(debug);
            Assert.True(print);
            Assert.Equal(4, template);
            // Auto margins stay on because neither margin value was valid.
            Assert.True(auto);
            Assert.Equal(new[] { "CLIENTE" }, data.Keys);
            Assert.Equal("A=B", data["CLIENTE"]);
        }

        [Fact]
        public void AnyMarginOrNoAutoMargins_TurnsDetectionOff()
        {
            // One valid margin sets only that side and turns automatic detection off; the other
            // three remain 0.
            CLIUtils.ParseCommandLineArgs(out _, out _, out int mt, out int mb, out int ml, out int mr, out bool auto, out _, out _, new[] { "ml=7" });
            Assert.False(auto);
            Assert.Equal(new[] { 0, 0, 7, 0 }, new[] { mt, mb, ml, mr });
            CLIUtils.ParseCommandLineArgs(out _, out _, out _, out _, out _, out _, out auto, out _, out _, new[] { "-noautomargins" });
            Assert.False(auto);
        }
    }

    // Elección del template y del segundo código de barras
    public class CedibleRules
    {
        /// <summary>
        /// Keeps only the filled JSON text from the shared helper.
        /// </summary>
        static string Fill(params string[] args)
        {
            Ayuda.Fill(Parse(args), out string json);
            return json;
        }

        [Fact]
        public void TemplateChoice_FollowsCedibleWords()
        {
            // 'sí' picks the 11.5 cm dual template and 'no' the 10.5 cm one.
            Assert.Equal(11.5, JsonConvert.DeserializeObject<LayoutElement>(Fill("CEDIBLE=sí"), Settings).WidthCm);
            Assert.Equal(10.5, JsonConvert.DeserializeObject<LayoutElement>(Fill("CEDIBLE=no"), Settings).WidthCm);
        }

        [Fact]
        public void CedBarcode_FallsBackToReferenceThenOdBarcode()
        {
            // Without CED_BARCODE, the second code takes ID_REFERENCIA; without that as well, it
            // becomes CED- followed by OD_BARCODE.
            Assert.Contains("\"content\": \"REF9\"", Fill("CEDIBLE=1", "ID_REFERENCIA=REF9"));
            Assert.Contains("\"content\": \"CED-4711\"", Fill("CEDIBLE=true", "OD_BARCODE=4711"));
        }

        [Fact]
        public void YesChoosesDualOnly_SecondBarcodeEmptiedAndNormal()
        {
            // 'yes' still selects the dual template, but the second barcode is emptied and the
            // label reads NORMAL, even though CED_BARCODE is given.
            string json = Fill("CEDIBLE=yes", "CED_BARCODE=X");
            Assert.Equal(11.5, JsonConvert.DeserializeObject<LayoutElement>(json, Settings).WidthCm);
            Assert.Contains("\"content\": \"\"", json);
            Assert.Contains("(NORMAL)", json);
        }
    }

    // Símbolos elegidos por el generador y su lectura de vuelta
    public class BarcodeRules
    {
        [Theory]
        [InlineData("12345-678", "CODE_128", "12345-678")]
        [InlineData("1234567890", "ITF", "1234567890")]
        [InlineData("123456789", "CODE_128", "123456789")]
        [InlineData("abc123", "CODE_39", "ABC123")]
        [InlineData("7", "CODE_39", "007")]
        [InlineData("ABCDEFGHIJABCDEFGHIJABCDEFGHIJABCDEFGHIJK", "CODE_128", "ABCDEFGHIJABCDEFGHIJABCDEFGHIJABCDEFGHIJK")]
        public void Symbology_FollowsTheText(string text, string format, string decoded)
        {
            // In these cases, 1234567890 gives ITF; nine digits or text with a hyphen give
            // CODE_128; abc123 gives CODE_39 read back upper-cased; '7' gives CODE_39 read back as
            // '007'; and the 41-character text gives CODE_128.
            var result = Decode(BarcodeGenerator.GenerateBarcode(text, 1000, 100).Image);
            // A null result makes this comparison fail first, so the next line only runs on a
            // decoded barcode.
            Assert.Equal(format, result?.BarcodeFormat.ToString());
            Assert.Equal(decoded, result.Text);
        }

        [Fact]
        public void Blank_GivesOnePixel()
        {
            // Whitespace-only text yields a 1 by 1 image.
            Assert.Equal(new Size(1, 1), BarcodeGenerator.GenerateBarcode("  ", 300, 100).Image.Size);
        }

        [Fact]
        public void AsteriskContent_IsBarcodeWhateverTheName()
        {
            // Asterisks are the Code 39 start and stop characters; content wrapped in them is
            // drawn as a barcode even under the name texto and reads back without them.
            var bmp = Render("{'children':[{'name':'s','heightPercent':1,'children':[{'name':'texto','content':'*AB12*'}]}]}", 500, 150);
            Assert.Equal("AB12", Decode(bmp)?.Text);
        }

        [Fact]
        public void GenerationFailure_DrawsContentInRed()
        {
            // The section is 150 pixels tall and the paddings take 75 plus 75, leaving no room, so
            // generation fails and the content is written in red with no dark bars.
            var bmp = Render("{'children':[{'name':'s','heightPercent':0.5,'children':[{'name':'barcode','content':'ABC','paddingTop':75,'paddingBottom':75}]}]}");
            Assert.True(Any(bmp, new Rectangle(0, 0, 400, 300), Red));
            Assert.False(Any(bmp, new Rectangle(0, 0, 400, 300), Dark));
        }
    }

    // Bordes: atajo, cuatro anchos, lados sueltos
    public class BorderRules
    {
        [Fact]
        public void Shorthand_AppliesToAllSides()
        {
            // A single shorthand sets width, dash style and colour on all four sides.
            var b = BorderInfo.FromElement(new LayoutElement { Border = "2px dashed red" });
            foreach (var side in new[] { b.Top, b.Right, b.Bottom, b.Left })
            {
                Assert.Equal(2f, side.Width);
                Assert.Equal(DashStyle.Dash, side.DashStyle);
                Assert.Equal(Color.Red.ToArgb(), side.Color.ToArgb());
            }
        }

        [Fact]
        public void FourWidths_PerSideOverrides_ZeroHidden()
        {
            // The four widths follow top, right, bottom, left order. BorderRight then replaces the
            // right side, #00FF00 equals Color.Lime, and the 0px left side is hidden.
            var b = BorderInfo.FromElement(new LayoutElement { Border = "1px 2px 3px 0px dotted blue", BorderRight = "5px solid #00FF00" });
            Assert.Equal(new[] { 1f, 5f, 3f }, new[] { b.Top.Width, b.Right.Width, b.Bottom.Width });
            Assert.Equal(DashStyle.Dot, b.Bottom.DashStyle);
            Assert.Equal(Color.Lime.ToArgb(), b.Right.Color.ToArgb());
            Assert.False(b.Left.IsVisible);
        }

        [Fact]
        public void DecimalWidths_SameUnderCommaCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // es-ES uses a comma as the decimal separator, so widths such as 0.5 must parse
                // the same under it; the previous culture is restored in finally.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-ES");
                Assert.Equal(0.5f, BorderStyle.Parse("0.5px solid black").Width);
                var b = BorderInfo.FromElement(new LayoutElement { Border = "0.5px 1.5px 2px 1px" });
                Assert.Equal(new[] { 0.5f, 1.5f, 2f, 1f }, new[] { b.Top.Width, b.Right.Width, b.Bottom.Width, b.Left.Width });
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void BadColour_FallsBackToBlack()
        {
            // An unknown colour name yields black.
            Assert.Equal(Color.Black.ToArgb(), BorderStyle.Parse("1px solid nocolor").Color.ToArgb());
        }
    }

    // Disposición de grillas e hijos horizontales
    public class LayoutRules
    {
        [Fact]
        public void GridSpan_ClippedToGrid_OutOfRangeDropped()
        {
            // Four columns over 400 pixels are 100 wide each. Cell a starts at column 2 and its
            // span of 3 is clipped to columns 2 and 3, so its red border runs from x 200 to 400.
            // Cell b at column 4 lies outside the grid, so no green may appear.
            var bmp = Render(@"{'children':[{'name':'s','heightPercent':1,'rows':1,'columns':4,'children':[
                {'name':'a','row':0,'column':2,'colSpan':3,'border':'2px solid #FF0000'},
                {'name':'b','row':0,'column':4,'border':'2px solid #00AA00'}]}]}");
            Assert.True(Any(bmp, new Rectangle(396, 100, 4, 100), Red), "la celda no llega al borde de la grilla");
            Assert.True(Any(bmp, new Rectangle(198, 100, 4, 100), Red));
            Assert.False(Any(bmp, new Rectangle(0, 0, 400, 300), Green));
        }

        [Theory]
        [InlineData("center", 120, 280)]
        [InlineData("right", 240, 400)]
        public void Horizontal_AlignedInsideContainer(string align, int left, int right)
        {
            // Two 20% children are 80 pixels each, 160 together. Centring leaves (400 - 160) / 2 =
            // 120 on the left, giving 120 to 280, and right alignment gives 240 to 400.
            var bmp = Render(@"{'children':[{'name':'s','heightPercent':1,'orientation':'horizontal','align':'" + align + @"','children':[
                {'name':'a','widthPercent':0.2,'border':'2px solid #FF0000'},{'name':'b','widthPercent':0.2,'border':'2px solid #FF0000'}]}]}");
            Assert.True(Any(bmp, new Rectangle(left - 2, 100, 4, 100), Red), "inicio fuera de lugar");
            Assert.True(Any(bmp, new Rectangle(right - 4, 100, 4, 100), Red), "final fuera de lugar");
            // Nothing red may appear left of the expected start.
            Assert.False(Any(bmp, new Rectangle(0, 100, left - 3, 100), Red));
        }
    }

    // Imágenes servidas por HTTP en la máquina local
    public class ImageRules : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string baseUrl;

        public ImageRules()
        {
            // Binding port 0 lets the system pick a free port, which is then released and reused
            // for the HTTP listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = $"http://localhost:{port}/";
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            // A background thread serves requests, so it never keeps the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, which ends the loop.
                try { ctx = listener.GetContext(); } catch { return; }
                byte[] body;
                // Only /logo.png returns a real image, a 20 by 20 PNG in (0, 160, 0), which the
                // Green predicate accepts; any other path returns text that is not an image.
                if (ctx.Request.Url.AbsolutePath == "/logo.png")
                {
                    using (var bmp = new Bitmap(20, 20))
                    using (var ms = new System.IO.MemoryStream())
                    {
                        using (var g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(0, 160, 0));
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        body = ms.ToArray();
                    }
                }
                else body = System.Text.Encoding.ASCII.GetBytes("no es una imagen");
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() => listener.Close();

        /// <summary>
        /// Builds a one-section layout whose only child has the image URL as its content.
        /// </summary>
        static string Label(string url) => "{'children':[{'name':'logo','heightPercent':1,'children':[{'name':'img','content':'" + url + "'}]}]}";

        [Fact]
        public void ServedImage_IsDrawn()
        {
            var bmp = Render(Label(baseUrl + "logo.png"));
            // The centre pixel of the 400 by 300 render must be covered by the served logo.
            Assert.True(Green(bmp.GetPixel(200, 150)));
        }

        [Fact]
        public void NonImageBytes_GiveRedPlaceholder()
        {
            var bmp = Render(Label(baseUrl + "roto.png"));
            // Bytes that are not an image must leave a red placeholder in the middle region.
            Assert.True(Any(bmp, new Rectangle(100, 100, 200, 100), Red));
        }
    }
}
