using ProfileUnity.Localization.Properties;

namespace ProfileUnity.Tests.Localization
{
    public class ResourceLookupTests
    {
        [Fact]
        public void FormattedKeysComeFromBothEmbeddedResources()
        {
            Assert.Equal("Configuration with id 42 was not found.", string.Format(Res.EntityNotFoundById, "Configuration", 42));
            Assert.Equal("Invalid command: foo", string.Format(NonTranslateRes.InvalidConsoleCommand, "foo"));
        }
    }
}
