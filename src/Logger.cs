using System;

namespace LabelDesigner
{
    /// <summary>
    /// Sistema de logging personalizado para LabelDesigner
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Niveles de log disponibles
        /// </summary>
        public enum LogLevel
        {
            /// <summary>
            /// Only ERROR and FATAL are written out; every other level is dropped in Log.
            /// </summary>
            INFO,
            WARNING,
            ERROR,
            FATAL,
            SUCCESS
        }

        /// <summary>
        /// Registra un mensaje en el log
        /// </summary>
        /// <param name="level">Nivel del log</param>
        /// <param name="code">Código único identificador del mensaje</param>
        /// <param name="message">Mensaje descriptivo</param>
        public static void Log(LogLevel level, string code, string message)
        {
            // Local time with milliseconds, so entries from the same second can still be told
            // apart.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            string logMessage = $"[{timestamp}] [{level}] [{code}] {message}";
            
            // Solo se muestran mensajes de error y fatal
            if (level == LogLevel.ERROR || level == LogLevel.FATAL)
            {
                Console.Error.WriteLine(logMessage);
            }
        }

        /// <summary>
        /// Registra un mensaje informativo
        /// </summary>
        /// <param name="code">Código único</param>
        /// <param name="message">Mensaje</param>
        public static void Info(string code, string message)
        {
            Log(LogLevel.INFO, code, message);
        }

        /// <summary>
        /// Registra una advertencia
        /// </summary>
        /// <param name="code">Código único</param>
        /// <param name="message">Mensaje</param>
        public static void Warning(string code, string message)
        {
            // WARNING is below the output threshold in Log, so this call currently produces no
            // output.
            Log(LogLevel.WARNING, code, message);
        }

        /// <summary>
        /// Registra un error
        /// </summary>
        /// <param name="code">Código único</param>
        /// <param name="message">Mensaje</param>
        public static void Error(string code, string message)
        {
            Log(LogLevel.ERROR, code, message);
        }

        /// <summary>
        /// Registra un error fatal
        /// </summary>
        /// <param name="code">Código único</param>
        /// <param name="message">Mensaje</param>
        public static void Fatal(string code, string message)
        {
            Log(LogLevel.FATAL, code, message);
        }

        /// <summary>
        /// Registra un mensaje de éxito
        /// </summary>
        /// <param name="code">Código único</param>
        /// <param name="message">Mensaje</param>
        public static void Success(string code, string message)
        {
            // SUCCESS is below the output threshold in Log, so this call currently produces no
            // output.
            Log(LogLevel.SUCCESS, code, message);
        }

        /// <summary>
        /// Registra un mensaje de debug
        /// </summary>
        /// <param name="code">Código único</param>
        /// <param name="message">Mensaje</param>
        public static void Debug(string code, string message)
        {
            // Solo mostrar debug si el flag de debug está activado
            if (Program.ShowDebugVisuals)
            {
                // Debug is logged at INFO level, which Log never writes out, so debug messages
                // stay silent even with the flag on.
                Log(LogLevel.INFO, code, message);
            }
            // Si el flag está desactivado, no hacer nada (silencio total)
        }
    }
}
