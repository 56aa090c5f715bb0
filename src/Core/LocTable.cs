/*
 * Maps fixed English interface strings for a permission list to one of seven translations, and
 * falls back to the English text when no translation is available. Each translation table is a
 * static readonly dictionary keyed by the exact English string, and Table picks one of them from a
 * Language value. Lookup is the single read path: it asks Table for a dictionary and then tries
 * the key. PickerOrder and NativeName give a picker its row order and the label for each row. The
 * tables are built once during static initialization and are only read afterwards, so no call
 * order is required.
 */
using System.Collections.Generic;

namespace SharePermissions.Core;

/// <summary>
/// Static translation tables for the host's PERMISSION LIST UI -- the loading
/// pane, every reason line, the recent-change summaries, and the picker rows.
/// Mod-interface language, NOT in-game UI language.
///
/// Lookup semantics: looking up an English string in a non-English table
/// returns the English string when no translation exists. So a missed entry
/// renders in English rather than as a blank line; partial coverage is safe.
///
/// Parameterised entries use {0} placeholders.
/// </summary>
internal static partial class LocTable
{
    // Helpers that consumers use to build the language picker without
    // duplicating an enum-to-label switch and without hardcoding the
    // picker order in multiple places.
    internal static readonly Language[] PickerOrder = new[]
    {
        Language.Auto, Language.English, Language.Russian, Language.Spanish,
        Language.Italian, Language.Portuguese, Language.Japanese,
        Language.German, Language.French,
    };

    // Autonym for the Language dropdown. "English" is also returned
    // for Auto and for any unmapped Language.
    internal static string NativeName(Language lang) => lang switch
    {
        Language.Russian    => "Русский",
        Language.Spanish    => "Español",
        Language.Italian    => "Italiano",
        Language.Portuguese => "Português",
        Language.Japanese   => "日本語",
        Language.German     => "Deutsch",
        Language.French     => "Français",
        _                   => "English",
    };

    // English returns null so callers fall through to Lookup's
    // identity-on-miss path.
    internal static IReadOnlyDictionary<string, string>? Table(Language lang) => lang switch
    {
        Language.Russian    => Russian,
        Language.Spanish    => Spanish,
        Language.Italian    => Italian,
        Language.Portuguese => Portuguese,
        Language.Japanese   => Japanese,
        Language.German     => German,
        Language.French     => French,
        _                   => null,
    };

    /// <summary>
    /// Returns the translation of an exact English key for the given language, or the key itself.
    /// For example, Lookup("allow guns", Language.German) finds "Waffen erlauben" in the German
    /// table. Lookup("allow guns", Language.English) gets no table and returns "allow guns"
    /// unchanged. Lookup("allow guns", Language.Auto) behaves the same way because Auto also falls
    /// into Table's default arm. Lookup("Allow guns", Language.French) returns "Allow guns"
    /// unchanged, because the dictionaries use the default string comparer, which is ordinal and
    /// case-sensitive. The result is therefore never null, and its text matches the input whenever
    /// no entry is found.
    /// </summary>
    internal static string Lookup(string english, Language lang)
    {
        // Both null and "" return "", so the caller always gets a non-null string. A null key
        // never reaches TryGetValue, which would throw ArgumentNullException on a null key. The
        // empty string is not a key in any table, so treating it here gives the same result a
        // lookup would, without touching a table.
        if (string.IsNullOrEmpty(english)) return "";
        // The table is resolved on every call rather than cached. Changing the language between
        // calls therefore takes effect on the next lookup. English, Auto and any Language value
        // without its own arm produce null here.
        var t = Table(lang);
        // The && short-circuits, so TryGetValue runs only when a table exists, and translated is
        // read only when TryGetValue returned true. Parameterised keys contain the literal "{0}",
        // so they match only before any formatting is applied. For example, "{0} restricted" with
        // Language.Italian gives "{0} limitato", which can then be formatted with an argument such
        // as "guns" to give "guns limitato". Passing the already formatted "guns restricted"
        // misses every table and comes back in English. Keys shared across tables, such as
        // "Loading", resolve independently in each language.
        return t != null && t.TryGetValue(english, out var translated) ? translated : english;
    }

