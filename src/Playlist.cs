using System.Collections.Generic;
using System.Linq;

namespace MusicPlaylists;

/* Плейлист одного места: биом, Home или Dungeon. */
public class Playlist
{
    /// <summary>
    /// The place's key: a biome name as in MusicDriver.Biomes, "Home" or "Dungeon".
    /// </summary>
    public string biome;
    public bool enabled;
    public bool shuffle;
    public bool continuous;
    /// <summary>
    /// Library names, in play order.
    /// </summary>
    public List<string> tracks = new();
}

/* Все плейлисты и громкости треков; окно правит копию из Clone(). */
public class PlaylistDb
{
    public List<Playlist> playlists = new();
    /// <summary>
    /// Library name -> volume factor. A track without an entry plays at 1.
    /// </summary>
    public Dictionary<string, float> trackVolumes = new();

    public PlaylistDb Clone()
    {
        return new PlaylistDb
        {
            playlists = playlists.Select(p => new Playlist
            {
                biome = p.biome,
                enabled = p.enabled,
                shuffle = p.shuffle,
                continuous = p.continuous,
                tracks = new List<string>(p.tracks)
            }).ToList(),
            trackVolumes = new Dictionary<string, float>(trackVolumes)
        };
    }

    public Playlist Find(string key) { return playlists.FirstOrDefault(p => p.biome == key); }

    public Playlist GetOrCreate(string key)
    {
        var p = Find(key);
        if (p == null) playlists.Add(p = new Playlist { biome = key });
        return p;
    }

    public float TrackVolume(string name) { return trackVolumes.TryGetValue(name, out float v) ? v : 1f; }
    public void SetTrackVolume(string name, float value) { trackVolumes[name] = value; }
}
