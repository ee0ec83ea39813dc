/*
 * Frames pbMessage objects on a network stream in three parts, in order: a 32-bit payload length,
 * the message's assembly-qualified type name as a BinaryWriter string, and the protobuf payload.
 * Read rebuilds the type from the name, checks that it derives from pbMessage, and deserializes
 * the payload. For a frame it cannot decode, Read logs the error and returns null, but it lets I/O
 * and disposal errors propagate. Write serializes into memory first so that it knows the length
 * before writing, and it rethrows any failure after logging it.
 */
using System;
using System.IO;
using System.Net.Sockets;
using ProtoBuf;
using ProtoBuf.Meta;

namespace Lanverel.API.ProtoBufNet
{
    public static class pbMessageAdapter
    {
        public static pbMessage Read(NetworkStream srcstream)
        {
            pbMessage msg = null;

            try
            {
                // The reader is not disposed, because disposing a BinaryReader closes its
                // underlying stream, which here is the live connection.
                BinaryReader reader = new BinaryReader(srcstream);

                // The length covers only the payload, not the type name, so the reads must follow
                // exactly the order that Write used.
                int len = reader.ReadInt32();
                string type = reader.ReadString();
                byte[] paras = reader.ReadBytes(len);

                // Type.GetType returns null for an unknown name, and IsAssignableFrom(null) is
                // false, so an unknown type also ends in InvalidDataException. That exception is
                // not an IOException, so it is logged, null is returned, and the stream stays
                // aligned on the next frame because the payload was already consumed.
                Type messageType = Type.GetType(type);
                if (!typeof(pbMessage).IsAssignableFrom(messageType))
                {
                    throw new InvalidDataException("not a message type: " + type);
                }
                using (Stream stream = new MemoryStream(paras, 0, paras.Length))
                {
                    // This creates a new instance of messageType, because no existing object is
                    // passed.
                    msg = (pbMessage)RuntimeTypeModel.Default.Deserialize(stream, null, messageType);
                }
            }
            catch (Exception ex) when (!(ex is IOException) && !(ex is ObjectDisposedException))   // a lost link ends the reader's loop
            {
                Console.WriteLine(ex.Message);
            }

            // The result is null when the frame was bad, and callers are expected to skip it.
            return msg;
        }

        public static void Write(NetworkStream deststream, pbMessage message)
        {
            try
            {
                // The assembly-qualified name lets Type.GetType on the reading side resolve the
                // type, as long as that process can load the same assembly.
                string type = message.GetType().AssemblyQualifiedName;
                byte[] paras;
                using (Stream temp = new MemoryStream())
                {
                    RuntimeTypeModel.Default.Serialize(temp, message);
                    paras = new byte[temp.Length];
                    temp.Position = 0;
                    temp.Read(paras, 0, paras.Length);
                }
                int dataSize = paras.Length;

                //message data size
                //message type
                //message data
                BinaryWriter writer = new BinaryWriter(deststream);
                writer.Write(dataSize);
                writer.Write(type);
                writer.Write(paras);
                // The writer is not disposed, because that would close the connection's stream, so
                // Flush pushes out its buffered bytes.
                writer.Flush();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // The exception is rethrown so that the caller sees the failure, and both
                // SendMessage implementations catch it.
                throw;
            }
        }
    }
}
