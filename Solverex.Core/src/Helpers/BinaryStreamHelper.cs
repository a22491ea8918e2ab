/*
 * Computes how many bytes a 7-bit variable-length integer encoding of a value takes.
 */
using System.Security;

namespace Solverex.Core.Helpers;

public static class BinaryStreamHelper
{
    public static int Get7BitEncodedIntSize(int value)
    {
        uint num = (uint)value;
        int size = 1;

        // 300 shifts once to 2, giving size 2; any negative, cast to uint, gives 5.
        while (num >= 0x80)
        {
            num >>= 7;
            size++;
        }

        return size;
    }
}