    // ---- French ----
    private static readonly Dictionary<string, string> French = new()
    {
        // Reason-line labels
        ["Loading"]                             = "Chargement",
        ["Turn off permissions"]                = "Désactiver les permissions",
        ["Blocked while Private"]               = "Bloqué en Privé",
        ["Editing blocked (not host)"]          = "Édition bloquée (pas hôte)",
        ["Changing them means leave-and-rejoin to the other players"] = "Les modifier impose aux autres joueurs de quitter et de rejoindre",
        ["Interrupt a movement first"]          = "Interrompez d'abord un mouvement",
        ["Message delivery failed"]             = "Échec de remise du message",

        // Recent-change summaries
        ["Recently you changed:"]               = "Récemment vous avez changé :",
        ["You changed: {0}"]                    = "Vous avez changé : {0}",

        // Picker rows (single composite per UI row, used as-is)
        ["allow explosions"]                    = "autoriser les explosions",
        ["allow to drop items"]                 = "autoriser les items au sol",
        ["allow to punch"]                      = "autoriser les frappes",
        ["allow guns"]                          = "autoriser les armes",
        ["allow respawn after death"]           = "autoriser le respawn après la mort",
        ["allow push"]                          = "autoriser les poussées",
        ["allow pointing"]                      = "autoriser le pointage",
        ["allow to pick up"]                    = "autoriser ramasser",
        ["show all fingers in animations"]      = "montrer les mains en animations",
        ["{0} restricted"]                      = "{0} restreint",
    };

    // ---- German ----
    private static readonly Dictionary<string, string> German = new()
    {
        ["Loading"]                             = "Wird geladen",
        ["Turn off permissions"]                = "Berechtigungen aus",
        ["Blocked while Private"]               = "Im Privaten gesperrt",
        ["Editing blocked (not host)"]          = "Bearbeiten gesperrt (nicht Host)",
        ["Changing them means leave-and-rejoin to the other players"] = "Eine Änderung erzwingt Verlassen/Beitreten bei den anderen Spielern",
        ["Interrupt a movement first"]          = "Bewegung zuerst unterbrechen",
        ["Message delivery failed"]             = "Nachrichtenzustellung fehlgeschlagen",
        ["Recently you changed:"]               = "Kürzlich geändert:",
        ["You changed: {0}"]                    = "Geändert: {0}",
        ["allow explosions"]                    = "Explosionen erlauben",
        ["allow to drop items"]                 = "Items fallen lassen erlauben",
        ["allow to punch"]                      = "Schlagen erlauben",
        ["allow guns"]                          = "Waffen erlauben",
        ["allow respawn after death"]           = "Respawn nach Tod erlauben",
        ["allow push"]                          = "Schieben erlauben",
        ["allow pointing"]                      = "Zeigen erlauben",
        ["allow to pick up"]                    = "Aufheben erlauben",
        ["show all fingers in animations"]      = "alle Finger in Animationen zeigen",
        ["{0} restricted"]                      = "{0} gesperrt",
    };

    // ---- Italian ----
    private static readonly Dictionary<string, string> Italian = new()
    {
        ["Loading"]                             = "Caricamento",
        ["Turn off permissions"]                = "Disattiva permessi",
        ["Blocked while Private"]               = "Bloccato in Privato",
        ["Editing blocked (not host)"]          = "Modifica bloccata (non host)",
        ["Changing them means leave-and-rejoin to the other players"] = "Cambiarli obbliga gli altri giocatori a uscire e rientrare",
        ["Interrupt a movement first"]          = "Interrompi prima un movimento",
        ["Message delivery failed"]             = "Recapito messaggio fallito",
        ["Recently you changed:"]               = "Modificato di recente:",
        ["You changed: {0}"]                    = "Modificato: {0}",
        ["allow explosions"]                    = "consenti esplosioni",
        ["allow to drop items"]                 = "consenti di lasciare item",
        ["allow to punch"]                      = "consenti di dare pugni",
        ["allow guns"]                          = "consenti armi da fuoco",
        ["allow respawn after death"]           = "consenti respawn dopo la morte",
        ["allow push"]                          = "consenti spinte",
        ["allow pointing"]                      = "consenti di puntare",
        ["allow to pick up"]                    = "consenti di raccogliere",
        ["show all fingers in animations"]      = "mostra tutte le dita nelle animazioni",
        ["{0} restricted"]                      = "{0} limitato",
    };

    // ---- Portuguese ----
    private static readonly Dictionary<string, string> Portuguese = new()
    {
        ["Loading"]                             = "Carregando",
        ["Turn off permissions"]                = "Desligar permissões",
        ["Blocked while Private"]               = "Bloqueado em Privado",
        ["Editing blocked (not host)"]          = "Edição bloqueada (não é host)",
        ["Changing them means leave-and-rejoin to the other players"] = "Alterá-las força os outros jogadores a sair e reentrar",
        ["Interrupt a movement first"]          = "Interrompa um movimento primeiro",
        ["Message delivery failed"]             = "Falha na entrega da mensagem",
        ["Recently you changed:"]               = "Recentemente você alterou:",
        ["You changed: {0}"]                    = "Você alterou: {0}",
        ["allow explosions"]                    = "permitir explosões",
        ["allow to drop items"]                 = "permitir soltar items",
        ["allow to punch"]                      = "permitir socar",
        ["allow guns"]                          = "permitir armas",
        ["allow respawn after death"]           = "permitir respawn após morrer",
        ["allow push"]                          = "permitir empurrar",
        ["allow pointing"]                      = "permitir apontar",
        ["allow to pick up"]                    = "permitir pegar",
        ["show all fingers in animations"]      = "mostrar todos os dedos nas animações",
        ["{0} restricted"]                      = "{0} restrito",
    };

