using Xunit;

namespace ZenlaTor.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The service starts under the host, sets its start type through SC, and stops on kill
        /// </summary>
        [Fact]
        public void StartsThroughScAndStopsOnKill()
        {
            using (var run = new ServiceRun())
            {
                run.Start();
                Assert.Contains("SC config Zenlator start=delayed-auto", run.Output);
                Assert.Equal(0, run.Stop());
            }
        }
    }
}
