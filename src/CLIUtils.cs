using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LabelDesigner
{
    /// <summary>
    /// Clase utilitaria para manejar la lógica de la línea de comandos.
    /// </summary>
    public static class CLIUtils
    {
        /// <summary>
        /// Analiza los argumentos pasados por línea de comandos y configura los parámetros correspondientes.
        /// </summary>
        /// <param name="ShowDebugVisuals">Salida: Indica si se deben mostrar visuales de depuración</param>
        /// <param name="TemplateNumber">Salida: Número de plantilla a utilizar</param>
        /// <param name="MarginTop">Salida: Margen superior en mm</param>
        /// <param name="MarginBottom">Salida: Margen inferior en mm</param>
        /// <param name="MarginLeft">Salida: Margen izquierdo en mm</param>
        /// <param name="MarginRight">Salida: Margen derecho en mm</param>
        /// <param name="AutoDetectMargins">Salida: Indica si se debe realizar la detección automática de márgenes</param>
        /// <param name="PrintDirectly">Salida: Indica si se debe imprimir directamente sin mostrar vista previa</param>
        /// <param name="UserData">Salida: Diccionario con datos personalizados proporcionados por el usuario</param>
        /// <param name="args">Los argumentos a analizar</param>
        /// <returns>True si el análisis fue exitoso</returns>
        public static bool ParseCommandLineArgs(out bool ShowDebugVisuals, out int TemplateNumber, out int MarginTop,
            out int MarginBottom, out int MarginLeft, out int MarginRight, out bool AutoDetectMargins,
            out bool PrintDirectly, out Dictionary<string, string> UserData, string[] args)
        {
            // Log detallado de argumentos recibidos
            Logger.Info("ARGS_START", "===== ARGUMENTOS RECIBIDOS =====");
            if (args != null && args.Length > 0)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    Logger.Info("ARG_RECEIVED", $"Arg[{i}]: '{args[i]}'");
                }
            }
            else
            {
                Logger.Info("NO_ARGS", "No se recibieron argumentos");
            }
            Logger.Info("ARGS_END", "=============================");
            
            // Valores por defecto
            ShowDebugVisuals = false;
            // These defaults apply whenever an argument is missing or invalid. With no arguments
            // at all, the result is template 4, margins detected automatically, and a preview
            // shown.
            TemplateNumber = Constants.Templates.DEFAULT_TEMPLATE_NUMBER;
            MarginTop = 0;
            MarginBottom = 0;
            MarginLeft = 0;
            MarginRight = 0;
            AutoDetectMargins = true; // Por defecto intentamos detección automática
            PrintDirectly = false; // Por defecto mostramos vista previa

            // Inicializar el diccionario de datos del usuario
            UserData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Claves reservadas que no deben ser tratadas como datos personalizados
            var reservedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "template", "mt", "mb", "ml", "mr", "print", "-debugvisual", "-noautomargins"
            };

            // A null or empty args array leaves every output at its default and returns an empty
            // dictionary, never null.
            if (args != null && args.Length > 0)
            {
                Logger.Info("PROCESSING_ARGS", "Procesando argumentos de línea de comandos...");
                foreach (string arg in args)
                {
                    Logger.Debug("PROCESSING_ARG", $"Procesando argumento: '{arg}'");
                    // Flags are matched whole and without regard to case. "-debugVisual=1" does
                    // not match here, and because it starts with '-' it is not stored as user data
                    // either.
                    if (arg.Equals("-debugVisual", StringComparison.OrdinalIgnoreCase))
                    {
                        ShowDebugVisuals = true;
                        Logger.Info("DEBUG_ENABLED", "Modo debug visual activado: se mostrarán textos indicativos de secciones");
                    }
                    else if (arg.Equals("-noAutoMargins", StringComparison.OrdinalIgnoreCase))
                    {
                        AutoDetectMargins = false;
                        Logger.Info("AUTO_MARGINS_DISABLED", "Detección automática de márgenes desactivada");
                    }
                    else if (arg.StartsWith("template=", StringComparison.OrdinalIgnoreCase))
                    {
                        string value = arg.Substring("template=".Length);
                        // Only templates 1 to 4 are accepted. Anything else, including an empty
                        // value after "template=", keeps the current template number, which is 4
                        // unless an earlier argument set it.
                        if (int.TryParse(value, out int templateValue) && templateValue >= Constants.Templates.MIN_TEMPLATE_NUMBER && templateValue <= Constants.Templates.MAX_TEMPLATE_NUMBER)
                        {
                            TemplateNumber = templateValue;
                            Logger.Info("TEMPLATE_SET", $"Usando template #{templateValue}");
                        }
                        else 
                        {
                            Logger.Warning("TEMPLATE_INVALID", $"Número de template no válido: {value}. Usando template predeterminado (#{TemplateNumber})");
                        }
                    }
                    else if (arg.StartsWith("mt=", StringComparison.OrdinalIgnoreCase) && int.TryParse(arg.Substring("mt=".Length), out int mt) && mt >= 0)
                    {
                        MarginTop = mt;
                        // Giving any single margin turns off automatic detection. Sides that were
                        // not given then stay at 0 instead of taking detected values.
                        AutoDetectMargins = false;
                        Logger.Info("MARGIN_TOP_SET", $"Margen superior: {mt}");
                    }
                    else if (arg.StartsWith("mb=", StringComparison.OrdinalIgnoreCase) && int.TryParse(arg.Substring("mb=".Length), out int mb) && mb >= 0)
                    {
                        MarginBottom = mb;
                        AutoDetectMargins = false;
                        Logger.Info("MARGIN_BOTTOM_SET", $"Margen inferior: {mb}");
                    }
                    else if (arg.StartsWith("ml=", StringComparison.OrdinalIgnoreCase) && int.TryParse(arg.Substring("ml=".Length), out int ml) && ml >= 0)
                    {
                        MarginLeft = ml;
                        AutoDetectMargins = false;
                        Logger.Info("MARGIN_LEFT_SET", $"Margen izquierdo: {ml}");
                    }
                    else if (arg.StartsWith("mr=", StringComparison.OrdinalIgnoreCase) && int.TryParse(arg.Substring("mr=".Length), out int mr) && mr >= 0)
                    {
                        MarginRight = mr;
                        AutoDetectMargins = false;
                        Logger.Info("MARGIN_RIGHT_SET", $"Margen derecho: {mr}");
                    }
                    else if (arg.Equals("print=true", StringComparison.OrdinalIgnoreCase))
                    {
                        PrintDirectly = true;
                        Logger.Info("PRINT_DIRECT_ENABLED", "Impresión directa activada por parámetro print=true");
                    }
                    else if (arg.Equals("text=true", StringComparison.OrdinalIgnoreCase))
                    {
                        // Aquí solo se registra el flag como evento
                        Logger.Info("TEXT_MODE_ENABLED", "Modo texto activado: todos los campos serán tratados como texto literal");
                    }
                    // Procesar datos personalizados en formato key=value
                    else if (arg.Contains("=") && !arg.StartsWith("-"))
                    {
                        // This branch is reached only when no earlier branch matched. Any new flag
                        // with a "key=value" shape must be tested above this point, or it will be
                        // stored as user data.
                        int splitIndex = arg.IndexOf('=');
                        // Keys are trimmed and upper-cased before storage, so "cedible=1" and "
                        // Cedible =1" both end up under CEDIBLE. Only the text before the first
                        // '=' is the key, so the value may itself contain '='.
                        string key = arg.Substring(0, splitIndex).Trim().ToUpperInvariant();
                        string value = arg.Substring(splitIndex + 1);
                        // Ignorar claves reservadas y argumentos conocidos
                        if (!reservedKeys.Contains(key))
                        {
                            // A later argument with the same key overwrites an earlier one. Margin
                            // arguments that failed their own branch, such as "mt=-3" or "mt=abc",
                            // fall through to here and are dropped because MT is a reserved key. A
                            // "print=" value other than "true" is dropped the same way.
                            UserData[key] = value;
                            // Marcar CEDIBLE y CED_BARCODE como destacados
                            if (key == "CEDIBLE" || key == "CED_BARCODE")
                                Logger.Info("SPECIAL_FIELD", $"{key} = {value}");
                            else
                                Logger.Info("USER_DATA", $"Dato personalizado: {key} = {value}");
                        }
                    }
                }
            }

            Logger.Info("TEMPLATE_SELECTED", $"Template seleccionado: #{TemplateNumber}");
            if (!AutoDetectMargins)
            {
                Logger.Info("MARGINS_MANUAL", $"Márgenes manuales (TBLR): {MarginTop}, {MarginBottom}, {MarginLeft}, {MarginRight}");
            }

            // The method always returns true. Invalid arguments are logged and skipped rather than
            // reported as a failure.
            return true;
        }

        /// <summary>
        /// Reemplaza placeholders en JSON con datos de muestra para impresión de prueba.
        /// </summary>
        /// <param name="json">El JSON con placeholders</param>
        /// <param name="logoUrl">URL del logo para sustituir</param>
        /// <param name="userData">Datos personalizados del usuario que pueden sobrescribir los valores predeterminados</param>
        /// <returns>JSON con placeholders reemplazados</returns>
        public static string ReplaceWithSampleData(string json, string logoUrl, Dictionary<string, string> userData)
        {
            // Datos predeterminados
            var replacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["${LOGO}"] = logoUrl,
                ["${OD_BARCODE}"] = "00000000",
                ["${OD}"] = "00000000", // Añadir referencia alternativa a OD_BARCODE
                ["${COMUNA_ORIGEN}"] = "ALTO HOSPICIO",
                ["${CIUDAD_ORIGEN}"] = "IQUIQUE",
                ["${AGENTE_ASIGNADO}"] = "BODEGA SANTIAGO",
                ["${COMUNA_DESTINO}"] = "SANTIAGO",
                ["${CIUDAD_DESTINO}"] = "SANTIAGO",
                ["${CLIENTE}"] = "ALGUNA EMPRESA S.A",
                ["${DIRECCION}"] = "DIRECCION 0",
                ["${DESTINATARIO}"] = "DESTINATARIO 0",
                ["${DIRECCION_DESTINATARIO}"] = "DIRECCION 0", // Para templates que usan este campo específicamente
                ["${DOCUMENTOS}"] = "000-000",
                ["${OBSERVACIONES}"] = "Entregar a la hermana",
                ["${DIMENSIONES}"] = "35×35×35 cm",
                ["${TELEFONO}"] = "999999999",
                ["${TIPO_ORDEN}"] = "RETIRO",
                ["${TIPO_CARGA}"] = "AMBIENTE",
                ["${TIPO_NEGOCIO}"] = "",
                ["${CANAL}"] = "XXXXX",
                ["${PESO}"] = "4.00 kg",
                ["${ID_REFERENCIA}"] = "2023000000000",
                ["${FECHA}"] = "2025-05-15",
                ["${BULTOS}"] = "175",
                ["${BULTO}"] = "1",
                ["${CEDIBLE}"] = "false", // Valor por defecto para cedible
                ["${CED_BARCODE}"] = "00000000", // Valor por defecto para código de barras cedible
                ["${TIPO_ETIQUETA}"] = "NORMAL", // Valor predeterminado para tipo de etiqueta
                ["${VIA}"] = "TERRESTRE", // Para el placeholder ${VIA} en template4.json
                ["${REQUERIMIENTO_EVIDENCIA}"] = "NO", // Para el placeholder ${REQUERIMIENTO_EVIDENCIA} en template4.json
                ["${CENTRO_COSTO}"] = "CENTRO DE COSTO PREDETERMINADO", // Para el placeholder ${CENTRO_COSTO} en template4.json
                ["${IATA}"] = "SCL/SANTIAGO", // Para el placeholder ${IATA} en template4.json
            };

            // Reemplazar con datos del usuario (sobrescribe los predeterminados)
            if (userData != null)
            {
                // Everything in this block runs before the general replacement loop. It writes
                // CED_BARCODE and TIPO_ETIQUETA into the caller's userData dictionary, so the
                // caller sees those entries after the call returns.
                Logger.Info("CEDIBLE_PROCESSING_START", "===== PROCESAMIENTO DE CEDIBLE Y CED_BARCODE =====");
                
                // Log de todos los datos del usuario para depuración
                Logger.Debug("USER_DATA_CONTENT", "Contenido de userData (argumentos recibidos):");
                foreach (var key in userData.Keys)
                {
                    Logger.Debug("USER_DATA_ITEM", $"{key} = '{userData[key]}'");
                }
                
                // Verificar específicamente si CED_BARCODE está en userData
                if (userData.ContainsKey("CED_BARCODE"))
                {
                    Logger.Debug("CED_BARCODE_FOUND", $"CED_BARCODE encontrado directamente en argumentos: '{userData["CED_BARCODE"]}'");
                }
                else
                {
                    Logger.Debug("CED_BARCODE_NOT_FOUND", "CED_BARCODE no encontrado en argumentos");
                }
                
                // Método simplificado para garantizar correcto funcionamiento de CEDIBLE y CED_BARCODE
                if (userData.TryGetValue("CEDIBLE", out string cedibleValue))
                {
                    // Añadir log para depuración del valor CEDIBLE
                    Logger.Info("CEDIBLE_FOUND", $"CEDIBLE encontrado en argumentos: '{cedibleValue}'");
                    
                    // Verificar si CEDIBLE es true o si es el número 1 (consideramos como true también)
                    bool isCedible = cedibleValue.Equals("true", StringComparison.OrdinalIgnoreCase) || 
                                     cedibleValue.Equals("cedible", StringComparison.OrdinalIgnoreCase) || 
                                     (int.TryParse(cedibleValue, out int intValue) && intValue > 0);
                                     
                    // CEDIBLE counts as true for "true", "cedible" or any positive integer, all
                    // case-insensitive. For example, "1" and "2" are true, while "0", "-1",
                    // "false" and "yes" are false.
                    if (isCedible)
                    {
                        Logger.Info("CEDIBLE_TRUE", "**** CEDIBLE detectado como TRUE - Se mostrará un segundo código de barras en la etiqueta ****");
                        
                        // Verificar si CED_BARCODE tiene valor
                        if (!userData.TryGetValue("CED_BARCODE", out string cedBarcodeValue) || string.IsNullOrEmpty(cedBarcodeValue))
                        {
                            // Si no existe o está vacío, usar el ID_REFERENCIA como fallback
                            if (userData.TryGetValue("ID_REFERENCIA", out string idReferencia) && !string.IsNullOrEmpty(idReferencia))
                            {
                                // The fallback order for the second barcode is: the given
                                // CED_BARCODE if it is not empty, then ID_REFERENCIA, then "CED-"
                                // followed by OD_BARCODE. With none of these the value is
                                // "CED-MISSING". The built-in sample values are not consulted
                                // here, because only userData is checked.
                                userData["CED_BARCODE"] = idReferencia;
                                Logger.Info("CED_BARCODE_FALLBACK", $"CED_BARCODE no encontrado, usando ID_REFERENCIA: '{idReferencia}'");
                            }
                            else
                            {
                                // Fallback final: usar un valor por defecto
                                userData["CED_BARCODE"] = "CED-" + (userData.ContainsKey("OD_BARCODE") ? userData["OD_BARCODE"] : "MISSING");
                                Logger.Warning("CED_BARCODE_DEFAULT", $"ID_REFERENCIA no encontrado, usando valor por defecto para CED_BARCODE: '{userData["CED_BARCODE"]}'");
                            }
                        }
                        
                        // Asegurarnos de que el placeholder ${CED_BARCODE} se reemplace
                        json = json.Replace("${CED_BARCODE}", EscapeJsonValue(userData["CED_BARCODE"]));
                        // The placeholder is replaced here, before the main loop. Once it is gone
                        // from the JSON, the loop's CED_BARCODE step skips it.
                        Logger.Info("CED_BARCODE_REPLACED", $"Forzando reemplazo de ${{CED_BARCODE}} con: '{userData["CED_BARCODE"]}'");
                        
                        // Si es una etiqueta cedible, añadir la anotación
                        userData["TIPO_ETIQUETA"] = "CEDIBLE";
                        // TIPO_ETIQUETA is set in userData so that the main loop takes this value
                        // instead of the default "NORMAL".
                        Logger.Info("TIPO_ETIQUETA_SET", "Estableciendo TIPO_ETIQUETA como CEDIBLE");
                    }
                    else
                    {
                        // Si no es cedible, eliminar el segundo código de barras buscando en todos los placeholders posibles
                        json = json.Replace("${CED_BARCODE}", "");
                        // A non-cedible label has its CED_BARCODE placeholder replaced by an empty
                        // string. The element that holds it stays in the layout, only without
                        // content.
                        Logger.Info("CED_BARCODE_EMPTY", "CEDIBLE es false o cero, reemplazando ${{CED_BARCODE}} con string vacío");
                        // Etiqueta normal
                        userData["TIPO_ETIQUETA"] = "NORMAL";
                        Logger.Info("TIPO_ETIQUETA_NORMAL", "Estableciendo TIPO_ETIQUETA como NORMAL");
                    }
                }
                else
                {
                    // Without a CEDIBLE argument, the label is treated the same as CEDIBLE=false.
                    Logger.Info("CEDIBLE_NOT_FOUND", "CEDIBLE no encontrado en argumentos, asumiendo false");
                    // Sin CEDIBLE definido, eliminar cualquier referencia al segundo código
                    json = json.Replace("${CED_BARCODE}", "");
                    // Etiqueta normal por defecto
                    userData["TIPO_ETIQUETA"] = "NORMAL";
                    Logger.Info("TIPO_ETIQUETA_DEFAULT", "Estableciendo TIPO_ETIQUETA como NORMAL por defecto");
                }
                
                Logger.Info("CEDIBLE_PROCESSING_END", "===== FIN PROCESAMIENTO CEDIBLE =====");
                
                // Asegurar que el JSON tenga la entrada para TIPO_ETIQUETA
                if (!json.Contains("${TIPO_ETIQUETA}"))
                {
                    // The TIPO_ETIQUETA placeholder is added only when the template lacks it. Only
                    // the first of three targets found is used: the OD content, then the date
                    // content, then the observations content. The match is on the exact text,
                    // including the single space after the colon.
                    Logger.Debug("TIPO_ETIQUETA_ADD", "Añadiendo campo TIPO_ETIQUETA al JSON...");
                    // Intentar encontrar un elemento textbox donde podemos añadir la información
                    bool addedTipoEtiqueta = false;
                    
                    // Buscar algún texto existente para añadir o modificar
                    try
                    {
                        // Método seguro para inyectar TIPO_ETIQUETA en el JSON
                        // No añadiendo nuevos elementos, sino modificando existentes
                        
                        // Opción 1: Si el JSON ya tiene un placeholder como ${TIPO_ETIQUETA}, simplemente reemplazarlo
                        if (json.Contains("${TIPO_ETIQUETA}"))
                        {
                            Logger.Debug("TIPO_ETIQUETA_EXISTS", "El placeholder ${TIPO_ETIQUETA} ya existe en el JSON, solo se reemplazará su valor");
                            addedTipoEtiqueta = true;
                        }
                        else
                        {
                            // Opción 2: Modificar un elemento textbox existente
                            // Buscamos ubicaciones seguras para añadir TIPO_ETIQUETA
                            
                            // Intentar insertar en la referencia de orden de despacho (OD)
                            Logger.Debug("TIPO_ETIQUETA_INSERT", "Intentando insertar TIPO_ETIQUETA en el JSON de manera segura...");
                            if (json.IndexOf("\"content\": \"${OD}\"") > 0)
                            {
                                // The added "\\n" is a JSON escape, so once the template is parsed
                                // the label type appears on a new line below the OD value.
                                json = json.Replace("\"content\": \"${OD}\"", "\"content\": \"${OD}\\n(${TIPO_ETIQUETA})\"");
                                Logger.Debug("TIPO_ETIQUETA_OD", "TIPO_ETIQUETA añadido al campo OD");
                                addedTipoEtiqueta = true;
                            }
                            // Opción 3: Modificar el campo fecha
                            else if (json.IndexOf("\"content\": \"Fecha: ${FECHA}\"") > 0)
                            {
                                json = json.Replace("\"content\": \"Fecha: ${FECHA}\"", "\"content\": \"Fecha: ${FECHA} | ${TIPO_ETIQUETA}\"");
                                Logger.Debug("TIPO_ETIQUETA_FECHA", "TIPO_ETIQUETA añadido al campo de fecha");
                                addedTipoEtiqueta = true;
                            }
                            // Opción 4: Añadir en las observaciones
                            else if (json.IndexOf("\"content\": \"${OBSERVACIONES}\"") > 0)
                            {
                                json = json.Replace("\"content\": \"${OBSERVACIONES}\"", "\"content\": \"TIPO: ${TIPO_ETIQUETA}\\n${OBSERVACIONES}\"");
                                Logger.Debug("TIPO_ETIQUETA_OBS", "TIPO_ETIQUETA añadido al inicio de las observaciones");
                                addedTipoEtiqueta = true;
                            }
                        }
                        
                        if (!addedTipoEtiqueta)
                        {
                            Logger.Warning("TIPO_ETIQUETA_FAILED", "No se pudo insertar de forma segura TIPO_ETIQUETA en el JSON");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("TIPO_ETIQUETA_ERROR", "Error al intentar insertar TIPO_ETIQUETA: " + ex.Message);
                    }
                }
                
                Logger.Info("CEDIBLE_PROCESSING_FINAL", "===== FIN PROCESAMIENTO CEDIBLE =====");
            }
            
            // Reemplazar todos los placeholders restantes
            foreach (var placeholder in replacements)
            {
                // Verificar si el placeholder viene en mayúsculas/minúsculas/formato diferente
                string key = placeholder.Key.Trim(new char[] { '$', '{', '}' }).ToUpperInvariant();
                
                // Si es CED_BARCODE y ya fue reemplazado, no necesitamos volver a procesarlo
                if (key == "CED_BARCODE" && json.IndexOf("${CED_BARCODE}") == -1)
                {
                    Logger.Debug("CED_BARCODE_SKIP", "Saltando procesamiento automático de CED_BARCODE porque ya fue reemplazado");
                    continue;
                }
                
                // Para los campos CED_BARCODE y TIPO_ETIQUETA, asegurarnos de que siempre usen el valor de userData si existe
                if (key == "CED_BARCODE" || key == "TIPO_ETIQUETA")
                {
                    Logger.Debug("PLACEHOLDER_PROCESSING", $"Procesando placeholder {key} en el bucle principal:");
                    if (userData != null && userData.TryGetValue(key, out string valueToReplace))
                    {
                        Logger.Debug("PLACEHOLDER_USER_VALUE", $"- Valor encontrado en userData: '{valueToReplace}'");
                        // string.Replace is case-sensitive, so only placeholders written exactly
                        // as the dictionary keys are replaced. The dictionary's ignore-case
                        // comparer does not extend to the JSON text.
                        json = json.Replace(placeholder.Key, valueToReplace);
                    }
                    else
                    {
                        Logger.Debug("PLACEHOLDER_DEFAULT_VALUE", $"- Valor NO encontrado en userData, usando valor por defecto: '{placeholder.Value}'");
                        
                        // Verificar si CEDIBLE es false para reemplazar CED_BARCODE con string vacío
                        if (key == "CED_BARCODE")
                        {
                            string cedibleInPlaceholder = "";
                            // This point is reached only when userData has no CED_BARCODE. Here
                            // only the literal "false" empties the barcode; any other CEDIBLE
                            // value falls back to the sample "00000000".
                            if (userData != null && userData.TryGetValue("CEDIBLE", out cedibleInPlaceholder) && 
                                cedibleInPlaceholder.Equals("false", StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.Debug("CED_BARCODE_EMPTY_CEDIBLE", $"- CEDIBLE es false, reemplazando CED_BARCODE con string vacío");
                                json = json.Replace(placeholder.Key, "");
                                continue; // Saltar al siguiente placeholder
                            }
                        }
                        
                        // Si CEDIBLE no es false o no se puede determinar, usar el valor predeterminado
                        json = json.Replace(placeholder.Key, placeholder.Value);
                    }
                }
                else if (userData != null && userData.TryGetValue(key, out string customValue))
                {
                    // Para todos los demás campos, usar los datos del usuario si están disponibles,
                    // escapados para que comillas o barras no rompan el string JSON que los contiene
                    json = json.Replace(placeholder.Key, EscapeJsonValue(customValue));
                }
                else
                {
                    // Si no hay valor personalizado, usar el valor predeterminado
                    json = json.Replace(placeholder.Key, placeholder.Value);
                }
            }

            // When userData is null, every known placeholder gets its sample value. This includes
            // CED_BARCODE "00000000" and TIPO_ETIQUETA "NORMAL".
            return json;
        }

        /// <summary>
        /// Escapa un valor del usuario para insertarlo dentro de un string JSON del template
        /// </summary>
        private static string EscapeJsonValue(string value)
        {
            string quoted = JsonConvert.ToString(value);
            return quoted.Substring(1, quoted.Length - 2);
        }
        
        /// <summary>
        /// Método auxiliar para eliminar una sección de código de barras directamente del JSON
        /// </summary>
        /// <param name="json">El JSON a procesar</param>
        /// <returns>JSON con la sección eliminada</returns>
        private static string RemoveCedBarcodeSection(string json)
        {
            // The searches run from most specific to most general: the exact placeholder, then a
            // section name, then any mention of "ced_barcode" or "cedible". The first match that
            // passes the OD check is removed, and at most one object is removed per call.
            try
            {
                // Buscar primero la referencia exacta a nuestro placeholder (más preciso)
                Logger.Debug("CED_SECTION_SEARCH", "Buscando secciones que contengan CED_BARCODE para eliminar...");
                
                // Probemos diferentes formas de la referencia al placeholder (diferentes posibles formatos)
                string[] variations = new string[] { 
                    "\"${CED_BARCODE}\"", 
                    "'${CED_BARCODE}'", 
                    "${CED_BARCODE}" 
                };
                
                // Verificar si hay placeholders relacionados con OD que no deberíamos eliminar
                string[] importantOdVariations = new string[] {
                    "\"${OD_BARCODE}\"", 
                    "'${OD_BARCODE}'", 
                    "${OD_BARCODE}"
                };
                
                // Primero buscamos menciones directas al placeholder CED_BARCODE
                foreach (string variant in variations)
                {
                    // Only the first occurrence of each variant is tested. If that object also
                    // holds OD_BARCODE, later occurrences of the same variant are not searched.
                    int index = json.IndexOf(variant, StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        // Verificar que no estamos eliminando un elemento que también contiene OD_BARCODE
                        // Para evitar eliminar elementos importantes por error
                        string elementContent = FindJsonObjectContaining(json, index);
                        bool containsImportantOd = false;
                        
                        foreach (string odVariant in importantOdVariations)
                        {
                            // An enclosing object that also mentions OD_BARCODE is kept, so that
                            // the main barcode is never removed along with the second one. An
                            // empty result from FindJsonObjectContaining contains nothing, so the
                            // object counts as removable.
                            if (elementContent.Contains(odVariant))
                            {
                                Logger.Debug("CED_SECTION_SKIP_OD", "Se encontró ${{CED_BARCODE}} pero la sección también contiene ${{OD_BARCODE}}, no se eliminará");
                                containsImportantOd = true;
                                break;
                            }
                        }
                        
                        if (!containsImportantOd)
                        {
                            Logger.Debug("CED_SECTION_FOUND_CONTENT", $"Encontrado contenido '{variant}' en posición {index}");
                            
                            // Se encontró la sección que contiene CED_BARCODE, ahora eliminamos el objeto completo
                            return RemoveJsonObjectWithRedistribution(json, index);
                        }
                    }
                }
                
                // Buscar por nombres específicos de sección relacionados con CED_BARCODE
                string[] sectionNames = new string[] {
                    "\"name\": \"ced_barcode\"", 
                    "\"name\":\"ced_barcode\"",
                    "\"name\": \"cedible_barcode\"",
                    "\"name\":\"cedible_barcode\""
                };
                
                foreach (string sectionName in sectionNames)
                {
                    int index = json.IndexOf(sectionName, StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        // Verificar que no estamos eliminando un elemento que también contiene OD_BARCODE
                        string elementContent = FindJsonObjectContaining(json, index);
                        bool containsImportantOd = false;
                        
                        foreach (string odVariant in importantOdVariations)
                        {
                            if (elementContent.Contains(odVariant))
                            {
                                Logger.Debug("CED_SECTION_SKIP_NAME", $"Se encontró {sectionName} pero la sección también contiene ${{OD_BARCODE}}, no se eliminará");
                                containsImportantOd = true;
                                break;
                            }
                        }
                        
                        if (!containsImportantOd)
                        {
                            Logger.Debug("CED_SECTION_FOUND_NAME", $"Encontrado nombre de sección '{sectionName}' en posición {index}");
                            
                            // Se encontró una posible sección, eliminar el objeto que la contiene
                            return RemoveJsonObjectWithRedistribution(json, index);
                        }
                    }
                }
                
                // Último intento: buscar cualquier menciones de ced_barcode o cedible
                string[] generalTerms = new string[] { "ced_barcode", "cedible" };
                foreach (string term in generalTerms)
                {
                    // This last search is a plain substring match. Any key or value containing
                    // "cedible", for example a label text, selects its enclosing object.
                    int index = json.IndexOf(term, StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        // Verificar que no estamos eliminando un elemento que también contiene OD_BARCODE
                        string elementContent = FindJsonObjectContaining(json, index);
                        bool containsImportantOd = false;
                        
                        foreach (string odVariant in importantOdVariations)
                        {
                            if (elementContent.Contains(odVariant))
                            {
                                Logger.Debug("CED_SECTION_SKIP_TERM", $"Se encontró '{term}' pero la sección también contiene ${{OD_BARCODE}}, no se eliminará");
                                containsImportantOd = true;
                                break;
                            }
                        }
                        
                        if (!containsImportantOd)
                        {
                            Logger.Debug("CED_SECTION_FOUND_TERM", $"Encontrado término general '{term}' en posición {index}");
                            
                            // Se encontró un término general, eliminar el objeto que lo contiene
                            return RemoveJsonObjectWithRedistribution(json, index);
                        }
                    }
                }
                
                Logger.Debug("CED_SECTION_NOT_FOUND", "No se encontró ninguna sección que contenga CED_BARCODE para eliminar");
                return json;
            }
            catch (Exception ex)
            {
                Logger.Error("CED_SECTION_ERROR", "Error al intentar eliminar sección CED_BARCODE: " + ex.Message);
                return json;
            }
        }
        
        /// <summary>
        /// Encuentra un objeto JSON completo que contiene una posición específica
        /// </summary>
        /// <param name="json">String JSON</param>
        /// <param name="position">Posición que debe estar contenida en el objeto</param>
        /// <returns>El objeto JSON como string</returns>
        private static string FindJsonObjectContaining(string json, int position)
        {
            // The search goes back from the given position to the nearest '{' that is not closed
            // before the position, then forward to the matching '}'. For example, in
            // {"a":{"b":1},"c":X}, a position at X skips the closed inner object and returns the
            // whole outer object.
            try
            {
                // Localizar el principio del objeto JSON
                int startPos = position;
                int openBraces = 0;
                
                // Retroceder hasta encontrar el '{' adecuado
                while (startPos > 0)
                {
                    startPos--;
                    // Every '{' and '}' character is counted, including any inside string values.
                    if (json[startPos] == '}') openBraces++;
                    else if (json[startPos] == '{')
                    {
                        openBraces--;
                        if (openBraces < 0) break; // Encontramos el '{' correcto
                    }
                }
                
                if (startPos < 0) startPos = 0;
                
                // Ahora buscar el final del objeto
                int endPos = startPos + 1;
                openBraces = 1; // Ya estamos dentro de un objeto
                while (endPos < json.Length && openBraces > 0)
                {
                    if (json[endPos] == '{') openBraces++;
                    else if (json[endPos] == '}') openBraces--;
                    endPos++;
                }
                
                // If the closing brace is never found, the result is an empty string rather than a
                // partial object.
                if (openBraces != 0)
                {
                    Logger.Warning("JSON_OBJECT_END_FAIL", "No se pudo determinar el final del objeto correctamente");
                    return "";
                }
                
                return json.Substring(startPos, endPos - startPos);
            }
            catch (Exception ex)
            {
                Logger.Error("JSON_OBJECT_ERROR", "Error al encontrar objeto JSON: " + ex.Message);
                return "";
            }
        }
        
        /// <summary>
        /// Elimina un objeto JSON y redistribuye su altura entre los demás objetos
        /// </summary>
        /// <param name="json">El JSON a procesar</param>
        /// <param name="startIndex">Índice donde se encontró una referencia a la sección</param>
        /// <returns>JSON con la sección eliminada y las alturas redistribuidas</returns>
        private static string RemoveJsonObjectWithRedistribution(string json, int startIndex)
        {
            bool isSection;
            double heightPercent;
            
            // Buscar el objeto JSON que contiene este índice y obtener su información
            string objectToRemove = FindJsonObjectAndHeight(json, startIndex, out isSection, out heightPercent);
            
            if (string.IsNullOrEmpty(objectToRemove))
            {
                Logger.Warning("JSON_REMOVE_FAIL", "No se pudo determinar el objeto a eliminar correctamente");
                return json;
            }
            
            Logger.Debug("JSON_REMOVE_IDENTIFIED", $"Objeto a eliminar identificado: {(isSection ? "Es una sección principal" : "No es sección principal")}, altura: {heightPercent}");
            
            // Objects without a heightPercent, or with zero, are removed without changing any
            // other height.
            if (!isSection || heightPercent <= 0)
            {
                // Si no es una sección o no tiene altura, simplemente eliminarla sin redistribuir
                Logger.Debug("JSON_REMOVE_NO_HEIGHT", "El objeto no tiene altura especificada, eliminando sin redistribución");
                return RemoveJsonObjectAt(json, startIndex);
            }
            
            // Guardar el JSON sin la sección
            string modifiedJson = RemoveJsonObjectAt(json, startIndex);
            
            // Redistribuir el heightPercent que estaba en la sección eliminada
            if (heightPercent >= 0.01) // Solo redistribuir si es significativo (al menos 1%)
            {
                Logger.Debug("JSON_REDISTRIBUTE", $"Redistribuyendo el espacio de altura {heightPercent} entre las secciones restantes");
                modifiedJson = RedistributeHeight(modifiedJson, heightPercent);
            }
            
            return modifiedJson;
        }
        
        /// <summary>
        /// Encuentra un objeto JSON completo, determina si es una sección y extrae su heightPercent
        /// </summary>
        /// <param name="json">String JSON</param>
        /// <param name="position">Posición que debe estar contenida en el objeto</param>
        /// <param name="isSection">Salida: indica si el objeto parece ser una sección</param>
        /// <param name="heightPercent">Salida: altura relativa de la sección si se encuentra</param>
        /// <returns>El objeto JSON como string</returns>
        private static string FindJsonObjectAndHeight(string json, int position, out bool isSection, out double heightPercent)
        {
            isSection = false;
            heightPercent = 0;
            
            try
            {
                // Localizar el principio del objeto JSON
                int startPos = position;
                int openBraces = 0;
                
                // Retroceder hasta encontrar el '{' adecuado
                while (startPos > 0)
                {
                    startPos--;
                    if (json[startPos] == '}') openBraces++;
                    else if (json[startPos] == '{')
                    {
                        openBraces--;
                        if (openBraces < 0) break; // Encontramos el '{' correcto
                    }
                }
                
                if (startPos < 0) startPos = 0;
                
                // Ahora buscar el final del objeto
                int endPos = startPos + 1;
                openBraces = 1; // Ya estamos dentro de un objeto
                while (endPos < json.Length && openBraces > 0)
                {
                    if (json[endPos] == '{') openBraces++;
                    else if (json[endPos] == '}') openBraces--;
                    endPos++;
                }
                
                if (openBraces != 0)
                {
                    Logger.Warning("JSON_HEIGHT_END_FAIL", "No se pudo determinar el final del objeto correctamente");
                    return string.Empty;
                }
                
                // Extraer el objeto JSON completo
                string objectJson = json.Substring(startPos, endPos - startPos);
                
                // Verificar si es una sección buscando "heightPercent"
                string pattern = "\"heightPercent\"\\s*:\\s*(\\d+\\.\\d+|\\d+)";
                // The pattern accepts only unsigned decimal numbers such as 0.25 or 1. Negative
                // values or exponent notation do not mark the object as a section.
                var match = System.Text.RegularExpressions.Regex.Match(objectJson, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                
                if (match.Success)
                {
                    isSection = true;
                    // If parsing fails, heightPercent stays 0, and the caller then removes the
                    // object without redistribution.
                    double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out heightPercent);
                    Logger.Debug("HEIGHT_PERCENT_FOUND", $"Se encontró heightPercent: {heightPercent}");
                }
                
                // Devolver el objeto completo
                return objectJson;
            }
            catch (Exception ex)
            {
                Logger.Error("JSON_HEIGHT_ERROR", "Error al buscar objeto JSON y altura: " + ex.Message);
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Redistribuye el heightPercent entre las secciones restantes
        /// </summary>
        /// <param name="json">JSON a modificar</param>
        /// <param name="removedHeightPercent">Altura total que debe redistribuirse</param>
        /// <returns>JSON actualizado con las alturas redistribuidas</returns>
        private static string RedistributeHeight(string json, double removedHeightPercent)
        {
            try
            {
                if (removedHeightPercent <= 0) return json;
                
                // Buscar todas las secciones con heightPercent
                string pattern = "\"heightPercent\"\\s*:\\s*(\\d+\\.\\d+|\\d+)";
                var matches = System.Text.RegularExpressions.Regex.Matches(json, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                
                if (matches.Count == 0)
                {
                    Logger.Debug("HEIGHT_NO_SECTIONS", "No se encontraron secciones con heightPercent para redistribuir");
                    return json;
                }
                
                // Calcular cuánto debe añadirse a cada sección restante
                double incrementPerSection = removedHeightPercent / matches.Count;
                
                Logger.Debug("HEIGHT_REDISTRIBUTE", $"Se redistribuirán {removedHeightPercent} entre {matches.Count} secciones, incremento por sección: {incrementPerSection}");
                
                // Modificar cada heightPercent
                string modifiedJson = json;
                // Se recorren desde el final para que cada reemplazo en su posición no mueva las siguientes
                foreach (System.Text.RegularExpressions.Match match in matches.Cast<System.Text.RegularExpressions.Match>().Reverse())
                {
                    if (match.Success)
                    {
                        // Invariant culture is needed because the JSON always uses '.'. Parsing
                        // with a culture that uses ',' would misread 0.25.
                        double currentHeight = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                        double newHeight = currentHeight + incrementPerSection;
                        
                        // Asegurar que la altura no exceda 0.99 (99%)
                        if (newHeight > 0.99)
                        {
                            // Each height is capped at 0.99. Any share above that cap is lost, so
                            // the heights can add up to less than before.
                            newHeight = 0.99;
                        }
                        
                        // Reemplazar el valor actual con el nuevo
                        string originalString = match.Value;
                        // The value is written with at most three decimals in invariant culture.
                        // For example, 0.3333333 becomes 0.333, so the result is always written
                        // with a '.' decimal separator.
                        string newValue = $"\"heightPercent\": {newHeight.ToString("0.###", CultureInfo.InvariantCulture)}";
                        
                        // Reemplazar solo esta aparición de heightPercent con el nuevo valor
                        modifiedJson = modifiedJson.Remove(match.Index, originalString.Length).Insert(match.Index, newValue);
                        
                        Logger.Debug("HEIGHT_ADJUST", $"Ajustando altura de {currentHeight} a {newHeight}");
                    }
                }
                
                return modifiedJson;
            }
            catch (Exception ex)
            {
                Logger.Error("HEIGHT_REDISTRIBUTE_ERROR", "Error al redistribuir alturas: " + ex.Message);
                return json;
            }
        }
        
        /// <summary>
        /// Elimina un objeto JSON en una posición específica.
        /// </summary>
        /// <param name="json">El JSON a procesar</param>
        /// <param name="startIndex">Índice dentro del objeto a eliminar</param>
        /// <returns>JSON con el objeto eliminado</returns>
        private static string RemoveJsonObjectAt(string json, int startIndex)
        {
            // Encontrar el inicio del objeto (el '{' más cercano antes del índice)
            int objectStart = json.LastIndexOf('{', startIndex);
            if (objectStart < 0) objectStart = startIndex; // Fallback
            
            // Encontrar el final del objeto
            int openBraces = 1; // Ya estamos dentro de un objeto con {
            int objectEnd = objectStart + 1;
            while (openBraces > 0 && objectEnd < json.Length)
            {
                if (json[objectEnd] == '{') openBraces++;
                else if (json[objectEnd] == '}') openBraces--;
                objectEnd++;
            }
            
            if (openBraces == 0)
            {
                // Encontramos el final del objeto, ahora buscar si hay una coma antes o después
                int removeStart = objectStart;
                int removeEnd = objectEnd;
                
                // Buscar coma anterior (entre objetos)
                while (removeStart > 0)
                {
                    removeStart--;
                    if (json[removeStart] == ',') 
                    {
                        // Verificar si esta coma está entre objetos (no al inicio o final de un array)
                        if (removeStart == 0 || json[removeStart-1] == ']' || json[removeStart-1] == '}')
                        {
                            // Conservar la coma
                            removeStart++;
                            break;
                        }
                    }
                    if (json[removeStart] == '[') // Estamos al inicio del array
                    {
                        // No incluimos el '[' pero sí terminamos
                        removeStart++;
                        break;
                    }
                }
                
                // Buscar coma posterior si no está al final del array
                while (removeEnd < json.Length)
                {
                    // One trailing comma is taken along with the object. A following ']' or '}'
                    // ends the scan, so the enclosing array or object is never cut into.
                    if (json[removeEnd] == ',')
                    {
                        // Incluir la coma si no estamos cerca del final del array
                        removeEnd++;
                        break;
                    }
                    if (json[removeEnd] == ']' || json[removeEnd] == '}') 
                    {
                        break; // Final del array o objeto, no incluimos
                    }
                    removeEnd++;
                }
                
                // Reconstruir el JSON sin el objeto
                string before = json.Substring(0, removeStart);
                string after = json.Substring(removeEnd);
                
                // Manejar las comas correctamente para mantener la validez del JSON
                bool needsComma = (before.TrimEnd().EndsWith(",") || before.TrimEnd().EndsWith("[") ||
                                   after.TrimStart().StartsWith(",") || after.TrimStart().StartsWith("]"));
                
                // Ajustar comas y espacios
                before = before.TrimEnd();
                if (before.EndsWith(",")) 
                    before = before.Substring(0, before.Length - 1);
                
                after = after.TrimStart();
                if (after.StartsWith(",")) 
                    after = after.Substring(1);
                
                // Unir con coma si es necesario
                if (before.Length > 0 && after.Length > 0 && 
                    !before.EndsWith("[") && !after.StartsWith("]") && needsComma)
                {
                    return before + "," + after;
                }
                else
                {
                    return before + after;
                }
            }
            
            // No pudimos encontrar los límites del objeto, devolver el original
            Logger.Warning("JSON_REMOVE_BOUNDS_FAIL", "No se pudo determinar los límites exactos de la sección a eliminar");
            return json;
        }
    }
}
