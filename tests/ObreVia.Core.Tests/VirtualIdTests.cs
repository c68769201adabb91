/*
 * Tests that Virtual_ID text round-trips: a real id prints as the bare Guid and a virtual id as
 * "virtual-" plus the Guid. TryParse reads both back, even in upper case, and refuses non-Guid
 * text.
 */
using ObreVia.Core.API.Models.Requests;

namespace ObreVia.Core.Tests
{
    public class VirtualIdTests
    {
        [Fact]
        public void TextFormRoundTripsForRealAndVirtualIds()
        {
            var guid = Guid.NewGuid();
            var real = new Virtual_ID(guid, false);
            var virtualId = new Virtual_ID(guid, true);

            Assert.Equal(guid.ToString(), real.ToString());
            Assert.Equal($"virtual-{guid}", virtualId.ToString());

            Assert.True(Virtual_ID.TryParse(real.ToString(), out var parsedReal));
            // The bare Guid parses with IsVirtual false, so only the prefix marks an id as
            // virtual.
            Assert.False(parsedReal!.IsVirtual);
            Assert.Equal(guid, parsedReal.Id);

            // Folder requests send the id upper or lower case; the prefix is read either way.
            Assert.True(Virtual_ID.TryParse(virtualId.ToString().ToUpperInvariant(), out var parsedVirtual));
            Assert.True(parsedVirtual!.IsVirtual);
            Assert.Equal(guid, parsedVirtual.Id);
        }

        [Fact]
        public void TextThatIsNotAnIdIsRefused()
        {
            Assert.False(Virtual_ID.TryParse("virtual-not-a-guid", out var parsed));
            Assert.Null(parsed);
            Assert.False(Virtual_ID.TryParse(" ", out _));
            // The string cast is expected to give null, not throw, for text that is not an id.
            Assert.Null((Virtual_ID)"folder");
        }
    }
}
