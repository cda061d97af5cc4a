/*
 * AudioCache loads named audio files into Unity AudioClips on demand. Request starts a coroutine
 * on Plugin.Instance. That coroutine resolves the name through Storage.FullPath and fetches the
 * file with UnityWebRequestMultimedia, then Done stores the clip or marks the name failed and
 * bumps Version. Callers poll Get, IsLoading and IsFailed, and can watch Version to notice
 * finished loads; Retry, Unload and Retain reset failures or release clips. Loc keeps every UI
 * string in English, Russian and Ukrainian, picks the column from the game's selected language,
 * and sorts raw music slot names into categories, biomes and times of day with ordered substring
 * tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace MusicPlaylists;

/* Ленивый кэш: файл из Storage грузится в AudioClip при первом запросе. */
public static class AudioCache
{
    /// <summary>
    /// Finished clips by name. Get treats an entry whose clip was destroyed as absent, through
    /// Unity's overloaded null, so Request may load such a name again and Done overwrites the
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> _clips = new();
    /// <summary>
    /// Names with a load coroutine in flight; Request checks this so repeated calls for one name do
    /// not start a second load.
    /// </summary>
    private static readonly HashSet<string> _loading = new();
    /// <summary>
    /// Names whose last load failed. Request ignores them until Retry or Unload removes them, so a
    /// broken file is not reloaded on every call.
    /// </summary>
    private static readonly HashSet<string> _failed = new();
    /// <summary>
    /// Grows by one each time a load finishes, success or failure; Unload does not change it. A
    /// caller that keeps the old value can compare it to learn that some load completed.
    /// </summary>
    public static int Version { get; private set; }

    public static AudioClip Get(string name)
    {
        // A null name returns null before the lookup, because a Dictionary lookup with a null key
        // throws. The c != null test uses Unity's comparison, so a destroyed clip reads as not
        // loaded.
        return name != null && _clips.TryGetValue(name, out AudioClip c) && c != null ? c : null;
    }

    public static bool IsLoading(string name) { return _loading.Contains(name); }
    public static bool IsFailed(string name) { return _failed.Contains(name); }
    public static bool IsLoaded(string name) { return Get(name) != null; }

    public static void Request(string name)
    {
        // Returns without work for empty names and for names already loaded, loading or failed, so
        // calling this every frame starts at most one coroutine per name at a time.
        if (string.IsNullOrEmpty(name) || IsLoaded(name) || _loading.Contains(name) || _failed.Contains(name)) return;
        // Without Plugin.Instance there is nothing to run the coroutine on. The request is dropped
        // without marking the name loading, so a later call can try again.
        if (Plugin.Instance == null) return;
        // The mark must come before StartCoroutine, which runs Load at once up to its first yield.
        // A missing file reaches Done inside that call, and Done removes the mark; adding it
        // afterwards would leave the name stuck as loading.
        _loading.Add(name);
        Plugin.Instance.StartCoroutine(Load(name));
    }

    /// <summary>
    /// Only clears the failure mark; nothing loads until the next Request for this name.
    /// </summary>
    public static void Retry(string name) { _failed.Remove(name); }

    public static void Unload(string name)
    {
        // The entry is removed before the clip is destroyed, so Get cannot hand out a clip that is
        // being released. Unload leaves _loading alone, so a load still in flight for this name
        // finishes and Done stores its result as usual.
        if (_clips.TryGetValue(name, out AudioClip c))
        {
            _clips.Remove(name);
            if (c != null)
            {
                // UnloadAudioData frees the sample data and Destroy releases the clip object
                // itself.
                c.UnloadAudioData();
                UnityEngine.Object.Destroy(c);
            }
        }
        // Clearing the failure here means Unload also resets a name, even one that was never
        // loaded.
        _failed.Remove(name);
    }

