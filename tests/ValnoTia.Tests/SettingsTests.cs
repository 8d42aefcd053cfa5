using System.Text.Json;
using Xunit;

namespace ValnoTia.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "valnotia-tests", Guid.NewGuid().ToString("N"));
    private string PreferencesPath => Path.Combine(folder, "preferences.json");

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void PreferencesSurviveANewStoreWithoutSaturation()
    {
        var settings = new RainSettings();
        using (var store = new PreferencesStore(settings, PreferencesPath))
        {
            settings.Theme = DisplayTheme.Ribbons;
            settings.Speed = 1.75;
            settings.Density = 1.6;
            settings.Hue = 43;
            settings.IdleMinutes = 17;
            settings.BeginControlsPreview(this);
            settings.Saturation = 69;
            Assert.True(store.Flush());
        }
        Assert.Equal("""{"version":1,"theme":"Ribbons","speed":1.75,"density":1.6,"color":43,"idleMinutes":17}""",
            File.ReadAllText(PreferencesPath));

        var restored = new RainSettings();
        using (new PreferencesStore(restored, PreferencesPath))
        {
            Assert.Equal((DisplayTheme.Ribbons, 1.75, 1.6, 43d, 17d),
                (restored.Theme, restored.Speed, restored.Density, restored.Hue, restored.IdleMinutes));
            Assert.Equal(100, restored.Saturation);
            Assert.False(restored.IsSaturationPreviewing);
        }
    }

    [Fact]
    public void LoadedValuesAreClampedAndOlderFilesGainTheIdleDefault()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(PreferencesPath, """{"version":1,"theme":"Fire","speed":99,"density":-9,"color":999,"saturation":69}""");
        var settings = new RainSettings();
        using var store = new PreferencesStore(settings, PreferencesPath);

        Assert.Null(store.LastError);
        Assert.Equal((DisplayTheme.Fire, 3, .2, 360d, 10d, 100d),
            (settings.Theme, settings.Speed, settings.Density, settings.Hue, settings.IdleMinutes, settings.Saturation));
    }

    [Fact]
    public void ADamagedFileLeavesTheDefaults()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(PreferencesPath, "{broken preferences");
        var settings = new RainSettings();
        using var store = new PreferencesStore(settings, PreferencesPath);

        Assert.IsAssignableFrom<JsonException>(store.LastError);
        Assert.Equal((DisplayTheme.JalbevikRain, 1, 1, 0d, 10d), (settings.Theme, settings.Speed, settings.Density, settings.Hue, settings.IdleMinutes));
    }

    [Fact]
    public async Task AChangeIsSavedOnceItSettles()
    {
        var settings = new RainSettings();
        using var store = new PreferencesStore(settings, PreferencesPath);
        settings.Hue = 72;
        Assert.False(File.Exists(PreferencesPath));

        await Task.Delay(550);
        using var saved = JsonDocument.Parse(File.ReadAllText(PreferencesPath));
        Assert.Equal(72, saved.RootElement.GetProperty("color").GetDouble());
    }

    [Theory]
    [InlineData(69, true, true)]
    [InlineData(68, true, false)]
    [InlineData(69, false, false)]
    public void ClosingTheControlsAtExactly69RequestsTheExit(double saturation, bool allowExit, bool exits)
    {
        var settings = new RainSettings();
        bool exitRequested = false;
        settings.ExitRequested += () => exitRequested = true;
        settings.BeginControlsPreview(this);
        settings.Saturation = saturation;
        settings.EndControlsPreview(this, allowExit);

        Assert.Equal(exits, exitRequested);
        Assert.Equal(100, settings.Saturation);
        Assert.False(settings.IsSaturationPreviewing);
    }
}
