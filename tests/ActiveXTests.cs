using Xunit;
namespace JALRERA.PCPOS.Tests
{
    public class ActiveXTests
    {
        [Fact]
        public void InitBySettingFileFailsWithNothingListening()
        {
            Assert.False(new ActiveX().InitBySettingFile());
        }
    }
}