    // ---- Russian ----
    private static readonly Dictionary<string, string> Russian = new()
    {
        ["Loading"]                             = "Загрузка",
        ["Turn off permissions"]                = "Запретить все",
        ["Blocked while Private"]               = "В приватном режиме запрещено",
        ["Editing blocked (not host)"]          = "Редактирование запрещено (не хост)",
        ["Changing them means leave-and-rejoin to the other players"] = "Изменение заставит остальных выйти и зайти заново",
        ["Interrupt a movement first"]          = "Сначала прервите движение",
        ["Message delivery failed"]             = "Не удалось доставить сообщение",
        ["Recently you changed:"]               = "Недавно вы изменили:",
        ["You changed: {0}"]                    = "Вы изменили: {0}",
        ["allow explosions"]                    = "разрешить взрывы",
        ["allow to drop items"]                 = "разрешить бросать предметы",
        ["allow to punch"]                      = "разрешить удар",
        ["allow guns"]                          = "разрешить оружие",
        ["allow respawn after death"]           = "разрешить возрождение после смерти",
        ["allow push"]                          = "разрешить толкать",
        ["allow pointing"]                      = "разрешить показывать",
        ["allow to pick up"]                    = "разрешить поднимать",
        ["show all fingers in animations"]      = "показывать все пальцы в анимациях",
        ["{0} restricted"]                      = "{0} запрещено",
    };

    // ---- Spanish (LatAm default) ----
    private static readonly Dictionary<string, string> Spanish = new()
    {
        ["Loading"]                             = "Cargando",
        ["Turn off permissions"]                = "Apagar permisos",
        ["Blocked while Private"]               = "Bloqueado en Privado",
        ["Editing blocked (not host)"]          = "Edición bloqueada (no es host)",
        ["Changing them means leave-and-rejoin to the other players"] = "Cambiarlos obliga a los demás a salir y volver a entrar",
        ["Interrupt a movement first"]          = "Interrumpe primero un movimiento",
        ["Message delivery failed"]             = "Error de entrega del mensaje",
        ["Recently you changed:"]               = "Hace un momento cambiaste:",
        ["You changed: {0}"]                    = "Cambiaste: {0}",
        ["allow explosions"]                    = "permitir explosiones",
        ["allow to drop items"]                 = "permitir soltar items",
        ["allow to punch"]                      = "permitir golpear",
        ["allow guns"]                          = "permitir armas",
        ["allow respawn after death"]           = "permitir reaparecer tras la muerte",
        ["allow push"]                          = "permitir empujar",
        ["allow pointing"]                      = "permitir apuntar",
        ["allow to pick up"]                    = "permitir recoger",
        ["show all fingers in animations"]      = "mostrar todos los dedos en animaciones",
        ["{0} restricted"]                      = "{0} restringido",
    };

    // ---- Japanese ----
    private static readonly Dictionary<string, string> Japanese = new()
    {
        ["Loading"]                             = "読み込み中",
        ["Turn off permissions"]                = "権限をオフ",
        ["Blocked while Private"]               = "非公開中は禁止されています",
        ["Editing blocked (not host)"]          = "編集禁止 (ホスト以外)",
        ["Changing them means leave-and-rejoin to the other players"] = "変更すると他プレイヤーが退出して再参加が必要になります",
        ["Interrupt a movement first"]          = "まずは動作を中断してください",
        ["Message delivery failed"]             = "メッセージの配信に失敗しました",
        ["Recently you changed:"]               = "最近変更した項目:",
        ["You changed: {0}"]                    = "変更しました: {0}",
        ["allow explosions"]                    = "爆発を許可",
        ["allow to drop items"]                 = "アイテムの落下を許可",
        ["allow to punch"]                      = "パンチを許可",
        ["allow guns"]                          = "銃を許可",
        ["allow respawn after death"]           = "死後のリスポーンを許可",
        ["allow push"]                          = "プッシュを許可",
        ["allow pointing"]                      = "ポインティングを許可",
        ["allow to pick up"]                    = "拾うことを許可",
        ["show all fingers in animations"]      = "アニメーションで全指表示",
        ["{0} restricted"]                      = "{0} 制限中",
    };
}
