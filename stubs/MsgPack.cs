// Stand-in for the MsgPack library's serializer API: hands the work on to the MessagePack package.
using System.IO;
using MessagePack;
using MessagePack.Resolvers;

namespace MsgPack.Serialization
{
    public static class MessagePackSerializer
    {
        public static MessagePackSerializer<T> Get<T>()
        {
            return new MessagePackSerializer<T>();
        }
    }

    /// <summary>
    /// Packs and unpacks one value at the stream's position; classes need no attributes.
    /// </summary>
    public class MessagePackSerializer<T>
    {
        private static readonly MessagePackSerializerOptions Options =
            MessagePackSerializerOptions.Standard.WithResolver(ContractlessStandardResolver.Instance);

        public void Pack(Stream stream, T value)
        {
            global::MessagePack.MessagePackSerializer.Serialize(stream, value, Options);
        }

        public T Unpack(Stream stream)
        {
            return global::MessagePack.MessagePackSerializer.Deserialize<T>(stream, Options);
        }
    }
}
