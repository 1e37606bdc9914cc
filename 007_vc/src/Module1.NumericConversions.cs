/*
 * Converts elements of a Pocket block into boxed .NET scalars or arrays of a requested
 * System.Type, by reading the block through raw pointer arithmetic. Every method is named for a
 * source element kind and a target type, and all share one signature (interface pointer, block
 * pointer, element index el, target type t), so callers can pick any of them through the same
 * delegate shape. When t is an array type, most methods build the destination with
 * CreateSimpleArray and pass it to a matching Fill routine, and a few copy one-dimensional data
 * directly. Otherwise they read a single element at index el, mostly from byte 8 plus four bytes
 * per unit of the four-bit field in bits 4 to 7 of the int at byte offset 4 (called field below).
 * Combinations with no conversion, such as every ToString method and the array path of each ToChar
 * method, throw Error(31).
 */
using System;
using System.Runtime.InteropServices;
internal partial class Module1
{
    /// <summary>
    /// An array target is created by CreateSimpleArray and filled by APLINTGFillArrayDecimal. For a
    /// non-negative el the boxed result is a Byte, not a Decimal: either 0 or 1 from nthint, or the
    /// raw byte at the element position. A negative el does not select an element; the whole block
    /// is converted by PockToObject instead.
    /// </summary>
    internal static unsafe Object APLBOOLToDecimal(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            // CreateSimpleArray allocates the destination from the block and t. result already
            // refers to it, so the fill that follows writes into the array that is returned.
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLINTGFillArrayDecimal(sdyalog, p, t, a);
        }
        else if (el >= 0)
        {
            UInt32 type = (uint)(p->t);
            // Only the bits under 0xF00 choose between the nthint read and the direct byte read
            // below. The lower bits of the same word are used later for the offset.
            UInt32 btype = (type & 0xF00);

            if (btype == 0x100)
            {
                byte b;
                // Any nonzero nthint result is narrowed to 1, so this branch only boxes 0 or 1.
                if (0 == nthint(p, (uint)el, 0))
                {
                    b = 0;
                }
                else
                {
                    b = 1;
                }
                result = b;
            }
            else
            {
                // The byte offset is 8 + field*4 + el, because (field * 8) / 2 equals field * 4.
                // For example, field 1 and el 3 read byte 8 + 4 + 3 = 15. One byte is read per
                // element, and el is non-negative on this path.
                result = *((byte*)p + 8 + el + ((((type & 0xF0) >> 4) * sizeof(double)) / 2));
            }
        }
        else
        {
            // A negative el returns the PockToObject conversion of the entire block rather than a
            // single element.
            result = PockToObject(sdyalog, p);
        }

