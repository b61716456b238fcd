namespace UpsMonitor.Tests;

public class SmokeTests
{
    [Fact]
    public void StatusInquiryIsQ1() => Assert.Equal("Q1", MegatecCommands.StatusInquiry());
}
