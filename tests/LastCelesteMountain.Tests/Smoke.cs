using Celeste;
using Xunit;
namespace LastCelesteMountain.Tests;
public class Smoke {
    [Fact]
    public void Loads() => Host.Run(() => {
        Level level = Host.Start("a", Maps.Room("a"));
        Host.Seconds(1);
        Assert.NotNull(Host.Player);
        Assert.False(Host.Player.Dead);
    });
}
