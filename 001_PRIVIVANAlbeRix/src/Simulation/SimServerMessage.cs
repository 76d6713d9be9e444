/*
 * Messages sent through the sim server channel, turned to and from bytes by IByteSerialize. The
 * base and init messages carry nothing: an empty array, and zero bytes read. The load-app message
 * writes its app name and client id after the base bytes.
 */
using System;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.Helpers;

namespace PRIVIVAN.AlbeRix.Simulation
{
	public class SimServerMessage : IByteSerialize
	{

        public virtual byte[] ByteSerialize()
        {
            return new byte[0];
        }

        public virtual int ByteDeserialize(byte[] bytes)
        {
            return 0;
        }
    }

    public class SimServerInitMessage : SimServerMessage
    {
        public override byte[] ByteSerialize()
        {
            return base.ByteSerialize();
        }

        public override int ByteDeserialize(byte[] bytes)
        {
            return base.ByteDeserialize(bytes);
        }
    }

    public class SimServerLoadAppMessage : SimServerMessage
    {
        public string AppName { get; set; }
        public int ClientId { get; set; }

        public override byte[] ByteSerialize()
        {
            var baseBytes = base.ByteSerialize();
            // The buffer size uses the same ByteEncoding functions that write the fields, so the
            // writes below fill it exactly.
            byte[] bytes = new byte[baseBytes.Length + ByteEncoding.GetByteCount(AppName) + ByteEncoding.GetByteCount(ClientId)];
            Array.Copy(baseBytes, 0, bytes, 0, baseBytes.Length);

            int index = baseBytes.Length;
            // Each ToBytes returns the count it wrote, which moves index to the next field.
            index += ByteEncoding.ToBytes(AppName, bytes, index);
            index += ByteEncoding.ToBytes(ClientId, bytes, index);

            return bytes;
        }

        public override int ByteDeserialize(byte[] bytes)
        {
            int read = base.ByteDeserialize(bytes);
            int readTotal = 0;
            // Reading starts at offset 0; this matches the written layout because the base part is
            // always zero bytes.
            AppName = ByteEncoding.ToString(bytes, 0, out readTotal);
            ClientId = ByteEncoding.ToInt(bytes, readTotal, out readTotal);

            return read + readTotal;
        }
    }
}
