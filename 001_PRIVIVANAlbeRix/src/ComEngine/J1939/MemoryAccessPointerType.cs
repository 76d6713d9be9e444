/*
 * Byte values choosing a Direct (0) or Spatial (1) memory access pointer.
 */
namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    public enum MemoryAccessPointerType : byte {
        Direct = 0,
        Spatial = 1
    }
}
