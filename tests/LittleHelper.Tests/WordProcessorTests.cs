using System.IO;
using Xunit;

namespace LittleHelper.Tests
{
    public class BuildSmokeTests
    {
        [Fact]
        public void WebInfoDecodeNamesItsPairs()
        {
            var pairs = LittleHelper.Scripts.WebInfoDataHelper.Decode("Lot#12|Plan#SP123");
            Assert.Equal("Lot", pairs[0].Key);
            Assert.Equal("SP123", pairs[1].Value);
        }
    }
}
