/*
 * Holds every Spanish string of the mod in one static table and uses it two ways. Register hands
 * the table to Jötunn's localization so the game resolves $rv_ tokens in item and piece names. T
 * reads the same table directly to format messages and window text. Tokens resolve in the game
 * only after Register has run, while T needs no registration. A key added to the table serves both
 * paths.
 */
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;

namespace YggdrasilNetwork.I18n
{
    /// <summary>Textos del mod en español: los de la interfaz y los tokens $rv_… del juego.</summary>
    internal static class Texts
    {
        /// <summary>
        /// Keys have no leading $, unlike the $rv_access_rune_name form used in item configs. T
        /// fills the placeholders {0}, {1} and {2} in argument order. Because the initializer uses
        /// the indexer form, a repeated key keeps its last value instead of throwing as Add would.
        /// </summary>
        private static readonly Dictionary<string, string> Table = new Dictionary<string, string>
        {
            ["rv_core_name"] = "Núcleo de Yggdrasil",
            ["rv_core_desc"] = "Enlaza los cofres a su alrededor en una sola red. Solo puede haber uno por mundo.",
            ["rv_terminal_name"] = "Terminal de acceso",
            ["rv_terminal_desc"] = "Abre la red del núcleo como un solo inventario.",
            ["rv_pillar_name"] = "Pilar rúnico",
            ["rv_pillar_desc"] = "Amplía la red: cubre su radio si un núcleo u otro pilar lo alcanza.",
            ["rv_linked_name"] = "Baúl enlazado",
            ["rv_linked_desc"] = "Se une a la red desde cualquier lugar del mundo.",
            ["rv_abyssal_name"] = "Baúl abismal",
            ["rv_abyssal_desc"] = "Un baúl enorme unido a la red desde cualquier lugar. Uno por mundo.",
            ["rv_access_rune_name"] = "Cristal de acceso",
            ["rv_access_rune_desc"] = "Abre la red desde lejos, hasta a 2500 m del núcleo o de un pilar.",
            ["rv_void_rune_name"] = "Cetro de las Profundidades",
            ["rv_void_rune_desc"] = "Abre la red desde cualquier distancia.",
            ["rv_core_level"] = "nivel {0}",
            ["rv_core_linked"] = "{0} cofres enlazados · radio {1} m",
            ["rv_core_pillars"] = "{0} pilares en la red",
            ["rv_core_use"] = "Resumen de la red",
            ["rv_core_summary"] = "Red: {0} cofres, {1} tipos de objetos, {2} en total",
            ["rv_core_hint"] = "Usa una terminal de acceso para abrir la red.",
            ["rv_core_exists"] = "Ya hay un núcleo en este mundo.",
            ["rv_upgrade"] = "Mejorar a nivel {0} (radio {1} m): {2}",
            ["rv_upgrade_max"] = "El núcleo está en su nivel máximo.",
            ["rv_upgrade_missing"] = "Faltan materiales: {0}",
            ["rv_upgraded"] = "Núcleo mejorado a nivel {0}: radio {1} m",
            ["rv_pillar_connected"] = "Conectado a la red · radio {0} m",
            ["rv_pillar_disconnected"] = "Sin conexión con un núcleo",
            ["rv_no_core"] = "No hay un núcleo al alcance.",
            ["rv_no_core_world"] = "No hay un núcleo en este mundo.",
            ["rv_open"] = "Abrir la red",
            ["rv_remote_too_far"] = "Demasiado lejos de la red: {0} m (máximo {1} m).",
            ["rv_title"] = "Red de Yggdrasil",
            ["rv_chests"] = "{0} cofres",
            ["rv_search"] = "Buscar…",
            ["rv_cat_all"] = "Todo",
            ["rv_cat_materials"] = "Materiales",
            ["rv_cat_food"] = "Comida",
            ["rv_cat_weapons"] = "Armas",
            ["rv_cat_armor"] = "Armaduras",
            ["rv_cat_tools"] = "Herramientas",
            ["rv_cat_other"] = "Otros",
            ["rv_sort_amount"] = "Cantidad",
            ["rv_sort_name"] = "Nombre",
            ["rv_sort_type"] = "Tipo",
            ["rv_store_existing"] = "Guardar lo que ya hay en la red",
            ["rv_empty"] = "La red está vacía.",
            ["rv_no_match"] = "Nada coincide con la búsqueda.",
            ["rv_help_take"] = "Clic: tomar · Clic derecho: tomar 1 · Ctrl+clic: tomar una pila",
            ["rv_help_store"] = "Suelta objetos de tu inventario sobre el panel para guardarlos.",
            ["rv_level"] = "nivel {0}",
            ["rv_take_title"] = "Tomar {0} (hay {1})",
            ["rv_take_n"] = "Tomar {0}",
            ["rv_half"] = "Mitad",
            ["rv_stack"] = "Pila",
            ["rv_all"] = "Todo",
            ["rv_cancel"] = "Cancelar",
            ["rv_took"] = "Tomaste {0} {1}.",
            ["rv_take_failed"] = "No se pudo tomar nada.",
            ["rv_stored"] = "Guardaste {0} {1}.",
            ["rv_store_failed"] = "No hay lugar para {0} en la red.",
            ["rv_stored_many"] = "{0} objetos guardados en la red.",
            ["rv_stored_none"] = "No había nada para guardar en la red.",
            ["rv_store_equipped"] = "No puedes guardar un objeto equipado.",
            ["rv_store_rune_in_use"] = "La runa que usas para abrir la red no se puede guardar.",
            ["rv_linked_needs_level"] = "El núcleo debe estar en nivel 1 para colocar baúles enlazados.",
            ["rv_linked_limit"] = "Ya hay {0} baúles enlazados en el mundo.",
            ["rv_abyssal_limit"] = "Ya hay un baúl abismal en el mundo.",
        };

        /// <summary>Hace que la localización del juego resuelva los tokens $rv_…, por el gestor de Jötunn.</summary>
        public static void Register()
        {
            LocalizationManager.Instance.GetLocalization().AddTranslation("Spanish", Table);
            // Jötunn da al juego los tokens de su idioma o, si faltan, los del inglés, su idioma por defecto:
            // la misma tabla bajo "English" hace que cualquier idioma resuelva los $rv_….
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", Table);
        }

        /// <summary>El texto de la clave con los argumentos aplicados; la clave misma si no existe.</summary>
        public static string T(string key, params object[] args)
        {
            // An unknown key comes back unchanged, so a mistyped key shows on screen as its own
            // name: T("rv_missing") returns "rv_missing".
            if (!Table.TryGetValue(key, out string text)) return key;
            // With no arguments or null, the raw text comes back with its placeholders intact, so
            // T("rv_level") gives "nivel {0}". Otherwise string.Format fills the placeholders in
            // the invariant culture, so T("rv_core_linked", 12, 30) gives "12 cofres enlazados ·
            // radio 30 m", and a fractional number prints with a dot. Passing fewer arguments than
            // there are placeholders, as in T("rv_upgrade", 2), makes string.Format throw
            // FormatException.
            return args == null || args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
        }
    }
}
