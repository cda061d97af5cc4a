global using Xunit;
namespace MusicPlaylists.Tests;
public class Smoke { [Fact] public void Loc_Works() => Assert.Equal("MUSIC", Loc.T("title")); }
