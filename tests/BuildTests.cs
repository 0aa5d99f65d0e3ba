using Xunit;

namespace Tests;

public class BuildTests
{
    [Fact]
    public void Builds() => Assert.True(true);
}
