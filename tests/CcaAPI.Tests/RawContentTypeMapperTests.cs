/*
 * Checks that the raw content type mapper reports the Raw format for JSON, XML and a null content
 * type alike.
 */
using System.ServiceModel.Channels;
using Xunit;

namespace CcaAPI.Tests
{
    public class RawContentTypeMapperTests
    {
        [Theory]
        [InlineData("application/json")]
        [InlineData("text/xml")]
        [InlineData(null)]
        public void EveryContentTypeIsRead_AsRaw(string contentType)
        {
            Assert.Equal(WebContentFormat.Raw, new RawContentTypeMapper().GetMessageFormatForContentType(contentType));
        }
    }
}
