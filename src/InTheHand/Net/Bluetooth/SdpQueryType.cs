/*
 * SDP query kinds: search, attribute, or a combined search-and-attribute request.
 */
namespace InTheHand.Net.Bluetooth
{
    internal enum SdpQueryType
    {
        AttributeRequest = 2,
        SearchAttributeRequest = 3,
        SearchRequest = 1
    }
}
