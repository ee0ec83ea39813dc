/*
 * Lets a type supply its own text, which SerializeObjectWrapper uses in place of Json.NET.
 */
namespace TradingPlatformCommons
{
	public interface IJsonNetSerializationCustomized
	{
		string CustomizedSerialize();
	}
}
