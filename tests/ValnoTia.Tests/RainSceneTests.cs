using Xunit;

namespace ValnoTia.Tests;

public class RainSceneTests
{
    [Fact]
    public void StreamsUseOnlyTheJalbevikCharactersAndRecycle()
    {
        var scene = new RainScene(1234);
        scene.Resize(1920, 1080);
        for (int i = 0; i < 120 * 30; i++) scene.Advance(1d / 30);

        Assert.All(scene.Streams.SelectMany(s => s.Glyphs), glyph => Assert.InRange(glyph, 0, RainScene.Alphabet.Length - 1));
        Assert.Equal("METCOmetco", RainScene.Alphabet);
        Assert.True(scene.Loops > 100);
    }

    [Fact]
    public void SpeedScalesMovement()
    {
        var slow = new RainScene(99) { Speed = .25 };
        var fast = new RainScene(99) { Speed = 3 };
        slow.Resize(640, 480);
        fast.Resize(640, 480);
        double slowHead = slow.Streams[0].Head, fastHead = fast.Streams[0].Head;
        slow.Advance(.1);
        fast.Advance(.1);

        Assert.Equal(12, (fast.Streams[0].Head - fastHead) / (slow.Streams[0].Head - slowHead), 6);
    }

    [Fact]
    public void RaisingTheDensityKeepsTheExistingStreams()
    {
        var scene = new RainScene(7) { Density = .2 };
        scene.Resize(1120, 700);
        var sparse = scene.Streams.ToArray();
        scene.Density = 2;

        Assert.True(scene.Streams.Count > sparse.Length * 8);
        Assert.Equal(sparse, scene.Streams.Take(sparse.Length));
    }
}
