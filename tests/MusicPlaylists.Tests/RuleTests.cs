/*
 * Checks, through the host, the rules the jobs depend on: the pause between songs and its absence
 * in continuous playlists, fades capped at a third of the clip, and a file that failed to load
 * being retried only on request.
 */
using System.Text.RegularExpressions;

namespace MusicPlaylists.Tests;

/// <summary>The rules the jobs rest on, through the host.</summary>
public class RuleTests
{
    [Fact]
    public void PauseBetweenSongs_NotWithNoPauses()
    {
        var g = new Game().Song("a.wav", 2).Song("b.wav", 2).Playlists("Meadows on: a.wav b.wav").Config("[Playback]; PauseSeconds = 5");
        // a lasts 2 seconds and the pause is 5, so at 3.5 seconds nothing plays; a continuous
        // playlist is already on b.
        Assert.False(Game.Music(g.Run("wait 3.5\nmusic"))[0].ContainsKey("MusicPlaylists_Player"));
        Assert.Equal("b", Game.Music(g.Playlists("Meadows on continuous: a.wav b.wav").Run("wait 3.5\nmusic"))[0]["MusicPlaylists_Player"].Clip);
    }

    [Fact]
    public void Fades_AreCappedAtAThirdOfTheClip()
    {
        var g = new Game().Song("a.wav", 6).Playlists("Meadows on: a.wav").Config("[Playback]; FadeIn = 15; FadeOut = 15");
        // On a 6-second clip both fades are capped at 2 seconds: full at 2.7 seconds, fading out
        // at 5.2 seconds.
        var m = Game.Music(g.Run("wait 2.7\nmusic\nwait 2.5\nmusic")).Select(s => s["MusicPlaylists_Player"]).ToList();
        Assert.Equal(1f, m[0].Volume);
        Assert.InRange(m[1].Volume, 0.1f, 0.9f);
    }

    [Fact]
    public void AudioCache_AFailedFileLoadsAgainOnlyAfterRetry()
    {
        var g = new Game().Playlists("Meadows on: bad.ogg");
        Directory.CreateDirectory(g.Library);
        File.WriteAllText(Path.Combine(g.Library, "bad.ogg"), "x");
        var host = g.Start();
        string o = host.Send("wait 1");
        // The broken file is replaced by a good one, yet the player does not reload it: one error,
        // and the game keeps its music.
        File.Copy(Path.Combine("data", "tone.ogg"), Path.Combine(g.Library, "bad.ogg"), true);
        o += host.Send("wait 2\nmusic");
        Assert.Single(Regex.Matches(o, "Cannot load 'bad.ogg'"));
        Assert.False(Game.Music(o)[0].ContainsKey("MusicPlaylists_Player"));
        Assert.Equal(1f, Game.Music(o)[0]["_GameMain"].Volume);

        // Previewing the file loads it again; after Close the player picks it up.
        var m = Game.Music(host.Send(Game.OpenWindow + "click Meadows\nclick >\nwait 0.2\nmusic\nclick ||\nclick Close\nwait 1\nmusic"));
        host.Quit();
        Assert.Equal("playing", m[0]["MusicPlaylists_Preview"].State);
        Assert.Equal("bad", m[1]["MusicPlaylists_Player"].Clip);
    }
}
