namespace ClassicDefrag.Core.Tests;

public class PolicyTests
{
    [Fact]
    public void Placeholder() => Assert.Equal(MaintenanceKind.Unavailable, MaintenancePolicy.For(null));
}
