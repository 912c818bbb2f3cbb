using Xunit;
public class SmokeTests
{
    [Fact]
    public void Loads()
    {
        Game.Start();
        Game.EnterBazaar();
        Assert.NotNull(Game.VoidAltar);
    }
}