        return result;
    }
    /// <summary>
    /// Takes the same branches as APLBOOLToDecimal, but arrays are filled by
    /// APLBOOLFillArrayDec128. Scalar results are still boxed Bytes, not Dec128 values.
    /// </summary>
    internal static unsafe Object APLBOOLToDec128(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLBOOLFillArrayDec128(sdyalog, p, t, a);
        }
        else if (el >= 0)
        {
            UInt32 type = (uint)(p->t);
            UInt32 btype = (type & 0xF00);

            if (btype == 0x100)
            {
                byte b;
                // The element index goes to nthint unchanged, and a nonzero result becomes 1.
                if (0 == nthint(p, (uint)el, 0))
                {
                    b = 0;
                }
                else
                {
                    b = 1;
                }
                result = b;
            }
            else
            {
                // Reads the byte at 8 + field*4 + el, the same position APLBOOLToDecimal uses.
                result = *((byte*)p + 8 + el + ((((type & 0xF0) >> 4) * sizeof(double)) / 2));
            }
        }
        else
        {
            // A negative el hands the whole block to PockToObject.
            result = PockToObject(sdyalog, p);
        }

        return result;
    }
    /// <summary>
    /// Only scalars are converted; an array target throws Error(31). The signed byte element is
    /// converted to Char, which sign-extends it in the default unchecked context, so a stored -1
    /// becomes U+FFFF.
    /// </summary>
    internal static unsafe Object APLSINTToChar(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            throw Error(31);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // Field counts four-byte units between the fixed 8-byte start and the first element.
            // For example, field 2 and el 5 read byte 8 + 8 + 5 = 21.
            result = (Char)(*((SByte*)p + 8 + delta1 + (((*((int*)p + 1) & 0xF0) >> 4) * sizeof(Int32))));
        }

        return result;
    }
    /// <summary>
    /// Both branches throw Error(31), so this method never returns a value and result is never
    /// assigned.
    /// </summary>
    internal static unsafe Object APLSINTToString(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            throw Error(31);
        }
        else
        {
            throw Error(31);
        }
    }
    /// <summary>
    /// Only scalars are converted; an array target throws Error(31). The Int32 element is cut to
    /// its low 16 bits as a Char, so 0x10041 becomes 'A'.
    /// </summary>
    internal static unsafe Object APLLONGToChar(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            throw Error(31);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // The offset is (field + el) * 4 + 8. For example, field 1 and el 2 read the four
            // bytes starting at byte 20.
            result = (Char)(*(Int32*)(((*((int*)p + 1) >> 4 & 0xF) + delta1) * sizeof(Int32) + (byte*)p + 8));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLINTGFillArraySByte. A scalar reads a 16-bit element and
    /// keeps only its low 8 bits, so 200 becomes -56 while -1 stays -1.
    /// </summary>
    internal static unsafe Object APLINTGToSByte(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLINTGFillArraySByte(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // The offset is field*4 + el*2 + 8. For example, field 1 and el 3 give 4 + 6 + 8 = 18
            // bytes.
            result = (SByte)(*(Int16*)((*((int*)p + 1) >> 4 & 0xF) * sizeof(Int32) + delta1 * sizeof(Int16) + 8 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// Only scalars are converted; an array target throws Error(31). The Int16 element is
    /// sign-extended into Char, so -2 yields U+FFFE.
    /// </summary>
    internal static unsafe Object APLINTGToChar(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            throw Error(31);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // The expression (field*2 + el + 4) * 2 equals 8 + field*4 + el*2, the Int16 position
            // shared by the other INTG readers. For example, field 0 and el 1 give byte 10.
            result = (Char)(*(Int16*)(((*((int*)p + 1) >> 4 & 0xF) * 2 + delta1 + 4) * sizeof(Int16) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// Both branches throw Error(31); no INTG value is ever turned into a string here.
    /// </summary>
    internal static unsafe Object APLINTGToString(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            throw Error(31);
        }
        else
        {
            throw Error(31);
        }
    }
    /// <summary>
    /// An array target is filled by APLLONGFillArraySByte. A scalar keeps the low 8 bits of the
    /// Int32 element, so 384 (0x180) becomes -128.
    /// </summary>
    internal static unsafe Object APLLONGToSByte(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLLONGFillArraySByte(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // The Int32 element sits at (field + el) * 4 + 8, the same position the other LONG
            // scalar readers use.
            result = (SByte)(*(Int32*)(((*((int*)p + 1) >> 4 & 0xF) + delta1) * sizeof(Int32) + (byte*)p + 8));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLLONGFillArrayByte. A scalar keeps the low 8 bits as
    /// unsigned, so -1 gives 255 and 256 gives 0.
    /// </summary>
    internal static unsafe Object APLLONGToByte(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLLONGFillArrayByte(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Byte)(*(Int32*)(((*((int*)p + 1) >> 4 & 0xF) + delta1) * sizeof(Int32) + (byte*)p + 8));
        }

        return result;
    }
    /// <summary>
    /// Rank-1 targets are narrowed in a direct loop over the block, and other ranks go through
    /// APLLONGFillArrayInt16. A scalar keeps the low 16 bits of its Int32 element.
    /// </summary>
    internal static unsafe Object APLLONGToInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            if (a.Rank == 1)
            {
                // Fast lane 1D
                Int32* d = (Int32*)((byte*)p + 8 + ((((*((int*)p + 1) & 0xF0) >> 4) * sizeof(double)) / 2));
                // Each value keeps its low 16 bits, so 70000 becomes 4464. The loop reads a.Length
                // elements, so the block must hold at least as many as CreateSimpleArray
                // allocated. The cast to Int16[] throws InvalidCastException if a is any other
                // array type.
                for (int i = 0; i < a.Length; i++) ((Int16[])a)[i] = (Int16)d[i];
            }
            else
            {
                APLLONGFillArrayInt16(sdyalog, p, t, a);
            }
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // A negative el is clamped to 0 above. The Int32 is read at (field + el) * 4 + 8 and
            // then truncated to 16 bits.
            result = (Int16)(*(Int32*)(((*((int*)p + 1) >> 4 & 0xF) + delta1) * sizeof(Int32) + (byte*)p + 8));
        }

        return result;
    }
    /// <summary>
    /// Rank-1 targets are filled by the direct loop, and other ranks by APLLONGFillArrayUInt16. A
    /// scalar keeps the low 16 bits as unsigned.
    /// </summary>
    internal static unsafe Object APLLONGToUInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            if (a.Rank == 1)
            {
                // Fast lane 1D
                Int32* d = (Int32*)((byte*)p + 8 + ((((*((int*)p + 1) & 0xF0) >> 4) * sizeof(double)) / 2));
                // Each Int32 is narrowed to UInt16 in the default unchecked context, so -1 becomes
                // 65535 and 65537 becomes 1.
                for (int i = 0; i < a.Length; i++) ((UInt16[])a)[i] = (UInt16)d[i];
            }
            else
            {
                APLLONGFillArrayUInt16(sdyalog, p, t, a);
            }
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // Same Int32 position as the other LONG scalar readers; the cast keeps the low 16
            // bits.
            result = (UInt16)(*(Int32*)(((*((int*)p + 1) >> 4 & 0xF) + delta1) * sizeof(Int32) + (byte*)p + 8));
        }

        return result;
    }
    /// <summary>
    /// Both branches throw Error(31), so a LONG block never converts to a string through this
    /// method.
    /// </summary>
    internal static unsafe Object APLLONGToString(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            throw Error(31);
        }
        else
        {
            throw Error(31);
        }
    }
    /// <summary>
    /// Only scalars are converted; an array target throws Error(31). The Double is truncated toward
    /// zero into Char, so 65.9 yields 'A'.
    /// </summary>
    internal static unsafe Object APLDOUBToChar(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            throw Error(31);
        }
        else
        {
            // The expression (el*2 + field + 2) * 4 equals 8 + field*4 + el*8, eight bytes per
            // Double. For example, field 1 and el 2 give byte 28. Here el is used as given,
            // without the clamp to 0 that the integer readers apply.
            result = (Char)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLDOUBFillArraySByte. A scalar Double is truncated toward
    /// zero, so -3.7 gives -3. In an unchecked context, values outside -128..127 produce an
    /// unspecified result.
    /// </summary>
    internal static unsafe Object APLDOUBToSByte(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArraySByte(sdyalog, p, t, a);
        }
        else
        {
            // Same Double position as APLDOUBToChar: 8 + field*4 + el*8.
            result = (SByte)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLDOUBFillArrayByte. A scalar is truncated toward zero, so 2.9
    /// gives 2. Values such as 300.0 or -1.0 produce an unspecified byte in an unchecked context.
    /// </summary>
    internal static unsafe Object APLDOUBToByte(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayByte(sdyalog, p, t, a);
        }
        else
        {
            result = (Byte)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLDOUBFillArrayBoolean. A scalar is true for any value other
    /// than 0.0 or -0.0, and NaN is also true because it compares unequal to 0.
    /// </summary>
    internal static unsafe Object APLDOUBToBoolean(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayBoolean(sdyalog, p, t, a);
        }
        else
        {
            // The element is compared with 0 as a Double, so 0.0001 counts as true.
            result = *(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p) != 0;
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLDOUBFillArrayInt16. A scalar is truncated toward zero, so
    /// 1.5 gives 1 and -1.5 gives -1.
    /// </summary>
    internal static unsafe Object APLDOUBToInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayInt16(sdyalog, p, t, a);
        }
        else
        {
            result = (Int16)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLDOUBFillArrayUInt16. A scalar is truncated toward zero into
    /// UInt16, and negative or too-large values have no defined result in an unchecked context.
    /// </summary>
    internal static unsafe Object APLDOUBToUInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayUInt16(sdyalog, p, t, a);
        }
        else
        {
            result = (UInt16)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLDOUBFillArrayInt32. A scalar is truncated toward zero, so
    /// 12345.99 gives 12345. NaN and values beyond the Int32 range give an unspecified result.
    /// </summary>
    internal static unsafe Object APLDOUBToInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayInt32(sdyalog, p, t, a);
        }
        else
        {
            result = (Int32)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLDOUBFillArrayUInt32. A scalar is truncated toward zero, so
    /// 3.9 gives 3.
    /// </summary>
    internal static unsafe Object APLDOUBToUInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayUInt32(sdyalog, p, t, a);
        }
        else
        {
            result = (UInt32)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// Both branches throw Error(31); there is no Double-to-string path here.
    /// </summary>
    internal static unsafe Object APLDOUBToString(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            throw Error(31);
        }
        else
        {
            throw Error(31);
        }
    }
    /// <summary>
    /// Reads the DECF element as a Double at the same offset as APLDOUBToChar and truncates it to
    /// Char. An array target throws Error(31).
    /// </summary>
    internal static unsafe Object APLDECFToChar(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            throw Error(31);
        }
        else
        {
            // The offset is 8 + field*4 + el*8, with el unclamped.
            result = (Char)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// Array and scalar paths both match APLDOUBToSByte: arrays are filled by
    /// APLDOUBFillArraySByte, and a scalar Double is truncated toward zero into SByte.
    /// </summary>
    internal static unsafe Object APLDECFToSByte(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArraySByte(sdyalog, p, t, a);
        }
        else
        {
            result = (SByte)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// Arrays are filled by APLDOUBFillArrayByte. A scalar Double at 8 + field*4 + el*8 is
    /// truncated toward zero into Byte.
    /// </summary>
    internal static unsafe Object APLDECFToByte(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayByte(sdyalog, p, t, a);
        }
        else
        {
            result = (Byte)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// Arrays are filled by APLDOUBFillArrayBoolean. A scalar is true for any value that is not
    /// zero, NaN included.
    /// </summary>
    internal static unsafe Object APLDECFToBoolean(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayBoolean(sdyalog, p, t, a);
        }
        else
        {
            result = *(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p) != 0;
        }

        return result;
    }
    /// <summary>
    /// Arrays are filled by APLDOUBFillArrayInt16, and scalars are truncated toward zero into
    /// Int16.
    /// </summary>
    internal static unsafe Object APLDECFToInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayInt16(sdyalog, p, t, a);
        }
        else
        {
            result = (Int16)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// Arrays are filled by APLDOUBFillArrayUInt16, and scalars are truncated toward zero into
    /// UInt16.
    /// </summary>
    internal static unsafe Object APLDECFToUInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayUInt16(sdyalog, p, t, a);
        }
        else
        {
            result = (UInt16)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// Arrays are filled by APLDOUBFillArrayInt32, and scalars are truncated toward zero into
    /// Int32.
    /// </summary>
    internal static unsafe Object APLDECFToInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayInt32(sdyalog, p, t, a);
        }
        else
        {
            result = (Int32)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// Arrays are filled by APLDOUBFillArrayUInt32, and scalars are truncated toward zero into
    /// UInt32.
    /// </summary>
    internal static unsafe Object APLDECFToUInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayUInt32(sdyalog, p, t, a);
        }
        else
        {
            result = (UInt32)(*(Double*)((el * 2 + (*((int*)p + 1) >> 4 & 0xF) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// Both branches throw Error(31).
    /// </summary>
    internal static unsafe Object APLDECFToString(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            throw Error(31);
        }
        else
        {
            throw Error(31);
        }
    }
    /// <summary>
    /// Only scalars are converted; an array target throws Error(31). The PNTR readers use their own
    /// layout: an Int32 at field*16 + el*8 + 12 bytes, whose low 16 bits become the Char.
    /// </summary>
    internal static unsafe Object APLPNTRToChar(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            throw Error(31);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // For example, field 1 and el 2 give 1*2*8 + (2*2 + 3)*4 = 16 + 28 = 44 bytes.
            // Elements are 8 bytes apart, and the Int32 read lies 12 bytes past a base of
            // field*16.
            result = (Char)(*(Int32*)((*((int*)p + 1) >> 4 & 0xF) * 2 * sizeof(Double) + (delta1 * 2 + 3) * 4 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLPNTRFillArraySByte. A scalar keeps the low 8 bits of the
    /// Int32 read from the PNTR position.
    /// </summary>
    internal static unsafe Object APLPNTRToSByte(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLPNTRFillArraySByte(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // The offset is field*16 + el*8 + 12, with a negative el clamped to 0 first.
            result = (SByte)(*(Int32*)((*((int*)p + 1) >> 4 & 0xF) * 2 * sizeof(Double) + (delta1 * 2 + 3) * 4 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLPNTRFillArrayByte. A scalar keeps the low 8 bits as
    /// unsigned, so -1 gives 255.
    /// </summary>
    internal static unsafe Object APLPNTRToByte(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLPNTRFillArrayByte(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Byte)(*(Int32*)((*((int*)p + 1) >> 4 & 0xF) * 2 * sizeof(Double) + (delta1 * 2 + 3) * 4 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLPNTRFillArrayBoolean. A scalar is true whenever the Int32 at
    /// the PNTR position is nonzero.
    /// </summary>
    internal static unsafe Object APLPNTRToBoolean(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLPNTRFillArrayBoolean(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = *(Int32*)((*((int*)p + 1) >> 4 & 0xF) * 2 * sizeof(Double) + (delta1 * 2 + 3) * 4 + (byte*)p) != 0;
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLPNTRFillArrayInt16. A scalar keeps the low 16 bits of the
    /// Int32, so 65536 gives 0.
    /// </summary>
    internal static unsafe Object APLPNTRToInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLPNTRFillArrayInt16(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Int16)(*(Int32*)((*((int*)p + 1) >> 4 & 0xF) * 2 * sizeof(Double) + (delta1 * 2 + 3) * 4 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLPNTRFillArrayUInt16. A scalar keeps the low 16 bits as
    /// unsigned, so -1 gives 65535.
    /// </summary>
    internal static unsafe Object APLPNTRToUInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLPNTRFillArrayUInt16(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (UInt16)(*(Int32*)((*((int*)p + 1) >> 4 & 0xF) * 2 * sizeof(Double) + (delta1 * 2 + 3) * 4 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLPNTRFillArrayInt32. A scalar Int32 is boxed unchanged.
    /// </summary>
    internal static unsafe Object APLPNTRToInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLPNTRFillArrayInt32(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = *(Int32*)((*((int*)p + 1) >> 4 & 0xF) * 2 * sizeof(Double) + (delta1 * 2 + 3) * 4 + (byte*)p);
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLPNTRFillArrayUInt32. A scalar reads the same four bytes
    /// through a UInt32 pointer, so a stored -1 comes back as 4294967295.
    /// </summary>
    internal static unsafe Object APLPNTRToUInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLPNTRFillArrayUInt32(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = *(UInt32*)((*((int*)p + 1) >> 4 & 0xF) * 2 * sizeof(Double) + (delta1 * 2 + 3) * 4 + (byte*)p);
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLPNTRFillArraySingle. Converting a scalar Int32 to Single
    /// rounds values above 2^24, so 16777217 becomes 16777216.
    /// </summary>
    internal static unsafe Object APLPNTRToSingle(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLPNTRFillArraySingle(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Single)(*(Int32*)((*((int*)p + 1) >> 4 & 0xF) * 2 * sizeof(Double) + (delta1 * 2 + 3) * 4 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLPNTRFillArrayDouble. Every Int32 is exactly representable as
    /// a Double, so scalars lose nothing.
    /// </summary>
    internal static unsafe Object APLPNTRToDouble(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLPNTRFillArrayDouble(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Double)(*(Int32*)((*((int*)p + 1) >> 4 & 0xF) * 2 * sizeof(Double) + (delta1 * 2 + 3) * 4 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLPNTRFillArrayEnum. For a scalar, Enum.ToObject boxes the
    /// Int32 as an instance of the enum type t, even when no named member has that value.
    /// </summary>
    internal static unsafe Object APLPNTRToEnum(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLPNTRFillArrayEnum(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // Here t must be an enum type, because Enum.ToObject throws ArgumentException
            // otherwise.
            result = Enum.ToObject(t, *(Int32*)((*((int*)p + 1) >> 4 & 0xF) * 2 * sizeof(Double) + (delta1 * 2 + 3) * 4 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLPNTRFillArrayDecimal. A scalar Int32 converts to Decimal
    /// exactly.
    /// </summary>
    internal static unsafe Object APLPNTRToDecimal(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLPNTRFillArrayDecimal(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Decimal)(*(Int32*)((*((int*)p + 1) >> 4 & 0xF) * 2 * sizeof(Double) + (delta1 * 2 + 3) * 4 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLPNTRFillArrayDec128. A scalar is widened to double before
    /// construction, which is exact for every Int32.
    /// </summary>
    internal static unsafe Object APLPNTRToDec128(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLPNTRFillArrayDec128(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // The Int32 at the PNTR position is cast to double and passed to the Telsalin.Dec128
            // constructor.
            result = (new Telsalin.Dec128((double)*(Int32*)((*((int*)p + 1) >> 4 & 0xF) * 2 * sizeof(Double) + (delta1 * 2 + 3) * 4 + (byte*)p)));
        }

        return result;
    }
    /// <summary>
    /// Generic BOOL reader. Arrays are filled by APLBOOLFillArrayBoolean, a non-negative el boxes a
    /// Byte, and a negative el returns PockToObject of the whole block.
    /// </summary>
    internal static unsafe Object APLBOOLToObject(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLBOOLFillArrayBoolean(sdyalog, p, t, a);
        }
        else if (el >= 0)
        {
            UInt32 type = (uint)(p->t);
            UInt32 btype = (type & 0xF00);

            if (btype == 0x100)
            {
                byte b;
                // Any nonzero nthint result becomes 1, so the boxed Byte on this branch is 0 or 1.
                if (0 == nthint(p, (uint)el, 0))
                {
                    b = 0;
                }
                else
                {
                    b = 1;
                }
                result = b;
            }
            else
            {
                // Reads the single byte at 8 + field*4 + el; the raw byte value is boxed as it
                // stands.
                result = *((byte*)p + 8 + el + ((((type & 0xF0) >> 4) * sizeof(double)) / 2));
            }
        }
        else
        {
            result = PockToObject(sdyalog, p);
        }

        return result;
    }
    /// <summary>
    /// Generic SINT reader. Arrays are filled by APLSINTFillArrayInt16, and scalars are boxed as
    /// Int16 whichever branch reads them.
    /// </summary>
    internal static unsafe Object APLSINTToObject(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLSINTFillArrayInt16(sdyalog, p, t, a);
        }
        else if (el >= 0)
        {
            UInt32 type = (uint)(p->t);
            UInt32 btype = (type & 0xF00);

            if (btype == 0x100)
            {
                Int16 b;
                // The nthint branch boxes Int16 0 or 1, matching the boxed type of the direct
                // branch.
                if (0 == nthint(p, (uint)el, 0))
                {
                    b = 0;
                }
                else
                {
                    b = 1;
                }
                result = b;
            }
            else
            {
                // One signed byte at 8 + field*4 + el is sign-extended into Int16, so 0xFF gives
                // -1.
                result = (Int16)(*((sbyte*)p + 8 + el + ((((type & 0xF0) >> 4) * sizeof(double)) / 2)));
            }
        }
        else
        {
            // A negative el returns the whole block through PockToObject.
            result = PockToObject(sdyalog, p);
        }

        return result;
    }
    /// <summary>
    /// Generic INTG reader. Arrays are filled by APLINTGFillArrayInt16, and a scalar is boxed as
    /// Int16 from either nthint (0 or 1) or the stored element.
    /// </summary>
    internal static unsafe Object APLINTGToObject(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLINTGFillArrayInt16(sdyalog, p, t, a);
        }
        else if (el >= 0)
        {
            UInt32 type = (uint)(p->t);
            UInt32 btype = (type & 0xF00);

            if (btype == 0x100)
            {
                Int16 b;
                if (0 == nthint(p, (uint)el, 0))
                {
                    b = 0;
                }
                else
                {
                    b = 1;
                }
                result = b;
            }
            else
            {
                // The Int16 sits at 8 + el*2 + field*4. For example, field 2 and el 3 read byte 8
                // + 6 + 8 = 22.
                result = *(Int16*)((byte*)p + 8 + (el * sizeof(Int16)) + ((((type & 0xF0) >> 4) * sizeof(double)) / 2));
            }
        }
        else
        {
            result = PockToObject(sdyalog, p);
        }

        return result;
    }
    /// <summary>
    /// Generic LONG reader. Arrays are filled by APLLONGFillArrayInt32, and a scalar is boxed as
    /// Int32 from either nthint (0 or 1) or the stored element.
    /// </summary>
    internal static unsafe Object APLLONGToObject(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLLONGFillArrayInt32(sdyalog, p, t, a);
        }
        else if (el >= 0)
        {
            UInt32 type = (uint)(p->t);
            UInt32 btype = (type & 0xF00);

            if (btype == 0x100)
            {
                Int32 b;
                if (0 == nthint(p, (uint)el, 0))
                {
                    b = 0;
                }
                else
                {
                    b = 1;
                }
                result = b;
            }
            else
            {
                // The offset is (field + el) * 4 + 8, here with field taken from p->t. For
                // example, field 1 and el 0 read byte 12.
                result = *(Int32*)((((type & 0xF0) >> 4) + el) * sizeof(Int32) + (byte*)p + 8);
            }
        }
        else
        {
            result = PockToObject(sdyalog, p);
        }

        return result;
    }
    /// <summary>
    /// Generic DOUB reader. Arrays are filled by APLDOUBFillArrayDouble, and a scalar is boxed as
    /// Double on both branches.
    /// </summary>
    internal static unsafe Object APLDOUBToObject(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayDouble(sdyalog, p, t, a);
        }
        else if (el >= 0)
        {
            UInt32 type = (uint)(p->t);
            UInt32 btype = (type & 0xF00);

            if (btype == 0x100)
            {
                Int32 b;
                if (0 == nthint(p, (uint)el, 0))
                {
                    b = 0;
                }
                else
                {
                    b = 1;
                }
                // The 0 or 1 from nthint is boxed as a Double, so callers get the same boxed type
                // as from the direct read.
                result = (Double)b;
            }
            else
            {
                // The expression (el*2 + field + 2) * 4 equals 8 + field*4 + el*8. For example,
                // field 0 and el 1 read byte 16.
                result = *(Double*)(((el * 2 + ((type & 0xF0) >> 4)) + 2) * sizeof(Int32) + (byte*)p);
            }
        }
        else
        {
            result = PockToObject(sdyalog, p);
        }

        return result;
    }
    /// <summary>
    /// Array targets skip CreateSimpleArray and are built by APLSINTPockToBoolArray from the block
    /// alone, so t does not shape them. A negative el for a scalar is clamped to 0 instead of
    /// falling back to PockToObject.
    /// </summary>
    internal static unsafe Object APLSINTToBoolean(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            result = APLSINTPockToBoolArray(sdyalog, p);
        }
        else
        {
            int deltael = (el <= 0 ? 0 : el);

            UInt32 type = (uint)(p->t);
            UInt32 btype = (type & 0xF00);

            if (btype == 0x100)
            {
                byte b;
                if (0 == nthint(p, (uint)deltael, 0))
                {
                    b = 0;
                }
                else
                {
                    b = 1;
                }
                // b is already 0 or 1; the comparison turns it into a boxed Boolean.
                result = b != 0;
            }
            else
            {
                // Any nonzero signed byte at 8 + field*4 + el is true.
                result = 0 != *((SByte*)p + 8 + deltael + ((((type & 0xF0) >> 4) * sizeof(double)) / 2));
            }
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLSINTFillArraySByte. A scalar SByte is boxed unchanged.
    /// </summary>
    internal static unsafe Object APLSINTToSByte(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLSINTFillArraySByte(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // The offset is field*4 + el + 8. For example, field 0 and el 4 read byte 12.
            result = *(SByte*)((*((int*)p + 1) >> 4 & 0xF) * sizeof(Int32) + delta1 + 8 + (byte*)p);
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLSINTFillArrayByte. A scalar signed byte is reinterpreted as
    /// unsigned, so -1 gives 255.
    /// </summary>
    internal static unsafe Object APLSINTToByte(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLSINTFillArrayByte(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Byte)(*(SByte*)((*((int*)p + 1) >> 4 & 0xF) * sizeof(Int32) + delta1 + 8 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLSINTFillArrayInt16. A scalar is sign-extended, so -5 stays
    /// -5.
    /// </summary>
    internal static unsafe Object APLSINTToInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLSINTFillArrayInt16(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Int16)(*(SByte*)((*((int*)p + 1) >> 4 & 0xF) * sizeof(Int32) + delta1 + 8 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLSINTFillArrayUInt16. The scalar byte is read through a Byte
    /// pointer, so it is zero-extended: 0xFF gives 255, not 65535.
    /// </summary>
    internal static unsafe Object APLSINTToUInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLSINTFillArrayUInt16(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (UInt16)(*(Byte*)((*((int*)p + 1) >> 4 & 0xF) * sizeof(Int32) + delta1 + 8 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLSINTFillArrayInt32. A scalar is sign-extended from its
    /// signed byte, so 0x80 gives -128.
    /// </summary>
    internal static unsafe Object APLSINTToInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLSINTFillArrayInt32(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Int32)(*(SByte*)((*((int*)p + 1) >> 4 & 0xF) * sizeof(Int32) + delta1 + 8 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLSINTFillArrayUInt32. The scalar byte is zero-extended
    /// through a Byte pointer, so 0xFF gives 255.
    /// </summary>
    internal static unsafe Object APLSINTToUInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLSINTFillArrayUInt32(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (UInt32)(*(Byte*)((*((int*)p + 1) >> 4 & 0xF) * sizeof(Int32) + delta1 + 8 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLSINTFillArrayDouble. A scalar signed byte converts to Double
    /// exactly.
    /// </summary>
    internal static unsafe Object APLSINTToDouble(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLSINTFillArrayDouble(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Double)(*(SByte*)((*((int*)p + 1) >> 4 & 0xF) * sizeof(Int32) + delta1 + 8 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLSINTFillArraySingle. A scalar signed byte converts to Single
    /// exactly.
    /// </summary>
    internal static unsafe Object APLSINTToSingle(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLSINTFillArraySingle(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Single)(*(SByte*)((*((int*)p + 1) >> 4 & 0xF) * sizeof(Int32) + delta1 + 8 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLSINTFillArrayDecimal. A scalar signed byte converts to
    /// Decimal exactly.
    /// </summary>
    internal static unsafe Object APLSINTToDecimal(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLSINTFillArrayDecimal(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Decimal)(*(SByte*)((*((int*)p + 1) >> 4 & 0xF) * sizeof(Int32) + delta1 + 8 + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLSINTFillArrayDec128. For a scalar, the signed byte is
    /// widened to Int32 before it is passed to the Dec128 constructor.
    /// </summary>
    internal static unsafe Object APLSINTToDec128(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLSINTFillArrayDec128(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (new Telsalin.Dec128((Int32)(*(SByte*)((*((int*)p + 1) >> 4 & 0xF) * sizeof(Int32) + delta1 + 8 + (byte*)p))));
        }

        return result;
    }
    /// <summary>
    /// Array targets come from APLINTGPockToBoolArray, which takes only the block. For a scalar, a
    /// negative el is clamped to 0, and either nthint or the stored Int16 decides the Boolean.
    /// </summary>
    internal static unsafe Object APLINTGToBoolean(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            result = APLINTGPockToBoolArray(sdyalog, p);
        }
        else
        {
            int deltael = (el <= 0 ? 0 : el);

            UInt32 type = (uint)(p->t);
            UInt32 btype = (type & 0xF00);

            if (btype == 0x100)
            {
                byte b;
                // The clamped index goes to nthint, so a negative el tests the first element.
                if (0 == nthint(p, (uint)deltael, 0))
                {
                    b = 0;
                }
                else
                {
                    b = 1;
                }
                result = b != 0;
            }
            else
            {
                // The expression (field*2 + el + 4) * 2 equals 8 + field*4 + el*2. Any nonzero
                // Int16 there is true.
                result = 0 != *(Int16*)((((type & 0xF0) >> 4) * 2 + deltael + 4) * sizeof(Int16) + (byte*)p);
            }
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLINTGFillArrayByte. A scalar keeps the low 8 bits of the
    /// Int16, so 300 gives 44 and -1 gives 255.
    /// </summary>
    internal static unsafe Object APLINTGToByte(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLINTGFillArrayByte(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Byte)(*(Int16*)(((*((int*)p + 1) >> 4 & 0xF) * 2 + delta1 + 4) * sizeof(Int16) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// Rank-1 targets are copied directly, and other ranks go through APLINTGFillArrayInt16. A
    /// scalar Int16 is boxed unchanged.
    /// </summary>
    internal static unsafe Object APLINTGToInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            // Marshal.Copy moves a.Length Int16 values in one call, starting at 8 + field*4 bytes,
            // so the block must hold at least that many elements.
            if (a.Rank == 1)
            {
                // Fast lane 1D
                System.Runtime.InteropServices.Marshal.Copy((IntPtr)((byte*)p + 8 + (((*((int*)p + 1) >> 4 & 0xF)) * sizeof(Int32))), (Int16[])a, 0, a.Length);
            }
            else
            {
                APLINTGFillArrayInt16(sdyalog, p, t, a);
            }
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // Same Int16 position as the other INTG scalar readers; a negative el reads element 0.
            result = *(Int16*)(((*((int*)p + 1) >> 4 & 0xF) * 2 + delta1 + 4) * sizeof(Int16) + (byte*)p);
        }

        return result;
    }
    /// <summary>
    /// Rank-1 targets take the Marshal.Copy lane, and other ranks go through
    /// APLINTGFillArrayUInt16. A scalar Int16 is reinterpreted as UInt16.
    /// </summary>
    internal static unsafe Object APLINTGToUInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            if (a.Rank == 1)
            {
                // Fast lane 1D
                System.Runtime.InteropServices.Marshal.Copy((IntPtr)((byte*)p + 8 + (((*((int*)p + 1) >> 4 & 0xF)) * sizeof(Int32))), (Int16[])a, 0, a.Length);
            }
            else
            {
                APLINTGFillArrayUInt16(sdyalog, p, t, a);
            }
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // In the default unchecked context the cast wraps, so a stored -1 becomes 65535.
            result = (UInt16)(*(Int16*)(((*((int*)p + 1) >> 4 & 0xF) * 2 + delta1 + 4) * sizeof(Int16) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLINTGFillArrayInt32. A scalar Int16 is sign-extended, so -1
    /// stays -1.
    /// </summary>
    internal static unsafe Object APLINTGToInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLINTGFillArrayInt32(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Int32)(*(Int16*)(((*((int*)p + 1) >> 4 & 0xF) * 2 + delta1 + 4) * sizeof(Int16) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLINTGFillArrayUInt32. The scalar is read through a UInt16
    /// pointer, so it is zero-extended: a stored -1 gives 65535, not 4294967295.
    /// </summary>
    internal static unsafe Object APLINTGToUInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLINTGFillArrayUInt32(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (UInt32)(*(UInt16*)(((*((int*)p + 1) >> 4 & 0xF) * 2 + delta1 + 4) * sizeof(Int16) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLINTGFillArrayDouble. A scalar Int16 converts to Double
    /// exactly.
    /// </summary>
    internal static unsafe Object APLINTGToDouble(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLINTGFillArrayDouble(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Double)(*(Int16*)(((*((int*)p + 1) >> 4 & 0xF) * 2 + delta1 + 4) * sizeof(Int16) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLINTGFillArraySingle. A scalar Int16 converts to Single
    /// exactly.
    /// </summary>
    internal static unsafe Object APLINTGToSingle(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLINTGFillArraySingle(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Single)(*(Int16*)(((*((int*)p + 1) >> 4 & 0xF) * 2 + delta1 + 4) * sizeof(Int16) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLINTGFillArrayDecimal. A scalar Int16 converts to Decimal
    /// exactly.
    /// </summary>
    internal static unsafe Object APLINTGToDecimal(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLINTGFillArrayDecimal(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Decimal)(*(Int16*)(((*((int*)p + 1) >> 4 & 0xF) * 2 + delta1 + 4) * sizeof(Int16) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLINTGFillArrayDec128. For a scalar, the Int16 is widened to
    /// Int32 before Dec128 is constructed.
    /// </summary>
    internal static unsafe Object APLINTGToDec128(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLINTGFillArrayDec128(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (new Telsalin.Dec128((Int32)(*(Int16*)(((*((int*)p + 1) >> 4 & 0xF) * 2 + delta1 + 4) * sizeof(Int16) + (byte*)p))));
        }

        return result;
    }
    /// <summary>
    /// Array targets come from APLLONGPockToBoolArray, which takes only the block. A scalar with a
    /// negative el is clamped to 0.
    /// </summary>
    internal static unsafe Object APLLONGToBoolean(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            result = APLLONGPockToBoolArray(sdyalog, p);
        }
        else
        {
            int deltael = (el <= 0 ? 0 : el);

            UInt32 type = (uint)(p->t);
            UInt32 btype = (type & 0xF00);

            if (btype == 0x100)
            {
                byte b;
                // The nthint branch yields 0 or 1, and the comparison below turns it into a
                // Boolean.
                if (0 == nthint(p, (uint)deltael, 0))
                {
                    b = 0;
                }
                else
                {
                    b = 1;
                }
                result = b != 0;
            }
            else
            {
                // Any nonzero Int32 at (field + el) * 4 + 8 is true.
                result = 0 != *(Int32*)((((type & 0xF0) >> 4) + deltael) * sizeof(Int32) + (byte*)p + 8);
            }
        }

        return result;
    }
    /// <summary>
    /// Rank-1 targets are copied directly, other ranks through APLLONGFillArrayInt32. A scalar
    /// Int32 is boxed unchanged.
    /// </summary>
    internal static unsafe Object APLLONGToInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            // Marshal.Copy copies a.Length Int32 values from 8 + field*4 bytes. The cast to
            // Int32[] requires CreateSimpleArray to have produced that element type.
            if (a.Rank == 1)
            {
                // Fast lane 1D
                System.Runtime.InteropServices.Marshal.Copy((IntPtr)((byte*)p + 8 + (((*((int*)p + 1) >> 4 & 0xF)) * sizeof(Int32))), (Int32[])a, 0, a.Length);
            }
            else
            {
                APLLONGFillArrayInt32(sdyalog, p, t, a);
            }
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            // A negative el is clamped to 0, and the element is read at (field + el) * 4 + 8.
            result = *(Int32*)(((*((int*)p + 1) >> 4 & 0xF) + delta1) * sizeof(Int32) + (byte*)p + 8);
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLLONGFillArrayUInt32. A scalar reads the same four bytes
    /// through a UInt32 pointer, so -2 comes back as 4294967294.
    /// </summary>
    internal static unsafe Object APLLONGToUInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLLONGFillArrayUInt32(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = *(UInt32*)(((*((int*)p + 1) >> 4 & 0xF) + delta1) * sizeof(Int32) + (byte*)p + 8);
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLLONGFillArrayDouble. A scalar Int32 converts to Double
    /// exactly.
    /// </summary>
    internal static unsafe Object APLLONGToDouble(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLLONGFillArrayDouble(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Double)(*(Int32*)(((*((int*)p + 1) >> 4 & 0xF) + delta1) * sizeof(Int32) + (byte*)p + 8));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLLONGFillArraySingle. A scalar rounds beyond 2^24, so
    /// 16777217 becomes 16777216.
    /// </summary>
    internal static unsafe Object APLLONGToSingle(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLLONGFillArraySingle(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Single)(*(Int32*)(((*((int*)p + 1) >> 4 & 0xF) + delta1) * sizeof(Int32) + (byte*)p + 8));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLLONGFillArrayDecimal. A scalar Int32 converts to Decimal
    /// exactly.
    /// </summary>
    internal static unsafe Object APLLONGToDecimal(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLLONGFillArrayDecimal(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (Decimal)(*(Int32*)(((*((int*)p + 1) >> 4 & 0xF) + delta1) * sizeof(Int32) + (byte*)p + 8));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLLONGFillArrayDec128. For a scalar, the Int32 is passed to
    /// the Dec128 constructor as it is.
    /// </summary>
    internal static unsafe Object APLLONGToDec128(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLLONGFillArrayDec128(sdyalog, p, t, a);
        }
        else
        {
            /* Unrolled code for Simple Scalar Numeric */
            int delta1 = (el <= 0 ? 0 : el);
            result = (new Telsalin.Dec128((Int32)(*(Int32*)(((*((int*)p + 1) >> 4 & 0xF) + delta1) * sizeof(Int32) + (byte*)p + 8))));
        }

        return result;
    }
    /// <summary>
    /// Rank-1 targets are copied straight from the block, and other ranks go through
    /// APLDOUBFillArrayDouble. A scalar Double is boxed unchanged.
    /// </summary>
    internal static unsafe Object APLDOUBToDouble(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            // Marshal.Copy copies a.Length doubles from 8 + field*4 bytes, where (field * 8) / 2
            // is field * 4.
            if (a.Rank == 1)
            {
                // Fast lane 1D
                System.Runtime.InteropServices.Marshal.Copy((IntPtr)((byte*)p + 8 + ((((*((int*)p + 1) & 0xF0) >> 4) * sizeof(double)) / 2)), (Double[])a, 0, a.Length);
            }
            else
            {
                APLDOUBFillArrayDouble(sdyalog, p, t, a);
            }
        }
        else
        {
            // Unlike the other DOUB scalar readers, this one clamps a negative el to 0 before
            // computing the offset.
            int delta1 = (el <= 0 ? 0 : el);
            // For example, field 1 and el 3 give (6 + 1 + 2) * 4 = 36 bytes, that is 8 + 4 + 24.
            result = *(Double*)(((delta1 * 2 + (*((int*)p + 1) >> 4 & 0xF)) + 2) * sizeof(Int32) + (byte*)p);
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLDOUBFillArraySingle. A scalar rounds to the nearest Single,
    /// and values beyond the Single range become infinity.
    /// </summary>
    internal static unsafe Object APLDOUBToSingle(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArraySingle(sdyalog, p, t, a);
        }
        else
        {
            int delta1 = (el <= 0 ? 0 : el);
            // Same clamped Double position as APLDOUBToDouble.
            result = (Single)(*(Double*)(((delta1 * 2 + (*((int*)p + 1) >> 4 & 0xF)) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }
    /// <summary>
    /// An array target is filled by APLDOUBFillArrayDecimal. Converting a scalar throws
    /// OverflowException for NaN, infinity, or magnitudes beyond the Decimal range.
    /// </summary>
    internal static unsafe Object APLDOUBToDecimal(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        Object result;

        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            result = a;
            APLDOUBFillArrayDecimal(sdyalog, p, t, a);
        }
        else
        {
            int delta1 = (el <= 0 ? 0 : el);
            // The Double at 8 + field*4 + el*8 is converted after el is clamped to 0.
            result = (Decimal)(*(Double*)(((delta1 * 2 + (*((int*)p + 1) >> 4 & 0xF)) + 2) * sizeof(Int32) + (byte*)p));
        }

        return result;
    }

    /// <summary>
    /// Arrays are filled by APLBOOLFillArrayBoolean. The scalar path always goes through nthint
    /// with a negative el clamped to 0, and it has no 0xF00 test and no PockToObject fallback.
    /// </summary>
    internal static unsafe Object APLBOOLToBoolean(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            APLBOOLFillArrayBoolean(sdyalog, p, t, a);
            return a;
        }
        // A nonzero nthint result becomes true; the Boolean is boxed straight from the comparison.
        return 0 != nthint(p, (uint)(el <= 0 ? 0 : el), 0);
    }

    /// <summary>
    /// Arrays are filled through APLINTGFillArrayInt16. A scalar casts the nthint result to Int16
    /// directly, without the narrowing to 0 or 1 used by the older-style BOOL readers above.
    /// </summary>
    internal static unsafe Object APLBOOLToInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            APLINTGFillArrayInt16(sdyalog, p, t, a);
            return a;
        }
        // A negative el reads element 0 through nthint.
        return (Int16)nthint(p, (uint)(el <= 0 ? 0 : el), 0);
    }

    /// <summary>
    /// Arrays are filled through APLINTGFillArrayUInt16. A scalar casts nthint's result straight to
    /// UInt16.
    /// </summary>
    internal static unsafe Object APLBOOLToUInt16(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            APLINTGFillArrayUInt16(sdyalog, p, t, a);
            return a;
        }
        // The clamped index is passed as uint, which is safe because it is never negative at that
        // point.
        return (UInt16)nthint(p, (uint)(el <= 0 ? 0 : el), 0);
    }

    /// <summary>
    /// Arrays are filled through APLLONGFillArrayInt32. A scalar casts nthint's result to Int32.
    /// </summary>
    internal static unsafe Object APLBOOLToInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            APLLONGFillArrayInt32(sdyalog, p, t, a);
            return a;
        }
        return (Int32)nthint(p, (uint)(el <= 0 ? 0 : el), 0);
    }

    /// <summary>
    /// Arrays are filled through APLLONGFillArrayUInt32. A scalar casts nthint's result to UInt32.
    /// </summary>
    internal static unsafe Object APLBOOLToUInt32(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            APLLONGFillArrayUInt32(sdyalog, p, t, a);
            return a;
        }
        return (UInt32)nthint(p, (uint)(el <= 0 ? 0 : el), 0);
    }

    /// <summary>
    /// Arrays are filled through APLDOUBFillArraySingle. A scalar converts nthint's result to
    /// Single.
    /// </summary>
    internal static unsafe Object APLBOOLToSingle(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            APLDOUBFillArraySingle(sdyalog, p, t, a);
            return a;
        }
        return (Single)nthint(p, (uint)(el <= 0 ? 0 : el), 0);
    }

    /// <summary>
    /// Arrays are filled through APLDOUBFillArrayDouble. A scalar converts nthint's result to
    /// Double, so 1 becomes 1.0.
    /// </summary>
    internal static unsafe Object APLBOOLToDouble(sTelsalinInterfaces* sdyalog, Pocket* p, int el, System.Type t)
    {
        if (t.IsArray)
        {
            Array a = CreateSimpleArray(p, t);
            APLDOUBFillArrayDouble(sdyalog, p, t, a);
            return a;
        }
        // Same clamped index as the other BOOL scalar readers, so a negative el returns element 0
        // as a Double.
        return (Double)nthint(p, (uint)(el <= 0 ? 0 : el), 0);
    }
}
