/*
 * Converts array pockets into .NET values for typed targets. PockToType is the entry point: it
 * resolves by-ref targets and nested pointer items, then sends simple targets through
 * PockToSimpleValueType's table of element type by target index, and falls back to PockToObject's
 * natural value plus Convert.ChangeType. Every pocket's type word is read the same way: the low 4
 * bits give the pocket kind (15 and 7 for arrays, 9 for an indirection followed through arrptr),
 * bits 4–7 the rank, bits 8–11 the element type, and item data begins after one 32-bit shape word
 * per axis. PockToObject, NSRtoObject and PockToType call one another, so nested and reference
 * values resolve recursively, and a failed conversion in PockToType ends in
 * TelsalinNoConversionException. The rest are Dec128-based decimal-float helpers, a
 * byte-order-mark file reader, and C-style loops over 16- and 32-bit character buffers.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection.Emit;
using System.Text;
using Microsoft.Win32;
using System.Data;
using Telsalin;
using System.Runtime.InteropServices.ComTypes;

unsafe partial class Module1
{
    /// <summary>
    /// Converts doubles to Dec128: an array target is created with the pocket's shape by
    /// CreateSimpleArray and filled by APLDOUBFillArrayDec128, while any other target gets one
    /// element read straight from the pocket's data.
    /// </summary>
    internal static unsafe object APLDOUBToDec128(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        // For an array target only t matters; el is not consulted on this branch.
        if (t.IsArray)
        {
            System.Array arr = CreateSimpleArray(p, t);
            APLDOUBFillArrayDec128(sdyalog, p, t, arr);
            return arr;
        }
        else
        {
            // A negative el (whole value) reads the first item, so a scalar is converted from its
            // only element.
            int el_ = (el > 0 ? el : 0);
            // The byte offset is (el*2 + rank + 2)*4: 8 bytes before the shape words, one 4-byte
            // shape word per axis, then 8 bytes per double; for rank 1 and el 3 that is (6+1+2)*4
            // = 36.
            return new Dec128(*(double*)((byte*)p + (el_ * 2 + (int)((p->t >> 4) & 15) + 2) * 4));
        }
    }

    /// <summary>
    /// Same pattern as APLDOUBToDec128 for decimal-float items; the other APLDECFTo* methods differ
    /// only in their fill routine and in the conversion applied to the single element.
    /// </summary>
    internal static unsafe object APLDECFToDec128(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        if (t.IsArray)
        {
            System.Array arr = CreateSimpleArray(p, t);
            APLDECFFillArrayDec128(sdyalog, p, t, arr);
            return arr;
        }
        else
        {
            int el_ = (el > 0 ? el : 0);
            // The offset 8 + (el*4 + rank)*4 puts items 16 bytes apart after the shape words; for
            // rank 1 and el 3 it is 8 + (12+1)*4 = 60.
            return new Dec128(*(apldecf128*)((byte*)p + 8 + (el_ * 4 + (int)((p->t >> 4) & 15)) * 4));
        }
    }

    internal static unsafe object APLDECFToDecimal(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        if (t.IsArray)
        {
            System.Array arr = CreateSimpleArray(p, t);
            APLDECFFillArrayDecimal(sdyalog, p, t, arr);
            return arr;
        }
        else
        {
            int el_ = (el > 0 ? el : 0);
            // DecfToDecimal reaches decimal by way of Dec128.ToDecimal.
            return DecfToDecimal(*(apldecf128*)((byte*)p + 8 + (el_ * 4 + (int)((p->t >> 4) & 15)) * 4));
        }
    }

    internal static unsafe object APLDECFToSingle(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        if (t.IsArray)
        {
            System.Array arr = CreateSimpleArray(p, t);
            APLDECFFillArraySingle(sdyalog, p, t, arr);
            return arr;
        }
        else
        {
            int el_ = (el > 0 ? el : 0);
            // Single and double results are also produced through Dec128, by DecfToSingle and
            // DecfToDouble.
            return DecfToSingle(*(apldecf128*)((byte*)p + 8 + (el_ * 4 + (int)((p->t >> 4) & 15)) * 4));
        }
    }

    internal static unsafe object APLDECFToDouble(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        if (t.IsArray)
        {
            System.Array arr = CreateSimpleArray(p, t);
            APLDECFFillArrayDouble(sdyalog, p, t, arr);
            return arr;
        }
        else
        {
            int el_ = (el > 0 ? el : 0);
            return DecfToDouble(*(apldecf128*)((byte*)p + 8 + (el_ * 4 + (int)((p->t >> 4) & 15)) * 4));
        }
    }

    /// <summary>
    /// Enum targets reuse the Int32 conversion and then box the number as the enum type t; a null
    /// from the Int32 step, meaning no conversion, is passed on unchanged.
    /// </summary>
    internal static unsafe object APLBOOLToEnum(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        object ret = APLBOOLToInt32(sdyalog, p, el, t);
        if (ret != null)
        {
            ret = System.Enum.ToObject(t, ret); // box
        }
        return ret;
    }

    /// <summary>
    /// As APLBOOLToEnum, starting from APLSINTToInt32.
    /// </summary>
    internal static unsafe object APLSINTToEnum(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        object ret = APLSINTToInt32(sdyalog, p, el, t);
        if (ret != null)
        {
            ret = System.Enum.ToObject(t, ret); // box
        }
        return ret;
    }

    /// <summary>
    /// As APLBOOLToEnum, starting from APLINTGToInt32.
    /// </summary>
    internal static unsafe object APLINTGToEnum(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        object ret = APLINTGToInt32(sdyalog, p, el, t);
        if (ret != null)
        {
            ret = System.Enum.ToObject(t, ret); // box
        }
        return ret;
    }

    /// <summary>
    /// As APLBOOLToEnum, starting from APLLONGToInt32.
    /// </summary>
    internal static unsafe object APLLONGToEnum(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        object ret = APLLONGToInt32(sdyalog, p, el, t);
        if (ret != null)
        {
            ret = System.Enum.ToObject(t, ret); // box
        }
        return ret;
    }

    /// <summary>
    /// A Dec128 result is produced for an array target or a chosen element (el &gt;= 0); a whole
    /// value for a non-array target instead takes the pocket's natural value from PockToObject.
    /// </summary>
    internal static unsafe object APLDECFToObject(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        return t.IsArray || el >= 0 ? APLDECFToDec128(sdyalog, p, el, t) : PockToObject(sdyalog, p);
    }

    /// <summary>
    /// Builds a char, a String or a char array from a character pocket. A scalar of a known
    /// character form gives one char; a vector, or a scalar of any other element type, gives a
    /// String unless t is a System.Array type; everything else gives a char array of the same
    /// shape, filled in row-major order.
    /// </summary>
    internal static unsafe object APLCHARToObject(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        uint rank;
        uint i;
        uint j;
        uint k;
        int[] dims;
        int[] index;
        int c;
        uint count;
        uint t0;
        t0 = (uint)p->t;
        // t0 holds the type word; rank 0 means a scalar whose single item sits at items[0] with no
        // shape words before it.
        rank = (uint)((t0 >> 4) & 15);
        if (rank == 0)
        {
            // Each character form stores its scalar differently: a byte mapped through
            // AV.ToUnicode, a raw byte, a 16-bit unit, or a 32-bit value whose (char) cast keeps
            // only its low 16 bits.
            switch ((t0 >> 8) & 15)
            {
                case 0: // APLNCHAR
                    return (char)TelsalinNet.AV.ToUnicode(*(byte*)&p->items[0]);
                case 7: // APLWCHAR8
                    return (char)*(byte*)&p->items[0];
                case 8: // APLWCHAR16
                    return (char)*(ushort*)&p->items[0];
                case 9: // APLWCHAR32
                    return (char)*(int*)&p->items[0];
            }
        }
        // Vectors, and scalars not matched above, become a String through PockToString; only a
        // target that Type_IsSystemArray accepts forces a char array for them.
        if (rank <= 1 && !TelsalinNet.Utils.Type_IsSystemArray(t))
        {
            return PockToString(p);
        }

        /* get dimensions of the array */
        /*
           * Get the "BOUND* of the packet - ie the number of elements
           * in the array.
        */
        count = Bound(p);
        // dims copies the shape words at the start of items; index is the current position,
        // advanced like an odometer after each element.
        dims = new int[rank];
        index = new int[rank];
        int* dp = (int*)&p->items[0];
        for (i = 0; i < rank; i = i + 1)
        {
            dims[i] = dp[i];
            index[i] = 0;
        }

        // The result has the pocket's exact shape, so SetValue with index walks it in the same
        // row-major order in which the items are stored.
        Array arr = Array.CreateInstance(typeof(char), dims);

        switch ((t0 >> 8) & 15)
        {
            case 0: // APLNCHAR
                {
                    // Item data starts right after the rank 4-byte shape words; for this form each
                    // byte is mapped to a Unicode code by AV.ToUnicode.
                    byte* cp = (byte*)&p->items[0] + rank * 4;
                    j = 0;
                    if (0 < count)
                    {
                        // k is the last element's position. The index is not advanced after that
                        // element, so the odometer never carries past the first axis. An empty
                        // array skips the loop and returns the empty shaped array.
                        k = count - 1;
                        do
                        {
                            ushort wc = (ushort)TelsalinNet.AV.ToUnicode(*cp);
                            cp = (byte*)(&cp[1]);
                            arr.SetValue((char)wc, index);
                            if (j < k)
                            {
                                // The last axis is bumped and carries ripple leftward: for dims
                                // [2,3], index [0,2] becomes [0,3], which carries to [1,0].
                                index[rank - 1] = index[rank - 1] + 1;
                                for (c = (int)(rank - 1); c >= 0; c = c - 1)
                                {
                                    if (index[c] >= dims[c])
                                    {
                                        index[c - 1] = index[c - 1] + 1;
                                        index[c] = 0;
                                    }
                                }
                            }

                            j = j + 1;
                        } while (j < count);
                    }
                }
                break;
            case 7: // APLWCHAR8
                {
                    // Same walk as above, with each raw byte used directly as a character code.
                    byte* cp = (byte*)&p->items[0] + rank * 4;
                    j = 0;
                    if (0 < count)
                    {
                        k = count - 1;
                        do
                        {
                            uint wc = *cp;
                            cp = (byte*)(&cp[1]);
                            arr.SetValue((char)wc, index);
                            if (j < k)
                            {
                                index[rank - 1] = index[rank - 1] + 1;
                                for (c = (int)(rank - 1); c >= 0; c = c - 1)
                                {
                                    if (index[c] >= dims[c])
                                    {
                                        index[c - 1] = index[c - 1] + 1;
                                        index[c] = 0;
                                    }
                                }
                            }

                            j = j + 1;
                        } while (j < count);
                    }
                }
                break;
            case 8: // APLWCHAR16
                {
                    // Same walk, with 16-bit units copied as they are.
                    ushort* sp = (ushort*)((byte*)&p->items[0] + rank * 4);
                    j = 0;
                    if (0 < count)
                    {
                        k = count - 1;
                        do
                        {
                            uint wc = *sp;
                            sp = (ushort*)(&sp[1]);

                            arr.SetValue((char)wc, index);
                            if (j < k)
                            {
                                index[rank - 1] = index[rank - 1] + 1;
                                for (c = (int)(rank - 1); c >= 0; c = c - 1)
                                {
                                    if (index[c] >= dims[c])
                                    {
                                        index[c - 1] = index[c - 1] + 1;
                                        index[c] = 0;
                                    }
                                }
                            }

                            j = j + 1;
                        } while (j < count);
                    }
                }
                break;
            case 9: // APLWCHAR32
                {
                    // Same walk over 32-bit items, each cast to ushort, so only their low 16 bits
                    // reach the char array.
                    uint* ip = (uint*)((byte*)&p->items[0] + rank * 4);
                    j = 0;
                    if (0 < count)
                    {
                        k = count - 1;
                        do
                        {
                            ushort wc = (ushort)*ip;
                            ip = (uint*)(&ip[1]);
                            arr.SetValue((char)wc, index);
                            if (j < k)
                            {
                                index[rank - 1] = index[rank - 1] + 1;
                                for (c = (int)(rank - 1); c >= 0; c = c - 1)
                                {
                                    if (index[c] >= dims[c])
                                    {
                                        index[c - 1] = index[c - 1] + 1;
                                        index[c] = 0;
                                    }
                                }
                            }

                            j = j + 1;
                        } while (j < count);
                    }
                }
                break;
        }

        return arr;
    }

    /// <summary>
    /// The four per-encoding entry points share APLCHARToObject, which takes the encoding from the
    /// type word itself.
    /// </summary>
    internal static unsafe object APLNCHARToObject(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        return APLCHARToObject(sdyalog, p, el, t);
    }

    internal static unsafe object APLWCHAR8ToObject(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        return APLCHARToObject(sdyalog, p, el, t);
    }

    internal static unsafe object APLWCHAR16ToObject(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        return APLCHARToObject(sdyalog, p, el, t);
    }

    internal static unsafe object APLWCHAR32ToObject(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        return APLCHARToObject(sdyalog, p, el, t);
    }

    /// <summary>
    /// Converts an array pocket (kind 15 or 7) through a table keyed by element type (bits 8–11)
    /// and t_index, the target's position in SimpleValueTypes (0 Char through 14 Dec128). A
    /// non-array pocket, the element types 10 and 11, the types above 12, and any pairing without a
    /// converter all yield null.
    /// </summary>
    internal static unsafe object PockToSimpleValueType(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t, int t_index)
    {
        {
            object o;
            uint t0;
            uint type;
            o = null;
            t0 = (uint)p->t;
            type = (uint)(t0 & 15);
            if (type == 15 || type == 7)
            {
                // 0xF00 masks the element type and 1536 is element type 6, the pointer form.
                // Asking for element el of a nested array replaces p with that item's pocket, read
                // from the pointer slots after the rank shape words, and sets el to -1 so that the
                // item is converted whole.
                if ((t0 & 3840) == 1536 && el >= 0) // APLPNTR
                {
                    p = (Pocket*)((int*)(&p->items[0]))[(int)((p->t >> 4) & 15) + el];
                    el = -1;
                }
                // The switch re-reads the type word of p, which may now belong to the nested item.
                switch ((int)(p->t >> 8) & 15)
                {
                    // This character form converts only to Char, String and Object.
                    case 0:
                        switch (t_index)
                        {
                            case 0: o = APLNCHARToChar(sdyalog, p, el, t); break;
                            case 1: o = null; break;
                            case 2: o = null; break;
                            case 3: o = null; break;
                            case 4: o = null; break;
                            case 5: o = null; break;
                            case 6: o = null; break;
                            case 7: o = null; break;
                            case 8: o = null; break;
                            case 9: o = null; break;
                            case 10: o = APLNCHARToString(sdyalog, p, el, t); break;
                            case 11: o = APLCHARToObject(sdyalog, p, el, t); break;
                            case 12: o = null; break;
                            case 13: o = null; break;
                            case 14: o = null; break;
                        }
                        break;
                    // Boolean items convert to Boolean, the 16- and 32-bit integers, Single,
                    // Double, Object and Enum; Char, SByte, Byte, String, Decimal and Dec128 give
                    // null.
                    case 1: // APLBOOL
                        switch (t_index)
                        {
                            case 0: o = null; break;
                            case 1: o = null; break; /* APLBOOLToSByte, */
                            case 2: o = null; break; /* APLBOOLToByte, */
                            case 3: o = APLBOOLToBoolean(sdyalog, p, el, t); break; /* APLBOOLToBoolean, */
                            case 4: o = APLBOOLToInt16(sdyalog, p, el, t); break; /* APLBOOLToInt16, */
                            case 5: o = APLBOOLToUInt16(sdyalog, p, el, t); break; /* APLBOOLToUInt16, */
                            case 6: o = APLBOOLToInt32(sdyalog, p, el, t); break; /* APLBOOLToInt32, */
                            case 7: o = APLBOOLToUInt32(sdyalog, p, el, t); break; /* APLBOOLToUInt32, */
                            case 8: o = APLBOOLToSingle(sdyalog, p, el, t); break; /* APLBOOLToSingle, */
                            case 9: o = APLBOOLToDouble(sdyalog, p, el, t); break; /* APLBOOLToDouble, */
                            case 10: o = null; break; /* APLBOOLToString, */
                            case 11: o = APLBOOLToObject(sdyalog, p, el, t); break; /* APLBOOLToObject, */
                            case 12: o = APLBOOLToEnum(sdyalog, p, el, t); break; /* APLBOOLToEnum, */
                            case 13: o = null; break; /* APLBOOLToDecimal, */
                            case 14: o = null; break; /* APLBOOLToDec128, */
                        }
                        break;
                    case 2: // APLSINT
                        switch (t_index)
                        {
                            case 0: o = null; break;
                            case 1: o = APLSINTToSByte(sdyalog, p, el, t); break; /* APLSINTToSByte, */
                            case 2: o = APLSINTToByte(sdyalog, p, el, t); break; /* APLSINTToByte, */
                            case 3: o = APLSINTToBoolean(sdyalog, p, el, t); break; /* APLSINTToBoolean, */
                            case 4: o = APLSINTToInt16(sdyalog, p, el, t); break; /* APLSINTToInt16, */
                            case 5: o = APLSINTToUInt16(sdyalog, p, el, t); break; /* APLSINTToUInt16, */
                            case 6: o = APLSINTToInt32(sdyalog, p, el, t); break; /* APLSINTToInt32, */
                            case 7: o = APLSINTToUInt32(sdyalog, p, el, t); break; /* APLSINTToUInt32, */
                            case 8: o = APLSINTToSingle(sdyalog, p, el, t); break; /* APLSINTToSingle, */
                            case 9: o = APLSINTToDouble(sdyalog, p, el, t); break; /* APLSINTToDouble, */
                            case 10: o = null; break; /* APLSINTToString, */
                            case 11: o = APLSINTToObject(sdyalog, p, el, t); break; /* APLSINTToObject, */
                            case 12: o = APLSINTToEnum(sdyalog, p, el, t); break; /* APLSINTToEnum, */
                            case 13: o = APLSINTToDecimal(sdyalog, p, el, t); break; /* APLSINTToDecimal, */
                            case 14: o = APLSINTToDec128(sdyalog, p, el, t); break; /* APLSINTToDec128, */
                        }
                        break;
                    // This integer form lacks only Char, SByte and String; the next one
                    // additionally lacks Byte, Int16 and UInt16.
                    case 3: // APLINTG
                        switch (t_index)
                        {
                            case 0: o = null; break; /* APLINTGToChar */
                            case 1: o = null; break; /* APLINTGToSByte */
                            case 2: o = APLINTGToByte(sdyalog, p, el, t); break; /* APLINTGToByte */
                            case 3: o = APLINTGToBoolean(sdyalog, p, el, t); break; /* APLINTGToBoolean */
                            case 4: o = APLINTGToInt16(sdyalog, p, el, t); break; /* APLINTGToInt16 */
                            case 5: o = APLINTGToUInt16(sdyalog, p, el, t); break; /* APLINTGToUInt16 */
                            case 6: o = APLINTGToInt32(sdyalog, p, el, t); break; /* APLINTGToInt32 */
                            case 7: o = APLINTGToUInt32(sdyalog, p, el, t); break; /* APLINTGToUInt32 */
                            case 8: o = APLINTGToSingle(sdyalog, p, el, t); break; /* APLINTGToSingle */
                            case 9: o = APLINTGToDouble(sdyalog, p, el, t); break; /* APLINTGToDouble */
                            case 10: o = null; break; /* APLINTGToString */
                            case 11: o = APLINTGToObject(sdyalog, p, el, t); break; /* APLINTGToObject */
                            case 12: o = APLINTGToEnum(sdyalog, p, el, t); break; /* APLINTGToEnum */
                            case 13: o = APLINTGToDecimal(sdyalog, p, el, t); break; /* APLINTGToDecimal */
                            case 14: o = APLINTGToDec128(sdyalog, p, el, t); break; /* APLINTGToDec128 */
                        }
                        break;
                    case 4: // APLLONG
                        switch (t_index)
                        {
                            case 0: o = null; break; /* APLLONGToChar */
                            case 1: o = null; break; /* APLLONGToSByte */
                            case 2: o = null; break; /* APLLONGToByte */
                            case 3: o = APLLONGToBoolean(sdyalog, p, el, t); break; /* APLLONGToBoolean */
                            case 4: o = null; break; /* APLLONGToInt16 */
                            case 5: o = null; break; /* APLLONGToUInt16 */
                            case 6: o = APLLONGToInt32(sdyalog, p, el, t); break; /* APLLONGToInt32 */
                            case 7: o = APLLONGToUInt32(sdyalog, p, el, t); break; /* APLLONGToUInt32 */
                            case 8: o = APLLONGToSingle(sdyalog, p, el, t); break; /* APLLONGToSingle */
                            case 9: o = APLLONGToDouble(sdyalog, p, el, t); break; /* APLLONGToDouble */
                            case 10: o = null; break; /* APLLONGToString */
                            case 11: o = APLLONGToObject(sdyalog, p, el, t); break; /* APLLONGToObject */
                            case 12: o = APLLONGToEnum(sdyalog, p, el, t); break; /* APLLONGToEnum */
                            case 13: o = APLLONGToDecimal(sdyalog, p, el, t); break; /* APLLONGToDecimal */
                            case 14: o = APLLONGToDec128(sdyalog, p, el, t); break; /* APLLONGToDec128 */
                        }
                        break;
                    // Doubles convert only to Single, Double, Object, Decimal and Dec128, and to
                    // no integer, Boolean, Enum or String target.
                    case 5: // APLDOUB
                        switch (t_index)
                        {
                            case 0: o = null; break; /* APLDOUBToChar */
                            case 1: o = null; break; /* APLDOUBToSByte */
                            case 2: o = null; break; /* APLDOUBToByte */
                            case 3: o = null; break; /* APLDOUBToBoolean */
                            case 4: o = null; break; /* APLDOUBToInt16 */
                            case 5: o = null; break; /* APLDOUBToUInt16 */
                            case 6: o = null; break; /* APLDOUBToInt32 */
                            case 7: o = null; break; /* APLDOUBToUInt32 */
                            case 8: o = APLDOUBToSingle(sdyalog, p, el, t); break; /* APLDOUBToSingle */
                            case 9: o = APLDOUBToDouble(sdyalog, p, el, t); break; /* APLDOUBToDouble */
                            case 10: o = null; break; /* APLDOUBToString */
                            case 11: o = APLDOUBToObject(sdyalog, p, el, t); break; /* APLDOUBToObject */
                            case 12: o = null; break; /* APLDOUBToEnum */
                            case 13: o = APLDOUBToDecimal(sdyalog, p, el, t); break; /* APLDOUBToDecimal */
                            case 14: o = APLDOUBToDec128(sdyalog, p, el, t); break; /* APLDOUBToDec128 */
                        }
                        break;
                    // el is always negative here, because a pointer array with el >= 0 was
                    // resolved above; String and Object targets both go through APLPNTRToObject.
                    case 6: // APLPNTR
                        switch (t_index)
                        {
                            case 0: o = null; break; /* APLPNTRToChar */
                            case 1: o = null; break; /* APLPNTRToSByte */
                            case 2: o = null; break; /* APLPNTRToByte */
                            case 3: o = null; break; /* APLPNTRToBoolean */
                            case 4: o = null; break; /* APLPNTRToInt16 */
                            case 5: o = null; break; /* APLPNTRToUInt16 */
                            case 6: o = null; break; /* APLPNTRToInt32 */
                            case 7: o = null; break; /* APLPNTRToUInt32 */
                            case 8: o = null; break; /* APLPNTRToSingle */
                            case 9: o = null; break; /* APLPNTRToDouble */
                            case 10: o = APLPNTRToObject(sdyalog, p, el, t); break;  /* APLPNTRToString, */
                            case 11: o = APLPNTRToObject(sdyalog, p, el, t); break;  /* APLPNTRToObject, */
                            case 12: o = null; break; /* APLPNTRToEnum, */
                            case 13: o = null; break; /* APLPNTRToDecimal, */
                            case 14: o = null; break; /* APLPNTRToDec128, */
                        }
                        break;
                    // The wide character forms mirror the first form: Char, String and Object
                    // only.
                    case 7:
                        // APLWCHAR8
                        switch (t_index)
                        {
                            case 0: o = APLWCHAR8ToChar(sdyalog, p, el, t); break; /* APLWCHAR8ToChar */
                            case 1: o = null; break; /* APLWCHAR8ToSByte */
                            case 2: o = null; break; /* APLWCHAR8ToByte */
                            case 3: o = null; break; /* APLWCHAR8ToBoolean */
                            case 4: o = null; break; /* APLWCHAR8ToInt16 */
                            case 5: o = null; break; /* APLWCHAR8ToUInt16 */
                            case 6: o = null; break; /* APLWCHAR8ToInt32 */
                            case 7: o = null; break; /* APLWCHAR8ToUInt32 */
                            case 8: o = null; break; /* APLWCHAR8ToSingle */
                            case 9: o = null; break; /* APLWCHAR8ToDouble */
                            case 10: o = APLWCHAR8ToString(sdyalog, p, el, t); break; /* APLWCHAR8ToString */
                            case 11: o = APLCHARToObject(sdyalog, p, el, t); break; /* APLWCHAR8ToObject */
                            case 12: o = null; break; /* APLWCHAR8ToEnum */
                            case 13: o = null; break; /* APLWCHAR8ToDecimal */
                            case 14: o = null; break; /* APLWCHAR8ToDec128 */
                        }
                        break;
                    case 8:
                        // APLWCHAR16
                        switch (t_index)
                        {
                            case 0: o = APLWCHAR16ToChar(sdyalog, p, el, t); break; /* APLWCHAR16ToChar */
                            case 1: o = null; break; /* APLWCHAR16ToSByte */
                            case 2: o = null; break; /* APLWCHAR16ToByte */
                            case 3: o = null; break; /* APLWCHAR16ToBoolean */
                            case 4: o = null; break; /* APLWCHAR16ToInt16 */
                            case 5: o = null; break; /* APLWCHAR16ToUInt16 */
                            case 6: o = null; break; /* APLWCHAR16ToInt32 */
                            case 7: o = null; break; /* APLWCHAR16ToUInt32 */
                            case 8: o = null; break; /* APLWCHAR16ToSingle */
                            case 9: o = null; break; /* APLWCHAR16ToDouble */
                            case 10: o = APLWCHAR16ToString(sdyalog, p, el, t); break; /* APLWCHAR16ToString */
                            case 11: o = APLCHARToObject(sdyalog, p, el, t); break; /* APLWCHAR16ToObject */
                            case 12: o = null; break; /* APLWCHAR16ToEnum */
                            case 13: o = null; break; /* APLWCHAR16ToDecimal */
                            case 14: o = null; break; /* APLWCHAR16ToDec128 */
                        }
                        break;
                    case 9:
                        // APLWCHAR32
                        switch (t_index)
                        {
                            case 0: o = APLWCHAR32ToChar(sdyalog, p, el, t); break; /* APLWCHAR32ToChar */
                            case 1: o = null; break; /* APLWCHAR32ToSByte */
                            case 2: o = null; break; /* APLWCHAR32ToByte */
                            case 3: o = null; break; /* APLWCHAR32ToBoolean */
                            case 4: o = null; break; /* APLWCHAR32ToInt16 */
                            case 5: o = null; break; /* APLWCHAR32ToUInt16 */
                            case 6: o = null; break; /* APLWCHAR32ToInt32 */
                            case 7: o = null; break; /* APLWCHAR32ToUInt32 */
                            case 8: o = null; break; /* APLWCHAR32ToSingle */
                            case 9: o = null; break; /* APLWCHAR32ToDouble */
                            case 10: o = APLWCHAR32ToString(sdyalog, p, el, t); break; /* APLWCHAR32ToString */
                            case 11: o = APLCHARToObject(sdyalog, p, el, t); break; /* APLWCHAR32ToObject */
                            case 12: o = null; break; /* APLWCHAR32ToEnum */
                            case 13: o = null; break; /* APLWCHAR32ToDecimal */
                            case 14: o = null; break; /* APLWCHAR32ToDec128 */
                        }
                        break;
                    case 10:
                        // APLMAT16
                        break;
                    case 11:
                        // APLMAT32
                        break;
                    // Decimal floats convert to Single, Double, Object, Decimal and Dec128.
                    case 12:
                        // APLDECF
                        switch (t_index)
                        {
                            case 0: o = null; break;  /* APLDECFToChar, */
                            case 1: o = null; break;  /* APLDECFToSByte, */
                            case 2: o = null; break;  /* APLDECFToByte, */
                            case 3: o = null; break;  /* APLDECFToBoolean, */
                            case 4: o = null; break;  /* APLDECFToInt16, */
                            case 5: o = null; break;  /* APLDECFToUInt16, */
                            case 6: o = null; break;  /* APLDECFToInt32, */
                            case 7: o = null; break;  /* APLDECFToUInt32, */
                            case 8: o = APLDECFToSingle(sdyalog, p, el, t); break;  /* APLDECFToSingle, */
                            case 9: o = APLDECFToDouble(sdyalog, p, el, t); break;  /* APLDECFToDouble, */
                            case 10: o = null; break; /* APLDECFToString, */
                            case 11: o = APLDECFToObject(sdyalog, p, el, t); break;  /* APLDECFToObject, */
                            case 12: o = null; break; /* APLDECFToEnum, */
                            case 13: o = APLDECFToDecimal(sdyalog, p, el, t); break; /* APLDECFToDecimal, */
                            case 14: o = APLDECFToDec128(sdyalog, p, el, t); break; /* APLDECFToDec128, */
                        }
                        break;
                    default:
                        break;
                }
            }
            // o is still null for a non-array pocket, because only kinds 15 and 7 enter the
            // dispatch.
            return o;
        }
    }

    /// <summary>
    /// Reads a file that opens with a UTF-8 (EF BB ...) or UTF-16 little-endian (FF FE) byte-order
    /// mark and decodes up to bytes_to_read bytes after the mark, with -1 meaning the rest. A file
    /// with neither mark, a file shorter than two bytes, or a failure to open or read gives null,
    /// because every exception is swallowed.
    /// </summary>
    internal static char[] ReadUnicodeFileChars(String file, int bytes_to_read)
    {
        byte[] bytes;
        int last;
        Stream filein;
        byte[] bom = { 0, 0 };
        char[] ret = null;

        try
        {
            using (filein = File.Open(file, FileMode.Open, FileAccess.Read))
            if (filein != null)
            {
                bom[0] = 0; bom[1] = 0;
                last = (int)filein.Length;
                // A file of fewer than two bytes leaves both mark bytes at zero, which matches
                // neither mark.
                if (last >= 2)
                {
                    filein.Read(bom, 0, 2);
                }
                if (bom[0] == 0xEF && bom[1] == 0xBB)
                {
                    // The first two mark bytes are compared; the third is read and discarded so
                    // that decoding starts after the full three-byte UTF-8 mark.
                    filein.Read(bom, 0, 1);
                    // last becomes the number of bytes left after the mark; for a 10-byte UTF-8
                    // file, -1 asks for 7 bytes.
                    last -= 3;
                    if (bytes_to_read == -1) bytes_to_read = last;
                    bytes = new byte[bytes_to_read];
                    // Read may return fewer bytes than requested, so the count it returns bounds
                    // the decoding.
                    bytes_to_read = filein.Read(bytes, 0, bytes_to_read);
                    UTF8Encoding d = new UTF8Encoding();
                    int chars = d.GetCharCount(bytes, 0, bytes_to_read);
                    ret = new char[chars];
                    d.GetChars(bytes, 0, bytes_to_read, ret, 0);
                }
                else if (bom[0] == 0xFF && bom[1] == 0xFE)
                {
                    // For a 10-byte UTF-16 file, -1 asks for the 8 bytes after the mark, which
                    // decode to 4 chars.
                    last -= 2;
                    if (bytes_to_read == -1) bytes_to_read = last;
                    bytes = new byte[bytes_to_read];
                    bytes_to_read = filein.Read(bytes, 0, bytes_to_read);
                    UnicodeEncoding d = new UnicodeEncoding();
                    int chars = d.GetCharCount(bytes, 0, bytes_to_read);
                    ret = new char[chars];
                    d.GetChars(bytes, 0, bytes_to_read, ret, 0);
                }
                filein.Close();
            }
        }
        catch (Exception)
        {
        }
        return ret;
    }

    /// <summary>
    /// Passes the same arguments straight through to FormatMessageW.
    /// </summary>
    unsafe internal static uint FormatMessage(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, char* lpBuffer, uint nSize, byte** Arguments)
    {
        return FormatMessageW(dwFlags, lpSource, dwMessageId, dwLanguageId, lpBuffer, nSize, Arguments);
    }

    /// <summary>
    /// Returns a pointer to the first of the next _N chars that equals _C, or null; an _N of 0
    /// returns null without reading.
    /// </summary>
    unsafe internal static char* wmemchr(char* _S, [MarshalAs(UnmanagedType.U2)] char _C, uint _N)
    {
        while (_N-- != 0)
        {
            if (*_S == _C) return _S;
            _S++;
        }
        return (char*)0;
    }

    /// <summary>
    /// Writes _C into _N consecutive chars and returns the start pointer.
    /// </summary>
    unsafe internal static char* wmemset(char* _S, [MarshalAs(UnmanagedType.U2)] char _C, uint _N)
    {
        char* _Su = _S;
        while (_N > 0)
        {
            *_Su++ = _C;
            --_N;
        }
        return _S;
    }

    /// <summary>
    /// Fills count 32-bit words with c and returns dest; u32memset runs the same loop.
    /// </summary>
    internal static unsafe void* amemset(uint* dest, uint c, uint count)
    {
        uint* start = dest;

        while (count-- != 0)
            *start++ = c;

        return dest;
    }

    /// <summary>
    /// Fills count 16-bit units; unchecked keeps only the low 16 bits of c, so 0x12345 writes
    /// 0x2345.
    /// </summary>
    internal static unsafe void* gmemset(void* dest, int c, uint count)
    {
        unchecked
        {
            ushort* start = (ushort*)dest;
            while (count-- > 0)
            {
                *start++ = (ushort)c;
            }
        }
        return dest;
    }

    /// <summary>
    /// Counts the 32-bit units before the first zero unit, not counting the terminator; g32strlen
    /// is identical.
    /// </summary>
    internal static unsafe uint astrlen(uint* cp)
    {
        uint n = 0; while (*cp != 0)
        {
            cp++;
            n++;
        }
        return n;
    }

    internal static unsafe uint g32strlen(uint* cp)
    {
        uint n = 0;
        while (*cp != 0)
        {
            cp++;
            n++;
        }
        return n;
    }

    internal static unsafe void* u32memset(uint* dest, uint c, uint count)
    {
        uint* start = dest;

        while (count-- != 0)
            *start++ = c;

        return dest;
    }

    /// <summary>
    /// Length in chars of a zero-terminated UTF-16 string: the byte distance to the terminator,
    /// halved, so "ab" spans 4 bytes and gives 2.
    /// </summary>
    internal static unsafe uint gstrlen(char* cp)
    {
        char* eos = cp;
        while (*eos != '\0') ++eos;
        return ((uint)eos - (uint)cp) / 2;
    }

    /// <summary>
    /// These wrappers cast the int to char, keeping its low 16 bits, before making the
    /// wide-character call.
    /// </summary>
    internal static unsafe int gisalpha(int c)
    {
        return iswalpha((char)c);
    }

    internal static unsafe int gisdigit(int c)
    {
        return iswdigit((char)c);
    }

    internal static unsafe int gtolower(int c)
    {
        return (towlower((char)c));
    }

    internal static unsafe int gtoupper(int c)
    {
        return (towupper((char)c));
    }

    /// <summary>
    /// Lowercases in place up to the zero terminator; gstrtoupper mirrors it with towupper.
    /// </summary>
    internal static unsafe void gstrtolower(char* cp)
    {
        while (*cp != 0)
        {
            *cp = towlower(*cp);
            cp += 1;
        }
    }

    internal static unsafe void gstrtoupper(char* cp)
    {
        while (*cp != 0)
        {
            *cp = towupper(*cp);
            cp += 1;
        }

    }

    /// <summary>
    /// Case-insensitive compare: chars that differ exactly are compared again after towlower. It
    /// stops at the first terminator in either string or at the first pair still unequal, and
    /// returns 0 only when both strings end together.
    /// </summary>
    internal static unsafe int gstricmp(char* s0, char* s1)
    {
        char c0;
        char c1;

        do
        {
            c0 = *s0++;
            c1 = *s1++;
            if (c0 == (char)0) break;
            if (c1 == (char)0) break;
            if (c0 != c1)
            {
                c0 = (char)towlower(c0);
                c1 = (char)towlower(c1);
                if (c0 != c1) break;
            }
        } while (true);

        if (c0 == (char)0 && c1 == (char)0)
        {
            return 0;
        }
        else
        {
            // Otherwise the sign comes from the last pair read: "abc" against "ABD" stops at c and
            // d and gives -1, and a string that ends first (0 against a letter) sorts low.
            return c0 < c1 ? -1 : 1;
        }
    }

    /// <summary>
    /// Thin wrappers over the counted wide-string compares wcsnicmp and wcsncmp.
    /// </summary>
    internal static unsafe int gstrnicmp(char* s0, char* s1, uint count)
    {
        return wcsnicmp(s0, s1, count);
    }

    internal static unsafe int gstrncmp(char* s1, char* s2, uint count)
    {
        return wcsncmp(s1, s2, count);
    }

    /// <summary>
    /// Ordinal compare of 16-bit units that returns 1, 0 or -1; offset is the byte distance from s2
    /// to s1, so one pointer p walks both strings in step.
    /// </summary>
    internal static unsafe int gstrcmp(char* s1, char* s2)
    {
        ushort ch1;
        ushort ch2;
        char* p = s2;
        ch1 = *(ushort*)s1;
        ch2 = *(ushort*)s2;
        // The loop runs while s1's unit is not below s2's: a larger unit returns 1, a shared
        // terminator returns 0, and leaving the loop means s1's unit was smaller. "b" against "a"
        // returns 1 at once; "ab" against "ac" advances once and returns -1.
        if (ch1 >= ch2)
        {
            int offset = (int)((uint)s1 - (uint)s2);
            do
            {
                if (ch1 > ch2) return 1;
                if (ch1 == 0) return 0;
                p += 1;
                ch1 = *(ushort*)((byte*)p + offset);
                ch2 = *(ushort*)p;
            } while (ch1 >= ch2);
        }
        return -1;
    }

    internal static unsafe char* gstrchr(char* s1, [MarshalAs(UnmanagedType.U2)] char ch)
    {
        return wcschr(s1, ch);
    }

    /// <summary>
    /// Searches at most count 16-bit units for the low 16 bits of ch and returns a pointer to the
    /// match or null. With count 3 and no match it reads units 0 to 2, and left reaches 0 before a
    /// fourth unit is read.
    /// </summary>
    internal static unsafe void* gmemchr(void* buf, int ch, uint count)
    {
        char* cp;
        uint left = count;
        cp = (char*)buf;
        if (0 < count)
        {
            ushort wc = (ushort)ch;
            while (*cp != wc)
            {
                cp += 1;
                left -= 1;
                if (0 >= left)
                {
                    return null;
                }
            }
            return cp;
        }
        return null;
    }

    // The .NET types of PockToSimpleValueType's t_index, in its order
    static readonly System.Type[] SimpleValueTypes = { typeof(Char), typeof(SByte), typeof(Byte), typeof(Boolean),
        typeof(Int16), typeof(UInt16), typeof(Int32), typeof(UInt32), typeof(Single), typeof(Double),
        typeof(String), typeof(Object), typeof(Enum), typeof(Decimal), typeof(Dec128) };

    // Converts the array p (or its element el, when el >= 0) to the .NET type t: a reference
    // to its object, a simple target (or an array of one) through PockToSimpleValueType,
    // any other array item by item and any other type from the natural value (characters
    // become no numbers)
    internal static unsafe object PockToType(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        object o = null;
        // A by-ref target whose pocket names an object that ByRef.Convert accepts receives that
        // object itself; any other by-ref target is converted as its element type.
        if (t.IsByRef && ByRef.Convert(NSRtoObject(sdyalog, p)) != null) return NSRtoObject(sdyalog, p);
        if (t.IsByRef) t = t.GetElementType();
        while ((p->t & 15) == 9) p = p->arrptr;
        // Kind-9 pockets have already been followed through arrptr to a real value; kinds 15 and 7
        // mark an array.
        bool array = (p->t & 15) == 15 || (p->t & 15) == 7;
        // For one item of a nested array, the item's pocket is converted whole; its pointer
        // follows the rank shape words.
        if (array && el >= 0 && (p->t & 0xF00) == 0x600)
            return PockToType(sdyalog, (Pocket*)((int*)(&p->items[0]))[((p->t >> 4) & 15) + el], -1, t);
        System.Type et = t.IsArray ? t.GetElementType() : t;
        // Enum targets use the Enum slot only when t is not an array, so an enum array falls to
        // the item-by-item path below. A non-array pocket or a type missing from the table gives
        // -1: int[] gives 6, long gives -1.
        int t_index = array ? Array.IndexOf(SimpleValueTypes, et.IsEnum && !t.IsArray ? typeof(Enum) : et) : -1;
        if (t_index >= 0)
        {
            o = PockToSimpleValueType(sdyalog, p, el, t, t_index);
            // The table's result must already be an instance of t, or it counts as no conversion.
            if (!t.IsInstanceOfType(o)) o = null;
        }
        else try
        {
            // An array target whose element type is outside the table is created with the pocket's
            // shape, and each item is converted by a recursive PockToType on its own index.
            if (array && t.IsArray)
            {
                Array a = CreateSimpleArray(p, t);
                FillArray(a, i => PockToType(sdyalog, p, i, et));
                return a;
            }
            // Otherwise the array's natural value is taken through the Object column (t_index 11),
            // or the reference object of a non-array pocket.
            o = array ? PockToSimpleValueType(sdyalog, p, el, typeof(Object), 11) : NSRtoObject(sdyalog, p);
            // A non-array pocket with no object yields null rather than an exception.
            if (!array && o == null) return null;
            // A value not yet of type t goes through Convert.ChangeType; its exceptions, like any
            // others in this block, become null.
            if (!t.IsInstanceOfType(o)) o = o is Char || o is String ? null : Convert.ChangeType(o, t);
        }
        catch (Exception) { o = null; }
        // A null at this point, whether from the table, a refused value or a caught exception,
        // becomes TelsalinNoConversionException naming t.
        if (o == null) throw new TelsalinNoConversionException("Cannot convert to " + t);
        return o;
    }

    // The natural .NET value of p (null for none): a character vector as a String, a scalar as
    // a value of its element type (ArrayElementType's), any other array as an array of that type and rank;
    // a nested one of String when its items are all character vectors, else of Object
    internal static unsafe object PockToObject(sTelsalinInterfaces* sdyalog, Pocket* p)
    {
        // A null pocket has no value.
        if (p == null) return null;
        while ((p->t & 15) == 9) p = p->arrptr;
        int rank = (p->t >> 4) & 15;
        // A non-array pocket yields its referenced object through NSRtoObject.
        if ((p->t & 15) != 15 && (p->t & 15) != 7) return NSRtoObject(sdyalog, p);
        // A nested scalar is unwrapped, and its single item is converted instead.
        if (rank == 0 && (p->t & 0xF00) == 0x600) return PockToObject(sdyalog, (Pocket*)p->items[0]);
        System.Type t = ArrayElementType(typeof(Array), p);
        // A nested array with at least one item starts out as text and stays so while every item
        // is a rank-1 character array; an empty one keeps Object.
        bool text = t == typeof(Object) && Bound(p) > 0;
        for (uint i = 0; text && i < Bound(p); i++)
        {
            // Item pockets are read from the pointer slots after the rank shape words; 0x10 in
            // bits 4–7 is rank 1, and element types 0 and 7 to 9 are the character forms.
            int it = ((Pocket*)(&p->items[rank])[i])->t, et = (it >> 8) & 15;
            text = (it & 0xF0) == 0x10 && (et == 0 || et >= 7 && et <= 9);
        }
        if (text) t = typeof(String);
        // Rank 1 uses MakeArrayType() for a zero-based vector, since MakeArrayType(1) gives a
        // different multi-dimensional type, and a char vector becomes String. A rank-2 double
        // array gives double[,], a text nested vector gives string[], and a scalar keeps t.
        if (rank > 0) t = rank > 1 ? t.MakeArrayType(rank) : t == typeof(Char) ? typeof(String) : t.MakeArrayType();
        // PockToType builds the chosen type, with el -1 for the whole array.
        return PockToType(sdyalog, p, -1, t);
    }

    // The object of a reference pocket (type word 22741, the handle at +8); for an array its
    // natural value (PockToObject), as CanCoerceObject weighs it against a parameter type; null for any other
    internal static unsafe object NSRtoObject(sTelsalinInterfaces* sdyalog, Pocket* p)
    {
        // Only the low 16 bits of the type word are compared with 22741. (p->t & 7) == 7 holds
        // exactly for kinds 7 and 15, the array kinds, and PockToObject sends only non-arrays back
        // here, so the two do not loop.
        return (short)p->t == 22741 ? GetSavedObject((void*)p->items[0]) : (p->t & 7) == 7 ? PockToObject(sdyalog, p) : null;
    }

    /// <summary>
    /// Builds, but does not throw, the no-conversion exception carrying code n.
    /// </summary>
    internal static Exception Error(int n)
    {
        return new TelsalinNoConversionException("Cannot convert (" + n + ")");
    }

    /// <summary>
    /// The decimal-float helpers all go through Dec128; the bool overloads map true to 1 and false
    /// to 0.
    /// </summary>
    internal static decimal DecfToDecimal(apldecf128 d)
    {
        return new Dec128(d).ToDecimal(null);
    }

    internal static decimal DecfToDecimal(bool b)
    {
        return b ? 1m : 0m;
    }

    internal static double DecfToDouble(apldecf128 d)
    {
        return Dec128.ToDouble(new Dec128(d));
    }

    internal static double DecfToDouble(bool b)
    {
        return b ? 1 : 0;
    }

    internal static float DecfToSingle(apldecf128 d)
    {
        return Dec128.ToSingle(new Dec128(d));
    }

    internal static float DecfToSingle(bool b)
    {
        return b ? 1 : 0;
    }

    // The text of a UTF-8 or UTF-16 file with its mark, as a character vector; null if none
    internal static unsafe Pocket* _ReadUnicodeFile(sTelsalinInterfaces* sdyalog, String file, int bytes_to_read)
    {
        // A bytes_to_read of -1 reads everything after the byte-order mark.
        char[] text = ReadUnicodeFileChars(file, bytes_to_read);
        // A file that could not be decoded gives a null pocket, while a marked but empty file
        // gives an empty character vector.
        return text == null ? null : StringToPock(sdyalog, new String(text));
    }
}
