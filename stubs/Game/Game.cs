/* Stand-in for the game's own classes that the mod reads, written for this project under the names
   and member forms the mod uses: plain state that the host sets, and a music manager that plays the
   slot of the player's biome, or the fight slot the host names. */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    /// <summary>The game's Music slider, 0..1.</summary>
    public static float m_masterMusicVolume = 1f;
    public List<NamedMusic> m_music = new();
    /// <summary>A fight slot (combat, boss, raid) that plays over the biome's; null at peace.</summary>
    public string m_fightMusic;
    private AudioSource m_musicSource;
    private NamedMusic m_currentMusic;

    [Serializable]
    public class NamedMusic
    {
        public string m_name;
        public AudioClip m_clip;
    }

    private void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.loop = true;
    }

    // The stand-in has no clock: a biome plays its day slot.
    private void Update()
    {
        string want = m_fightMusic ?? EnvMan.instance?.m_biomes.Find(b => b.m_biome == EnvMan.instance.GetCurrentBiome())?.m_musicDay;
        var music = m_music.Find(m => m.m_name == want);
        if (music != m_currentMusic)
        {
            m_currentMusic = music;
            m_musicSource.Stop();
            m_musicSource.clip = music?.m_clip;
            m_musicSource.Play();
        }
        m_musicSource.volume = m_masterMusicVolume;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<BiomeEnvSetup> m_biomes = new();
    /// <summary>The biome the local player stands in.</summary>
    public Heightmap.Biome m_currentBiome;

    private void Awake() => instance = this;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
}

[Serializable]
public class BiomeEnvSetup
{
    public Heightmap.Biome m_biome;
    public string m_musicMorning, m_musicDay, m_musicEvening, m_musicNight;
}

public class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }
}

public class Character : MonoBehaviour
{
    public bool m_inInterior;
    public bool InInterior() => m_inInterior;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public bool m_inShelter, m_safeInHome;

    public bool InShelter() => m_inShelter;
    public bool IsSafeInHome() => m_safeInHome;
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("HUD " + type + ": " + msg);
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4 }

    public Type m_type;
    public float m_radius = 20f;

    /// <summary>The first area of the type whose radius, widened by extraRadius, holds the point; else null.</summary>
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float extraRadius = 0f)
    {
        foreach (var area in Resources.FindObjectsOfTypeAll<EffectArea>())
            if ((area.m_type & type) != 0 && Vector3.Distance(area.transform.position, point) <= area.m_radius + extraRadius)
                return area;
        return null;
    }
}

public class Localization
{
    public static Localization instance;
    public string m_language = "English";
    public string GetSelectedLanguage() => m_language;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}
