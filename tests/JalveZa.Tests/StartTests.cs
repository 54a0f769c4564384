using Xunit;

namespace BrivoLio.Windows.Tests
{
    public class StartTests
    {
        [Fact]
        public void FreshProfileStartsAsSevenDayTrial()
        {
            // What App.OnStartup runs before it decides between the activation dialog and the main window.
            ProxySettings.EnsureLoaded();
            LicenseCheckResult status = LicenseService.EvaluateAtStartup();

            Assert.True(status.AllowStart);
            Assert.False(status.Licensed);
            Assert.Equal(7, status.TrialDaysLeft);
            Assert.Equal("试用中，剩余 7 天", status.Message);
            Assert.Equal("试用剩 7 天", LicenseService.ShortStatus());
        }
    }
}
