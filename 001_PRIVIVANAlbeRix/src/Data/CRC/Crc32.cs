/*
 * Builds a 256-entry table once in the constructor, then folds bytes into a 32-bit register with
 * one table lookup per byte; the caller supplies the starting register and gets it back with no
 * final inversion.
 */
namespace PRIVIVAN.AlbeRix.Data.CRC
{
    public class Crc32
    {
        uint[] _table = new uint[256];
        bool _reversed;

        public Crc32(bool reversed = false)
        {
            _reversed = reversed;
            if (reversed)
            {
                BuildTableReversed(0xEDB88320);
            }
            else BuildTable(0x04C11DB7);
        }

        public uint Get(byte[] data, uint startValue = 0, int startIndex = 0, int length = -1)
        {
            // length counts bytes from startIndex, and a negative length means the rest of data.
            int count = length < 0 ? data.Length - startIndex : length;
            for (int i = startIndex; i < startIndex + count; i++)
            {
                // & binds tighter than ^, so the reversed table's index is the data byte XOR the
                // register's low byte, and the register shifts right; the normal table's index is
                // the data byte XOR the register's top byte, and the register shifts left. Either
                // way byte 0x31 with register 0 reads _table[0x31].
                if (_reversed)
                    startValue = _table[data[i] ^ (int)startValue & 0xFF] ^ (startValue >> 8);
                else
                    startValue = _table[data[i] ^ (int)(startValue >> 24)] ^ (startValue << 8);
            }
            return startValue;
        }

        private void BuildTable(uint polynomial)
        {
            ulong WIDTH = 32;

            ulong topBit = ((ulong)1) << ((int)WIDTH - 1);
            uint TABLEN = (uint)_table.Length;

            for (uint dividend = 0; dividend < TABLEN; dividend++)
            {
                // Puts the index in the top byte and shifts left eight times, XORing in the
                // polynomial when the top bit is about to leave; for index 1 only the eighth step
                // does this, so _table[1] equals the polynomial.
                uint curByte = dividend << ((int)WIDTH - 8);
                for (ulong bit = 8; bit > 0; bit--)
                {
                    if ((curByte & topBit) == topBit)
                    {
                        curByte = (curByte << 1) ^ polynomial;
                    }
                    else
                    {
                        curByte <<= 1;
                    }
                }
                _table[dividend] = curByte;
            }
        }

        private void BuildTableReversed(uint polynomial)
        {
            uint TABLEN = (uint)_table.Length;

            for (uint dividend = 0; dividend < TABLEN; dividend++)
            {
                // Mirror image that starts from bit 0 and shifts right: for index 0x80 the set bit
                // reaches bit 0 on the eighth step, so _table[0x80] equals the polynomial.
                uint curByte = dividend;
                for (ulong bit = 0; bit < 8; bit++)
                {
                    if ((curByte & 0x01) == 1)
                    {
                        curByte = (curByte >> 1) ^ polynomial;
                    }
                    else
                    {
                        curByte >>= 1;
                    }
                }
                _table[dividend] = curByte;
            }
        }
    }
}
