using System.Collections.Generic;
using Newtonsoft.Json;
namespace LabelDesigner
{
    /// <summary>
    /// Deserialized from the label template; the defaults here apply only to keys the template
    /// leaves out, since the shared settings ignore missing and null members.
    /// </summary>
    public class LayoutElement
    {
        public string Name { get; set; }               // Nombre del elemento
        /// <summary>
        /// WidthPercent and HeightPercent default to 1.0, so an element that gives no size takes
        /// its whole share.
        /// </summary>
        public double WidthPercent { get; set; } = 1.0;   // Valor predeterminado: 1.0
        public double HeightPercent { get; set; } = 1.0;  // Valor predeterminado: 1.0
        public double WidthCm { get; set; }            // Ancho en centímetros
        public double HeightCm { get; set; }           // Alto en centímetros
        public string Content { get; set; }            // Contenido (texto o código de barras)
        public string FontColor { get; set; } = "Black";
        public string FontFamily { get; set; } = "Arial";
        /// <summary>
        /// Nullable, so a template can set FontSize to null; code reading it has to cope with a
        /// missing value even though the default is 10.
        /// </summary>
        public int? FontSize { get; set; } = 10;       // Valor por defecto
        public string FontStyle { get; set; } = "Regular";
        public string BackgroundColor { get; set; }    // Color de fondo
        public string Orientation { get; set; } = "horizontal";
        public string Align { get; set; } = "left";
        public string VerticalAlign { get; set; } = "top";

        // Propiedades para grid
        public int? Rows { get; set; }
        public int? Columns { get; set; }
        /// <summary>
        /// Row and Column start at 0 and the spans at 1, so an element with no grid keys fills a
        /// single cell in the top-left corner.
        /// </summary>
        public int? Row { get; set; } = 0;
        public int? Column { get; set; } = 0;
        public int? RowSpan { get; set; } = 1;
        public int? ColSpan { get; set; } = 1;

        // Propiedades para alineación de contenido interno
        public string TextAlign { get; set; } = "left";
        public string TextVerticalAlign { get; set; } = "top";

        // Propiedades para padding (internal margin)
        public int PaddingLeft { get; set; } = 2;
        public int PaddingTop { get; set; } = 2;
        public int PaddingRight { get; set; } = 2;
        public int PaddingBottom { get; set; } = 2;

        // Propiedades para bordes
        public string Border { get; set; }
        public string BorderTop { get; set; }
        public string BorderRight { get; set; }
        public string BorderBottom { get; set; }
        public string BorderLeft { get; set; }

        // Controles de texto
        public int? MaxLines { get; set; }
        public bool BreakLines { get; set; } = true;
        public bool TruncateWithEllipsis { get; set; } = false;

        // Elementos anidados
        public List<LayoutElement> Children { get; set; } = new List<LayoutElement>();

        // Constructor
        public LayoutElement()
        {
        }
    }
}
