using Xunit;

namespace FEWidgets.Tests
{
    public class SurfaceSmokeTests
    {
        [Fact]
        public void ReadRegOfMissingKeyGivesEmptyAndUnknownCommandHasNoHandler()
        {
            using (Surface s = new Surface("<Set Name=\"UseFlash7\" Value=\"true\"/>", "", "<Providers/>",
                "$_root.FEWidgetsAPI.DownMargin 0", "INIT_APP", "READ_REG HKLM\\Software\\NoSuchKey,Value,_root.v", "NO_SUCH_COMMAND x"))
            {
                Assert.True(s.Called("SetVariable _root.v = "));
                Assert.True(Dialogs.Shown("NO HANDLER: NO_SUCH_COMMAND"));
            }
        }
    }
}
