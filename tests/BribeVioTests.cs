using System.IO;
using Xunit;

namespace Tests
{
    public class BribeVioTests
    {
        [Fact]
        public void TestStartsTheServiceInTheConsoleAndStopsOnEnter()
        {
            using (var host = new Host("interface Wi-Fi|Stand-in wireless adapter|On|On\npeer P-1|Phone one|0\n"))
            {
                host.Start("test").WaitFor("BribeVio.BribeVio::ready (ENTER to exit)");
                var status = host.Get("/wifidirect/status");
                Assert.True(status["active"]);
                Assert.Equal("Disconnected", status["status"]);
                host.Stop();
            }
        }
    }
}
