/*
 * Converts an object to a byte array and fills it back from one; ByteDeserialize returns an int.
 */
namespace PRIVIVAN.AlbeRix.Base {
    public interface IByteSerialize {
        byte[] ByteSerialize();
        int ByteDeserialize( byte[] bytes
            );
    }
}
