/*
 * Adds a config name to the base simulation server message. Serializing appends the encoded name
 * after the base bytes. Deserializing reads the name back from the offset where the base payload
 * ended.
 */
using PRIVIVAN.AlbeRix.Helpers;
using PRIVIVAN.AlbeRix.Simulation;

namespace PRIVIVAN.SeldeNo.DemoServer.Messages
{
	public class ShowConfigMessage : SimServerMessage
	{
		public string ConfigName { get; set; }

		public override byte[] ByteSerialize()
		{
			var baseBytes = base.ByteSerialize();

			var bytes = new byte[baseBytes.Length + ByteEncoding.GetByteCount(ConfigName)];
			System.Array.Copy(baseBytes, 0, bytes, 0, baseBytes.Length);
			int offset = baseBytes.Length;

			offset += ByteEncoding.ToBytes(ConfigName, bytes, offset);
			return bytes;
		}

		public override int ByteDeserialize(byte[] bytes)
		{
			var baseLength = base.ByteDeserialize(bytes);

			int length = 0;
			ConfigName = ByteEncoding.ToString(bytes, baseLength, out length);

			// Returns the total number of bytes consumed, base part plus name, so the caller can
			// continue reading after this message.
			return baseLength + length;
		}
	}
}
