/*
 * Downloads images over HTTP or HTTPS into GDI+ Image objects, checks image URLs and disposes
 * groups of resources, turning every failure into a logged null or false result instead of an
 * exception. DownloadImageSafely uses WebClientWithTimeout, whose GetWebRequest override copies
 * its Timeout onto each request the client creates. In the drawing code, IsValidImageUrl runs
 * before DownloadImageSafely, and a null image there ends in the "Error: Imagen" placeholder.
 */
using System;
using System.Net;
using System.Drawing;
using Newtonsoft.Json;

namespace LabelDesigner
{
    // Clase para seguridad en operaciones
    public static class SafeOperations
    {
        // Método seguro para descargar imágenes con validación y timeouts
        public static Image DownloadImageSafely(string url)
        {
            // Null, empty or whitespace URLs return null before any network work, so callers must
            // treat null as "no image".
            if (string.IsNullOrWhiteSpace(url))
            {
                Logger.Warning("IMAGE_DOWNLOAD_INVALID_URL", "URL de imagen es nula o vacía");
                return null;
            }

            try
            {
                Logger.Debug("IMAGE_DOWNLOAD_START", $"Iniciando descarga de imagen: {url}");

                // Timeout must be set before DownloadData, because it is read when the request is
                // built; the client is disposed once the bytes are in memory.
                using (var webClient = new WebClientWithTimeout())
                {
                    // Usar timeout de constantes
                    webClient.Timeout = Constants.Http.DEFAULT_TIMEOUT_SECONDS * 1000;
                    webClient.Headers.Add("User-Agent", "LabelDesigner/1.0");

                    // With DEFAULT_TIMEOUT_SECONDS at 10, the request timeout is 10 * 1000 = 10000
                    // ms; this call blocks until the body arrives, the timeout passes or a
                    // WebException is thrown.
                    byte[] imageData = webClient.DownloadData(url);

                    // A zero-length body counts as a failure instead of being handed to
                    // Image.FromStream.
                    if (imageData == null || imageData.Length == 0)
                    {
                        Logger.Warning("IMAGE_DOWNLOAD_EMPTY", $"Descarga exitosa pero datos vacíos: {url}");
                        return null;
                    }

                    // GDI+ requires the stream to stay open for the image's lifetime, so this
                    // MemoryStream is not disposed here; it is collected along with the image.
                    var stream = new System.IO.MemoryStream(imageData);
                    // Image.FromStream throws ArgumentException for bytes that are not a
                    // recognized image format; that case is logged and returns null.
                    try
                    {
                        var image = Image.FromStream(stream);
                        Logger.Debug("IMAGE_DOWNLOAD_SUCCESS",
                            $"Imagen descargada exitosamente: {imageData.Length} bytes");
                        return image;
                    }
                    catch (ArgumentException argEx)
                    {
                        Logger.Warning("IMAGE_DOWNLOAD_INVALID_FORMAT", $"Los datos descargados no son una imagen válida: {argEx.Message}");
                        return null;
                    }
                }
            }
            catch (System.Net.WebException webEx)
            {
                // Manejo específico por tipo de error de red
                if (webEx.Status == System.Net.WebExceptionStatus.Timeout)
                {
                    // Only the Timeout status gets its own log code; every other WebException
                    // status shares the generic network-error code.
                    Logger.Warning("IMAGE_DOWNLOAD_TIMEOUT", $"Timeout descargando imagen (>{Constants.Http.DEFAULT_TIMEOUT_SECONDS}s): {url}");
                }
                else
                {
                    Logger.Warning("IMAGE_DOWNLOAD_WEB_ERROR", $"Error de red descargando imagen: {webEx.Message} - URL: {url}");
                }
                return null;
            }
            catch (Exception ex)
            {
                // Cualquier otro error inesperado
                Logger.Error("IMAGE_DOWNLOAD_UNEXPECTED_ERROR", $"Error inesperado descargando imagen: {ex.Message} - URL: {url}");
                // With this catch-all, no exception leaves the method; every failure path ends in
                // null.
                return null;
            }
        }

        // Método para liberar recursos de forma segura
        public static void DisposeGraphicsResources(params IDisposable[] resources)
        {
            // A null array is ignored. Inside the loop, null entries are skipped, and a Dispose
            // that throws is only logged, so the remaining resources are still disposed.
            if (resources == null) return;

            foreach (var resource in resources)
            {
                try
                {
                    resource?.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.Debug("RESOURCE_DISPOSE_ERROR", $"Error liberando recurso: {ex.Message}");
                }
            }
        }

        // Método para validar si una URL es válida para imagen
        public static bool IsValidImageUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            try
            {
                // Relative or malformed strings make the Uri constructor throw UriFormatException,
                // which is caught below and returns false.
                var uri = new Uri(url);
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                {
                    Logger.Warning("IMAGE_URL_INVALID_SCHEME", $"Esquema de URL no permitido: {uri.Scheme}");
                    return false;
                }

                string extension = System.IO.Path.GetExtension(uri.AbsolutePath).ToLower();
                var validExtensions = new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

                bool hasValidExtension = false;
                foreach (string validExt in validExtensions)
                {
                    if (extension == validExt)
                    {
                        hasValidExtension = true;
                        break;
                    }
                }

                if (!hasValidExtension)
                {
                    Logger.Debug("IMAGE_URL_NO_EXTENSION", $"URL sin extensión de imagen reconocida: {url}");
                }

                // The extension is only logged, so any well-formed http or https URL returns true
                // whatever its extension.
                return true;
            }
            catch (UriFormatException)
            {
                Logger.Warning("IMAGE_URL_MALFORMED", $"URL mal formada: {url}");
                return false;
            }
        }
    }

    // Cliente HTTP con timeout configurable
    public class WebClientWithTimeout : WebClient
    {
        /// <summary>
        /// Value in milliseconds, applied to each request the client creates.
        /// </summary>
        public int Timeout { get; set; } = 10000; // 10 segundos por defecto

        /// <summary>
        /// WebClient calls this for every request, so a change to Timeout before a download takes
        /// effect for that download.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request != null)
            {
                request.Timeout = Timeout;
            }
            return request;
        }
    }
}
