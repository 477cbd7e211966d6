using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Linq;

namespace LabelDesigner
{
    /// <summary>
    /// Clase principal de inicio
    /// </summary>
    internal class Program
    {
        // Configuración JSON compartida en toda la aplicación
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };
        // ESTABLECIMIENTO DE VARIABLES
        /// <summary>
        /// Exponer la propiedad a la clase Panel
        /// </summary>
        public static bool ShowDebugVisuals = false; 

        /// <summary>
        /// Overwritten by the command-line parser before use; this value only matters for code that
        /// reads it before Main parses.
        /// </summary>
        private static int TemplateNumber = Constants.Templates.DEFAULT_TEMPLATE_NUMBER;

        // Márgenes generales
        private static int MarginTop = 0; 
        private static int MarginBottom = 0;
        private static int MarginLeft = 0;
        private static int MarginRight = 0;
        /// <summary>
        /// When true, the detected printer margins are used instead of the values parsed for
        /// MarginTop to MarginRight.
        /// </summary>
        private static bool AutoDetectMargins = true;
        
        // Códigos de salida del programa
        public const int EXIT_SUCCESS = 0;
        public const int EXIT_INVALID_ARGS = 1;
        public const int EXIT_TEMPLATE_ERROR = 2;
        public const int EXIT_PRINTER_ERROR = 3;
        public const int EXIT_PROCESSING_ERROR = 4;
        public const int EXIT_UNKNOWN_ERROR = 99;
        /// <summary>
        /// Separate from EXIT_SUCCESS so a caller can tell a bare availability check from a printed
        /// label.
        /// </summary>
        public const int EXIT_FASTCHECK = 95;  // Código para indicar fastcheck exitoso

        /// <summary>
        /// Función principal del programa con códigos de salida específicos
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            // Verificar flag de fastcheck antes de cualquier proceso
            if (args.Contains("-fastcheck", StringComparer.OrdinalIgnoreCase))
            {
                // Checked before parsing and with any letter case, so -fastcheck wins even when
                // the other arguments are invalid; nothing is loaded or printed.
                OutputMessage("INFO", "FASTCHECK", "Flag -fastcheck detectada, terminando programa");
                return EXIT_FASTCHECK;
            }

            // The outer catch maps anything that escapes the inner handlers to EXIT_UNKNOWN_ERROR
            // (99).
            try
            {
                // Variable para la opción print=true
                bool printDirectly;
                // Procesa los argumentos desde la línea de comandos

                // Variable para datos de replace
                Dictionary<string, string> replaceData;
                // Procesa los argumentos desde la línea de comandos
                if (!CLIUtils.ParseCommandLineArgs(
                    out ShowDebugVisuals,
                    out TemplateNumber,
                    out MarginTop,
                    out MarginBottom,
                    out MarginLeft,
                    out MarginRight,
                    out AutoDetectMargins,
                    out printDirectly,
                    out replaceData,
                    args))
                {
                    // The parser's out parameters write straight into the static fields, so they
                    // already hold partial values when it returns false.
                    OutputMessage("ERROR", "INVALID_ARGS", "Parámetros de línea de comandos inválidos");
                    return EXIT_INVALID_ARGS;
                }
  
                // Crear un contador para medir el tiempo total
                Stopwatch totalStopwatch = new Stopwatch();
                // Timing starts after argument parsing, so the reported total covers loading,
                // replacing and printing only.
                totalStopwatch.Start();

                // Cargar template
                string jsonContent;
                try
                {
                    // Any exception while loading, whatever its type, is reported as
                    // EXIT_TEMPLATE_ERROR (2) rather than a processing error.
                    jsonContent = LabelUtils.LoadJsonTemplate(
                        replaceData,
                        jsonSettings);

                    //DEPURACION
                    OutputMessage("INFO", "TEMPLATE_LOADED", $"Template #{TemplateNumber} cargado exitosamente");
                }
                catch (Exception ex)
                {
                    OutputMessage("ERROR", "TEMPLATE_ERROR", $"Error cargando template: {ex.Message}");
                    return EXIT_TEMPLATE_ERROR;
                }

                // Ruta del logo
                string defaultLogoPath = "https://logos.example/logos/2222/2222.png";

                // Reemplazar datos usando el que recibimos desde línea de comandos o el de ejemplo por defecto
                try
                {
                    // Reemplazar los placeholders con los valores proporcionados
                    jsonContent = CLIUtils.ReplaceWithSampleData(jsonContent, defaultLogoPath, replaceData);
                    // Replacement comes before page processing because layout is built from the
                    // substituted JSON text.
                    OutputMessage("INFO", "DATA_REPLACED", "Datos reemplazados en template");
                    
                    // Procesar la página
                    if (!ProccessPage.ProcessPage(
                        jsonContent,
                        ShowDebugVisuals,
                        printDirectly,
                        replaceData,
                        MarginTop,
                        MarginBottom,
                        MarginLeft,
                        MarginRight,
                        AutoDetectMargins))
                    {
                        // A false return from ProcessPage gives exit code 4, the same code as an
                        // unexpected exception in the catch below.
                        OutputMessage("ERROR", "PROCESSING_FAILED", "Falló el procesamiento de la etiqueta");
                        return EXIT_PROCESSING_ERROR;
                    }

                    totalStopwatch.Stop();

                    // Éxito
                    OutputMessage("SUCCESS", "COMPLETED", $"Proceso completado en {totalStopwatch.ElapsedMilliseconds}ms");
                    return EXIT_SUCCESS;
                }
                catch (UnauthorizedAccessException ex)
                {
                    // The order of these catch blocks matters: the specific printer exceptions
                    // must come before the general Exception handler, or they would never be
                    // reached.
                    OutputMessage("ERROR", "PRINTER_PERMISSION", $"Sin permisos de impresión: {ex.Message}");
                    return EXIT_PRINTER_ERROR;
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    OutputMessage("ERROR", "PRINTER_WIN32", $"Error de impresión Win32: {ex.Message}");
                    return EXIT_PRINTER_ERROR;
                }
                catch (ArgumentException ex) when (ex.Message.Contains("printer"))
                {
                    // This filter matches the lowercase word "printer" in the message and is
                    // case-sensitive; other ArgumentExceptions fall through to exit code 4.
                    OutputMessage("ERROR", "PRINTER_INVALID", $"Impresora inválida: {ex.Message}");
                    return EXIT_PRINTER_ERROR;
                }
                catch (Exception ex)
                {
                    OutputMessage("ERROR", "PROCESSING_ERROR", $"Error durante el procesamiento: {ex.Message}");
                    return EXIT_PROCESSING_ERROR;
                }
            }
            catch (Exception ex)
            {
                OutputMessage("FATAL", "UNKNOWN_ERROR", $"Error no controlado: {ex.Message}");
                return EXIT_UNKNOWN_ERROR;
            }
        }

      

        private static void OutputMessage(string level, string code, string message)
        {
            // Local time with milliseconds, for example "2024-01-31 13:05:09.123".
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            string output = $"[{timestamp}] [{level}] [{code}] {message}";

            // SOLO mensajes de ERROR o FATAL a la consola (stderr)
            if (level == "ERROR" || level == "FATAL")
            {
                // INFO and SUCCESS messages are formatted and then dropped, so only failures show
                // up, on stderr; callers read the result from the exit code.
                Console.Error.WriteLine(output);
            }
        }
    }
}
