using Xunit;

namespace ValnoTia.Tests;

public class InputFilterTests
{
    [Theory]
    [InlineData(0x100u)]
    [InlineData(0x101u)]
    [InlineData(0x104u)]
    [InlineData(0x105u)]
    public void GuardSuppressesPhysicalKeyMessages(uint message)
        => Assert.True(KeyboardGuard.ShouldSuppress(0, message, 0xA1));

    [Fact]
    public void GuardPassesInjectedKeysContinuationsAndOtherMessages()
    {
        Assert.False(KeyboardGuard.ShouldSuppress(0, 0x100, 0x10));
        Assert.False(KeyboardGuard.ShouldSuppress(-1, 0x100, 0));
        Assert.False(KeyboardGuard.ShouldSuppress(0, 0x102, 0));
    }

    [Fact]
    public void KeyboardActivityIgnoresInjectedKeysAndContinuations()
    {
        Assert.True(PhysicalActivity.IsPhysicalKeyboard(0, 0x105, 0x20));
        Assert.False(PhysicalActivity.IsPhysicalKeyboard(0, 0x100, 0x10));
        Assert.False(PhysicalActivity.IsPhysicalKeyboard(-1, 0x100, 0));
    }

    [Fact]
    public void MouseActivityIgnoresInjectedInputAndContinuations()
    {
        Assert.True(PhysicalActivity.IsPhysicalMouse(0, 0x200, 0));
        Assert.False(PhysicalActivity.IsPhysicalMouse(0, 0x200, 0x1));
        Assert.False(PhysicalActivity.IsPhysicalMouse(-1, 0x200, 0));
    }
}
