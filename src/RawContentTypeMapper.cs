/*
 * Makes WCF web endpoints read every request body as raw bytes, whatever its content type.
 */
using System.ServiceModel.Channels;

namespace CcaAPI
{
    public class RawContentTypeMapper : WebContentTypeMapper
    {
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            return WebContentFormat.Raw;
        }
    }
}