    public static void Retain(HashSet<string> keep)
    {
        // Names are collected first because Unload removes entries from _clips, and changing a
        // Dictionary while enumerating its Keys throws. Failed names and in-flight loads not yet
        // stored in _clips are not touched.
        var drop = new List<string>();
        foreach (string name in _clips.Keys) if (!keep.Contains(name)) drop.Add(name);
        foreach (string name in drop) Unload(name);
    }

    private static AudioType TypeOf(string name)
    {
        // The extension is compared case-insensitively: "Song.MP3" gives ".mp3" and maps to MPEG.
        // Any other extension, or none (GetExtension returns ""), maps to UNKNOWN.
        switch (Path.GetExtension(name).ToLowerInvariant())
        {
            case ".ogg": return AudioType.OGGVORBIS;
            case ".wav": return AudioType.WAV;
            case ".mp3": return AudioType.MPEG;
            default: return AudioType.UNKNOWN;
        }
    }

    private static IEnumerator Load(string name)
    {
        // Each checked failure below goes through Done with a message, so the loading mark is
        // cleared and the name is marked failed.
        string path = Storage.FullPath(name);
        if (!File.Exists(path))
        {
            Done(name, null, "file not found");
            yield break;
        }
        string uri;
        try { uri = new Uri(path).AbsoluteUri; }
        catch (Exception e) { Done(name, null, e.Message); yield break; }
        // The using declaration disposes the request when the coroutine exits, including the early
        // yield break paths below.
        using var req = UnityWebRequestMultimedia.GetAudioClip(uri, TypeOf(name));
        if (req.downloadHandler is DownloadHandlerAudioClip h)
        {
            // compressed keeps the decoded clip compressed in memory. streamAudio set to false
            // means the clip is built only after the whole file has been read.
            h.compressed = true;
            h.streamAudio = false;
        }
        // The coroutine is suspended here until the request completes, so everything below runs in
        // a later frame.
        yield return req.SendWebRequest();
        // Any result other than Success counts as a failure and is reported with req.error.
        if (req.result != UnityWebRequest.Result.Success)
        {
            Done(name, null, req.error);
            yield break;
        }
        AudioClip clip;
        // GetContent can throw for data it cannot decode; the exception message becomes the
        // failure reason.
        try { clip = DownloadHandlerAudioClip.GetContent(req); }
        catch (Exception e) { Done(name, null, e.Message); yield break; }
        // Clips of 0.1 seconds or less are rejected as well as null ones, e.g. a clip of 0.05 s is
        // reported as unsupported or empty.
        if (clip == null || clip.length <= 0.1f)
        {
            Done(name, null, "unsupported or empty audio");
            yield break;
        }
        // The clip takes the file name without folder or extension, e.g. "Rock/Song.ogg" becomes
        // "Song".
        clip.name = Path.GetFileNameWithoutExtension(name);
        Done(name, clip, null);
    }

    private static void Done(string name, AudioClip clip, string error)
    {
        // Done is where a finished load changes state: the loading mark goes first, then the
        // result lands in exactly one of _clips or _failed.
        _loading.Remove(name);
        // The indexer overwrites any earlier entry for the name, such as one whose clip was
        // destroyed.
        if (clip != null) _clips[name] = clip;
        else
        {
            _failed.Add(name);
            Plugin.Warn($"Cannot load '{name}': {error}");
        }
        Version++;
    }
}

/* Все надписи мода живут здесь: код берёт их через T() по ключу. */
public static class Loc
{
    /// <summary>
    /// The buckets CategoryOf sorts slot names into.
    /// </summary>
    public enum Category { Menu, Biome, Combat, Other }
    /// <summary>
    /// The enum order is the column index into every array in S: En 0, Ru 1, Uk 2. Reordering it
    /// changes which translation T returns.
    /// </summary>
    private enum Lang { En, Ru, Uk }

    private static Lang Current
    {
        get
        {
            string name = null;
            // The language is read on every access. A missing Localization.instance or any
            // exception leaves name null, which falls through to English, as does any language
            // other than exactly "Russian" or "Ukrainian".
            try { name = Localization.instance?.GetSelectedLanguage(); }
            catch { }
            if (name == "Russian") return Lang.Ru;
            if (name == "Ukrainian") return Lang.Uk;
            return Lang.En;
        }
    }

