using Synevan.Localize;
using Xunit;

namespace Synevan.Tests
{
    public class LocalizeTests
    {
        [Fact]
        public void DatKeyReturnsItsTextThroughTheDefaultLocalizer()
        {
            Synevan.Shared.Localizer.Default = new DefaultLocalizer();

            Assert.Equal("Drawing", Synevan.Resources.Dat.Cat_Drawing);
            Assert.Equal("Drawing", new LocalizedCategoryAttribute("Cat_Drawing").Category);
            Assert.Equal("> No such key", Synevan.Shared.Localizer.String("No such key", "> "));
        }
    }
}
