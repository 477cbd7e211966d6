namespace LabelDesigner
{
    // Constantes centralizadas para eliminar magic numbers en el proyecto
    public static class Constants
    {
        // URLs por defecto (no hardcoded en múltiples archivos)
        public static class Urls
        {
            public const string DEFAULT_LOGO_URL = "https://files.example/label-storage/logos/2222/2222.png";
            public const string TEMPLATE_BASE_URL = "https://files.example/label-storage/printer-templates/";

            // Template actual con código de barras doble (por defecto)
            public const string TEMPLATE_DUAL_BARCODE = "ShippingLabelTemplate4V2.json";

            // Template base para evolucionar con código de barras único y cajas porcentuales
            public const string TEMPLATE_SINGLE_BARCODE = "ShippingLabelTemplate4_SingleBarcodeV4.json";
        }

        // Límites de caché
        public static class Cache
        {
            /// <summary>
            /// Upper limits on cache entries for fonts, brushes, pens and string formats.
            /// </summary>
            public const int MAX_FONT_CACHE_SIZE = 100;
            public const int MAX_BRUSH_CACHE_SIZE = 50;
            public const int MAX_PEN_CACHE_SIZE = 50;
            public const int MAX_FORMAT_CACHE_SIZE = 80;
        }

        // Templates y configuraciones
        public static class Templates
        {
            public const int DEFAULT_TEMPLATE_NUMBER = 4;
            public const int MIN_TEMPLATE_NUMBER = 1;
            public const int MAX_TEMPLATE_NUMBER = 4;
        }

        // Configuración de impresión
        public static class Printing
        {
            /// <summary>
            /// The margin is measured in points.
            /// </summary>
            public const int DEFAULT_SAFETY_MARGIN = 3; // puntos
            public const int HIGH_RESOLUTION_DPI_THRESHOLD = 200;
            public const int DEFAULT_DPI_FALLBACK = 96;
        }

        // Timeouts y límites de red
        public static class Http
        {
            public const int DEFAULT_TIMEOUT_SECONDS = 10;
            public const int TEMPLATE_DOWNLOAD_TIMEOUT_SECONDS = 30;
        }

        // Parámetros del generador de códigos de barras
        public static class Barcode
        {
            public const int MIN_NUMERIC_LENGTH_FOR_ITF = 8;
            public const int MAX_LONG_BARCODE_LENGTH = 40;
            public const int MAX_COMPLEX_BARCODE_LENGTH = 30;

            /// <summary>
            /// Thresholds for hyphenated barcodes: "extreme" means five segments, which is four
            /// hyphens.
            /// </summary>
            public const int MIN_EXTREME_SEGMENTS = 5;
            public const int MIN_COMPLEX_SEGMENTS = 3;
            public const int MIN_HYPHEN_COUNT_FOR_COMPLEX = 2;
            public const int MIN_HYPHEN_COUNT_FOR_EXTREME = 4;
            public const int MIN_COMPLEX_LENGTH = 20;

            // Multiplicadores para diferentes tipos de casos extremos
            public const float EXTREME_CASE_WIDTH_MULTIPLIER = 2.8f;
            public const float EXTREME_CASE_BASE_MULTIPLIER = 2.3f;
            public const float EXTREME_CASE_SEGMENT_MULTIPLIER = 0.1f;
            public const float COMPLEX_CASE_WIDTH_MULTIPLIER = 2.4f;
            public const float COMPLEX_CASE_BASE_MULTIPLIER = 1.8f;

            // Multiplicadores para longitudes generales
            public const float SHORT_BARCODE_WIDTH_MULTIPLIER = 1.5f;
            public const float LONG_BARCODE_WIDTH_MULTIPLIER = 1.8f;
            public const float STANDARD_BARCODE_WIDTH_MULTIPLIER = 1.7f;

            public const float EXTREME_CASE_HEIGHT_MULTIPLIER = 0.92f;
            public const float COMPLEX_CASE_HEIGHT_MULTIPLIER = 0.95f;
            public const float LONG_BARCODE_HEIGHT_MULTIPLIER = 0.95f;

            // Márgenes para diferentes tipos de códigos
            public const int ITF_MARGIN = 10;
            public const int CODE128_MARGIN = 4;
            public const int CODE39_MARGIN = 6;
            public const int EXTREME_CASE_MARGIN = 1;
            public const int COMPLEX_CASE_MARGIN = 2;
            public const int LONG_BARCODE_MARGIN = 4;

            /// <summary>
            /// The 0.98 and 0.95 factors that DrawElement applies to the barcode target size.
            /// </summary>
            public const float EXTREME_CASE_RENDER_WIDTH = 0.98f;
            public const float EXTREME_CASE_RENDER_HEIGHT = 0.98f;
            public const float COMPLEX_CASE_RENDER_WIDTH = 0.95f;
            public const float COMPLEX_CASE_RENDER_HEIGHT = 0.95f;
        }

        // Configuraciones de renderizado
        public static class Rendering
        {
            /// <summary>
            /// The 15-pixel caption padding used in DrawElement's image tracking.
            /// </summary>
            public const int BARCODE_PADDING = 15;
            public const int CONTENT_MARGIN = 4;

            public const int SHORT_BARCODE_LENGTH_THRESHOLD = 9;
            public const int LONG_BARCODE_LENGTH_THRESHOLD = 19;
        }
    }
}