    public static string T(string key)
    {
        // Unknown keys come back unchanged, e.g. T("nope") returns "nope", so missing text shows
        // its id. Every array in S therefore needs all three columns.
        return S.TryGetValue(key, out string[] v) ? v[(int)Current] : key;
    }

    /// <summary>
    /// Fills {0} in the localized text with arg, e.g. F("imported", "a.ogg") in English gives
    /// "Imported: a.ogg".
    /// </summary>
    public static string F(string key, object arg) { return string.Format(T(key), arg); }

    /// <summary>
    /// Each value lists English, Russian and Ukrainian in Lang order; entries containing {0} are
    /// filled through F.
    /// </summary>
    private static readonly Dictionary<string, string[]> S = new()
    {
        ["title"] = new[] { "MUSIC", "МУЗЫКА", "МУЗИКА" },
        ["general"] = new[] { "General settings", "Общие настройки", "Загальні налаштування" },
        ["library"] = new[] { "Library", "Библиотека", "Бібліотека" },
        ["pick_biome"] = new[] { "Pick a biome on the left to build its playlist.", "Выбери биом слева, чтобы собрать для него плейлист.", "Обери біом ліворуч, щоб зібрати для нього плейлист." },
        ["biomes"] = new[] { "Biomes", "Биомы", "Біоми" },
        ["you_are_here"] = new[] { "you are here", "ты здесь", "ти тут" },
        ["replaces"] = new[] { "Silences game music:", "Глушит музыку игры:", "Глушить музику гри:" },
        ["slots_later"] = new[] { "(the list fills in once you enter a world)", "(список заполнится, когда зайдёшь в мир)", "(список заповниться, коли зайдеш у світ)" },
        ["biome_hint"] = new[] { "Starts by itself when you enter the biome, like vanilla music, and keeps playing while you are there. The game's own biome music stays quiet. Combat, bosses and raids stay vanilla: your track pauses and comes back after the fight.", "Включается сама, когда заходишь в биом, как ванильная музыка, и играет, пока ты там. Музыка биома из игры молчит. Бои, боссы и набеги остаются ванильными: твой трек встаёт на паузу и возвращается после боя.", "Вмикається сама, коли заходиш у біом, як ванільна музика, і грає, поки ти там. Музика біому з гри мовчить. Бої, боси й набіги лишаються ванільними: твій трек стає на паузу і повертається після бою." },
        ["mod_enabled"] = new[] { "Mod enabled", "Мод включён", "Мод увімкнено" },
        ["show_name"] = new[] { "Show track name when it starts", "Показывать название трека при старте", "Показувати назву треку на старті" },
        ["fade_in"] = new[] { "Smooth start", "Плавное начало", "Плавний початок" },
        ["fade_out"] = new[] { "Fade-out at the end", "Затухание в конце", "Згасання в кінці" },
        ["off"] = new[] { "off", "выкл", "вимк" },
        ["sec"] = new[] { "s", "с", "с" },
        ["switch_now"] = new[] { "Change music right away when the place changes (base, biome, dungeon)", "Сразу менять музыку при смене места (база, биом, подземелье)", "Одразу змінювати музику при зміні місця (база, біом, підземелля)" },
        ["switch_fade"] = new[] { "Fade when switching", "Затухание при смене", "Згасання при зміні" },
        ["volume_game"] = new[] { "Volume follows the game's Music slider (Settings → Audio).", "Громкость берётся из ползунка «Музыка» в настройках игры (Настройки → Звук).", "Гучність береться з повзунка «Музика» в налаштуваннях гри (Налаштування → Звук)." },
        ["duck_others"] = new[] { "Play over other music mods (Music Overhaul and the like)", "Играть поверх музыки других модов (Music Overhaul и подобных)", "Грати поверх музики інших модів (Music Overhaul і подібних)" },
        ["mod_off_warn"] = new[] { "The mod is switched off in General settings: nothing plays.", "Мод выключен в общих настройках: музыка не играет.", "Мод вимкнено в загальних налаштуваннях: музика не грає." },
        ["mod_turn_on"] = new[] { "Turn the mod on", "Включить мод", "Увімкнути мод" },
        ["mod_turned_on"] = new[] { "The mod is on.", "Мод включён.", "Мод увімкнено." },
        ["track_vol"] = new[] { "Track volume", "Громкость трека", "Гучність треку" },
        ["pause_len"] = new[] { "Pause between tracks (when \"No pauses\" is off)", "Пауза между треками (если «Без пауз» выключено)", "Пауза між треками (якщо «Без пауз» вимкнено)" },
        ["storage_info"] = new[] { "Your music is copied into the mod's own folder. If the original file is deleted or moved, the copy stays and keeps playing. The folder is outside the plugin folder, so mod updates do not touch it.", "Музыка копируется в собственную папку мода. Если оригинал удалят или перенесут, копия останется и продолжит играть. Папка лежит вне папки плагина, поэтому обновления мода её не трогают.", "Музика копіюється у власну теку мода. Якщо оригінал видалять або перенесуть, копія залишиться і гратиме далі. Тека лежить поза текою плагіна, тож оновлення мода її не чіпають." },
        ["folder"] = new[] { "Folder:", "Папка:", "Тека:" },
        ["own_music"] = new[] { "My playlist on", "Свой плейлист включён", "Свій плейлист увімкнено" },
        ["shuffle"] = new[] { "Shuffle", "Перемешивать", "Перемішувати" },
        ["continuous"] = new[] { "No pauses (next track right away)", "Без пауз (следующий трек сразу)", "Без пауз (наступний трек одразу)" },
        ["tracks"] = new[] { "Tracks", "Треки", "Треки" },
        ["no_tracks"] = new[] { "No tracks yet: vanilla music plays here.", "Треков пока нет: здесь играет ванильная музыка.", "Треків поки немає: тут грає ванільна музика." },
        ["add_path"] = new[] { "File or folder path (Ctrl+V)", "Путь к файлу или папке (Ctrl+V)", "Шлях до файлу або теки (Ctrl+V)" },
        ["add"] = new[] { "Add", "Добавить", "Додати" },
        ["from_library"] = new[] { "+ From library", "+ Из библиотеки", "+ З бібліотеки" },
        ["back_tracks"] = new[] { "< Back to tracks", "< Назад к трекам", "< Назад до треків" },
        ["in_playlist"] = new[] { "in playlist", "уже в плейлисте", "вже в плейлисті" },
        ["import"] = new[] { "Import", "Импорт", "Імпорт" },
        ["take_import"] = new[] { "Take from Import folder", "Забрать из папки Import", "Забрати з теки Import" },
        ["open_lib"] = new[] { "Open Library folder", "Открыть папку библиотеки", "Відкрити теку бібліотеки" },
        ["open_import"] = new[] { "Open Import folder", "Открыть папку Import", "Відкрити теку Import" },
        ["lib_empty"] = new[] { "The library is empty. Paste a path above or drop files into the Import folder.", "Библиотека пуста. Вставь путь выше или кинь файлы в папку Import.", "Бібліотека порожня. Встав шлях вище або закинь файли в теку Import." },
        ["used_in"] = new[] { "playlists", "плейл.", "плейл." },
        ["confirm_del"] = new[] { "Click again to delete", "Ещё раз, чтобы удалить", "Ще раз, щоб видалити" },
        ["loading"] = new[] { "loading...", "загрузка...", "завантаження..." },
        ["failed"] = new[] { "cannot play", "не играет", "не грає" },
        ["missing"] = new[] { "file missing", "файла нет", "файлу немає" },
        ["imported"] = new[] { "Imported: {0}", "Импортировано: {0}", "Імпортовано: {0}" },
        ["added"] = new[] { "Added to playlist: {0}", "Добавлено в плейлист: {0}", "Додано в плейлист: {0}" },
        ["err_empty"] = new[] { "Paste a path first.", "Сначала вставь путь.", "Спершу встав шлях." },
        ["err_notfound"] = new[] { "Nothing found at this path.", "По этому пути ничего нет.", "За цим шляхом нічого немає." },
        ["err_format"] = new[] { "Only .ogg, .wav and .mp3 are supported.", "Поддерживаются только .ogg, .wav и .mp3.", "Підтримуються лише .ogg, .wav і .mp3." },
        ["err_noaudio"] = new[] { "No .ogg / .wav / .mp3 in this folder.", "В папке нет .ogg / .wav / .mp3.", "У теці немає .ogg / .wav / .mp3." },
        ["err_other"] = new[] { "Import failed: {0}", "Не удалось импортировать: {0}", "Не вдалося імпортувати: {0}" },
        ["import_none"] = new[] { "The Import folder is empty.", "Папка Import пуста.", "Тека Import порожня." },
        ["deleted"] = new[] { "Deleted from library: {0}", "Удалено из библиотеки: {0}", "Видалено з бібліотеки: {0}" },
        ["applied"] = new[] { "Saved.", "Сохранено.", "Збережено." },
        ["reverted"] = new[] { "Changes undone.", "Изменения отменены.", "Зміни скасовано." },
        ["vanilla_done"] = new[] { "All biomes switched to vanilla music (playlists and library kept). Press Apply.", "Все биомы переключены на ванильную музыку (плейлисты и библиотека сохранены). Нажми «Применить».", "Усі біоми переключено на ванільну музику (плейлисти й бібліотеку збережено). Натисни «Застосувати»." },
        ["btn_vanilla"] = new[] { "All vanilla", "Всё как в ванилле", "Усе як у ванілі" },
        ["btn_cancel"] = new[] { "Cancel", "Отменить", "Скасувати" },
        ["btn_apply"] = new[] { "Apply", "Применить", "Застосувати" },
        ["now_playing"] = new[] { "Now playing", "Сейчас играет", "Зараз грає" },
        ["playing_here"] = new[] { "playing now", "играет сейчас", "грає зараз" },
        ["m_menu"] = new[] { "Main menu", "Главное меню", "Головне меню" },
        ["m_intro"] = new[] { "Intro", "Вступление", "Вступ" },
        ["m_credits"] = new[] { "Credits", "Титры", "Титри" },
        ["m_combat"] = new[] { "Combat", "Бой", "Бій" },
        ["m_boss"] = new[] { "Boss", "Босс", "Бос" },
        ["m_event"] = new[] { "Raid", "Набег", "Набіг" },
        ["m_home"] = new[] { "Home / base", "Дом / база", "Дім / база" },
        ["m_sailing"] = new[] { "Sailing", "Плавание", "Плавання" },
        ["m_respawn"] = new[] { "Respawn", "Возрождение", "Відродження" },
        ["m_dungeon"] = new[] { "Dungeon", "Подземелье", "Підземелля" },
        ["m_trader"] = new[] { "Trader", "Торговец", "Торговець" },
        ["m_sleep"] = new[] { "Sleep", "Сон", "Сон" },
        ["b_meadows"] = new[] { "Meadows", "Луга", "Луки" },
        ["b_forest"] = new[] { "Black Forest", "Чёрный лес", "Чорний ліс" },
        ["b_swamp"] = new[] { "Swamp", "Болото", "Болото" },
        ["b_mountain"] = new[] { "Mountains", "Горы", "Гори" },
        ["b_plains"] = new[] { "Plains", "Равнины", "Рівнини" },
        ["b_mist"] = new[] { "Mistlands", "Туманные земли", "Туманні землі" },
        ["b_ash"] = new[] { "Ashlands", "Пепельные земли", "Попелясті землі" },
        ["b_north"] = new[] { "Deep North", "Глубокий север", "Глибока північ" },
        ["b_ocean"] = new[] { "Ocean", "Океан", "Океан" },
        ["b_home"] = new[] { "Home / base", "Дом / база", "Дім / база" },
        ["b_dungeon"] = new[] { "Dungeons", "Подземелья", "Підземелля" },
        ["special"] = new[] { "Special", "Особые", "Особливі" },
        ["home_hint"] = new[] { "Plays while you are inside your house: under a roof (the game's Shelter status) at your base. Step outside and the biome music comes back. Takes priority over the biome. Combat and raids stay vanilla.", "Играет, пока ты в доме: под крышей (статус «Укрытие») на своей базе. Вышел из дома, и снова играет музыка биома. Важнее музыки биома. Бои и набеги остаются ванильными.", "Грає, поки ти в домі: під дахом (статус «Укриття») на своїй базі. Вийшов з дому, і знову грає музика біому. Важливіша за музику біому. Бої та набіги лишаються ванільними." },
        ["dungeon_hint"] = new[] { "Starts by itself when you enter any dungeon: crypts, caves, mines and the rest. Takes priority over home and biome. Bosses stay vanilla.", "Включается сама, когда заходишь в любое подземелье: склепы, пещеры, шахты и остальное. Важнее дома и биома. Боссы остаются ванильными.", "Вмикається сама, коли заходиш у будь-яке підземелля: склепи, печери, шахти та інше. Важливіша за дім і біом. Боси лишаються ванільними." },
        ["t_morning"] = new[] { "morning", "утро", "ранок" },
        ["t_day"] = new[] { "day", "день", "день" },
        ["t_evening"] = new[] { "evening", "вечер", "вечір" },
        ["t_night"] = new[] { "night", "ночь", "ніч" },
        ["boss_eikthyr"] = new[] { "Eikthyr", "Эйктюр", "Ейктюр" },
        ["boss_elder"] = new[] { "The Elder", "Древний", "Древній" },
        ["boss_bonemass"] = new[] { "Bonemass", "Масса костей", "Маса кісток" },
        ["boss_moder"] = new[] { "Moder", "Модер", "Модер" },
        ["boss_yagluth"] = new[] { "Yagluth", "Яглут", "Яглут" },
        ["boss_queen"] = new[] { "The Queen", "Королева", "Королева" },
        ["boss_fader"] = new[] { "Fader", "Фейдер", "Фейдер" }
    };

