using Xunit;
namespace EMSWindows.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs() { Assert.Equal("a", new EMSWindowsPropertyLayer.AllFilesOnDisk { FileName = "a" }.FileName); }
    }
}
