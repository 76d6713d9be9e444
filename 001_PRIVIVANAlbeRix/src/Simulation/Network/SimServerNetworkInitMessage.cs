/*
 * Writes the network server's address and then its port, both as text, after the base message's
 * bytes, and reads them back in that same order.
 */
using System;
using PRIVIVAN.AlbeRix.Helpers;

namespace PRIVIVAN.AlbeRix.Simulation.Network
{
    /// <summary>
    /// The server's answer to a client's channel init: where its network server listens.
    /// </summary>
    public class SimServerNetworkInitMessage : SimServerMessage
    {
        public string NetworkAddress { get; set; }
        public string NetworkPort { get; set; }

        public override byte[] ByteSerialize()
        {
            var baseBytes = base.ByteSerialize();
            // The array is sized exactly: the base bytes plus the encoded length of each string,
            // so the two ToBytes calls fill it to its end.
            byte[] bytes = new byte[baseBytes.Length + ByteEncoding.GetByteCount(NetworkAddress) + ByteEncoding.GetByteCount(NetworkPort)];
            Array.Copy(baseBytes, 0, bytes, 0, baseBytes.Length);

            int index = baseBytes.Length;
            // ToBytes returns how many bytes it wrote, which moves index to where the port starts.
            index += ByteEncoding.ToBytes(NetworkAddress, bytes, index);
            index += ByteEncoding.ToBytes(NetworkPort, bytes, index);

            return bytes;
        }

        public override int ByteDeserialize(byte[] bytes)
        {
            // Base fields come first; the index returned here is where they end, and the final
            // index tells the caller where this message ends.
            int index = base.ByteDeserialize(bytes);
            int read;
            NetworkAddress = ByteEncoding.ToString(bytes, index, out read);
            index += read;
            NetworkPort = ByteEncoding.ToString(bytes, index, out read);
            index += read;

            return index;
        }
    }
}