    // Подстроки имён боссов -> ключ названия
    private static readonly string[][] BossKeys =
    {
        new[] { "eikthyr", "boss_eikthyr" },
        new[] { "gdking", "boss_elder" },
        new[] { "elder", "boss_elder" },
        new[] { "bonemass", "boss_bonemass" },
        new[] { "moder", "boss_moder" },
        new[] { "dragon", "boss_moder" },
        new[] { "goblinking", "boss_yagluth" },
        new[] { "yagluth", "boss_yagluth" },
        new[] { "seekerqueen", "boss_queen" },
        new[] { "queen", "boss_queen" },
        new[] { "fader", "boss_fader" }
    };

    /// <summary>
    /// Match returns the first entry whose pattern occurs in the lowercased slot, so order matters.
    /// "mistlands" and "mist" both give b_mist, and "forest" also catches "blackforest".
    /// </summary>
    private static readonly string[][] BiomeKeys =
    {
        new[] { "meadows", "b_meadows" },
        new[] { "blackforest", "b_forest" },
        new[] { "forest", "b_forest" },
        new[] { "swamp", "b_swamp" },
        new[] { "mountain", "b_mountain" },
        new[] { "plains", "b_plains" },
        new[] { "mistlands", "b_mist" },
        new[] { "mist", "b_mist" },
        new[] { "ashlands", "b_ash" },
        new[] { "ash", "b_ash" },
        new[] { "deepnorth", "b_north" },
        new[] { "north", "b_north" },
        new[] { "ocean", "b_ocean" }
    };

    // Биом игры -> ключ
    private static readonly Dictionary<string, string> BiomeLoc = new()
    {
        ["Meadows"] = "b_meadows",
        ["BlackForest"] = "b_forest",
        ["Swamp"] = "b_swamp",
        ["Mountain"] = "b_mountain",
        ["Plains"] = "b_plains",
        ["Mistlands"] = "b_mist",
        ["AshLands"] = "b_ash",
        ["DeepNorth"] = "b_north",
        ["Ocean"] = "b_ocean",
        ["Home"] = "b_home",
        ["Dungeon"] = "b_dungeon"
    };

    // Подстроки имён подземелий
    private static readonly string[] DungeonWords =
    {
        "crypt", "cave", "dungeon", "mine", "tomb", "vault",
        "interior", "infected", "sunken", "morgen"
    };

    private static string Match(string low, string[][] table)
    {
        // Patterns are lowercase, so low must already be lowercased by the caller. The first rule
        // whose pattern occurs wins, and null means nothing matched.
        foreach (string[] rule in table) if (low.Contains(rule[0])) return rule[1];
        return null;
    }

    // Категория по сырому имени слота
    public static Category CategoryOf(string raw)
    {
        // A null slot name becomes "", which matches nothing and ends as Other.
        string low = (raw ?? "").ToLowerInvariant();
        // Checks run in order and the first hit wins, so menu words beat everything else:
        // "boss_menu" is Menu.
        if (low.Contains("menu") || low.Contains("intro") || low.Contains("credits")) return Category.Menu;
        // Combat words or any boss substring make a slot Combat, e.g. "music_gdking" matches
        // "gdking" and gives Combat.
        if (low.Contains("boss") || low.Contains("combat") || low.Contains("event") || low.Contains("raid")
            || low.Contains("army") || Match(low, BossKeys) != null) return Category.Combat;
        // Dungeon and home words are checked before biomes, so "forest_crypt" is Other, not Biome,
        // because "crypt" matches first.
        if (IsDungeonWord(low) || low.Contains("home")) return Category.Other;
        // Whatever remains and contains a biome substring is Biome; anything else is Other.
        if (Match(low, BiomeKeys) != null) return Category.Biome;
        return Category.Other;
    }

    // Имя биома для заголовка страницы; если биом чужой - само его имя
    public static string BiomeName(string biome)
    {
        // Game biome codes such as "BlackForest" become localized titles. The lookup is
        // case-sensitive, so "Ashlands" does not match "AshLands" and is returned unchanged; null
        // also returns null.
        return biome != null && BiomeLoc.TryGetValue(biome, out string key) ? T(key) : biome;
    }

    public static bool IsDungeonWord(string low)
    {
        // Expects lowercase input, since every DungeonWords entry is lowercase and Contains is
        // case-sensitive.
        foreach (string w in DungeonWords) if (low.Contains(w)) return true;
        return false;
    }

    // Слот плейлиста -> код биома (Meadows, Mistlands...) или null
    public static string BiomeFromSlot(string slot)
    {
        // The slot is lowercased and matched against BiomeKeys, e.g. "Music_AshLands_Day" hits
        // "ashlands" and gives b_ash.
        string key = Match((slot ?? "").ToLowerInvariant(), BiomeKeys);
        if (key == null) return null;
        // Reverse lookup from key to game code: b_ash gives "AshLands". Each key from BiomeKeys
        // appears once among BiomeLoc values, so the result does not depend on enumeration order.
        // "Home" and "Dungeon" are never returned, because BiomeKeys yields neither b_home nor
        // b_dungeon.
        foreach (var kv in BiomeLoc) if (kv.Value == key) return kv.Key;
        return null;
    }

    // Слот -> время суток
    public static string TimeOfSlot(string slot)
    {
        string low = (slot ?? "").ToLowerInvariant();
        // The first word found wins, checked as morning, evening, night, day, so "night_day" gives
        // night. The result is the localized word, and "" means no time of day was found.
        if (low.Contains("morning")) return T("t_morning");
        if (low.Contains("evening")) return T("t_evening");
        if (low.Contains("night")) return T("t_night");
        if (low.Contains("day")) return T("t_day");
        return "";
    }
}
