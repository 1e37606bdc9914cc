/*
 * Converts interpreter arrays held in Pocket blocks into .NET values: typed multi-dimensional
 * arrays, strings and chars. The routines here that read p directly use one layout. The int at p+4
 * holds the rank in bits 4–7 and an element type code in bits 8–11. The shape follows at p+8 as
 * one int per axis, and element data starts right after it, at p+8+4×rank. The fill routines walk
 * the target array in row-major order, send nested elements (type code 6) back through PockToType
 * and convert simple ones directly; the ToString, ToChar and ToObject routines choose a
 * whole-block, single-element or first-element result from the requested type t and the index el.
 */
using Telsalin;

internal partial class Module1
{
    /// <summary>
    /// Fills a decimal target array from p element by element, keeping the multi-axis index ii in
    /// step with the flat counter i so that SetValue receives one index per axis.
    /// </summary>
    unsafe internal static void APLDOUBFillArrayDecimal(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr) 
    { 
            // Data starts after the 8-byte prefix and one int per axis: for a rank-2 block the
            // address is p+8+8, that is p+16.
            double *pArray = (double*) ( ((( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15 ) * 4 + (int) ( (byte*)p + 4 )) + 4 ) ;
            // Size is the number of elements the loop visits; when it is 0 the loop body never
            // runs and arrayPtr is left untouched.
            uint Size = Bound(p);
            int n = (( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15);
            int[] ii = new int[n];
            int[] bounds = new int[n];
            uint flag = *((uint*) ( (byte*)p + 4 ) );
            for(int j=0;j<n;j++){
                // bounds[j] is the length of axis j, read from the shape that starts at p+8; the
                // carry step below compares against these values.
                bounds[j]=((int*) ( (int) ( (byte*)p + 4 ) + 4 ) )[j];
            }
            decimal v;
            double d;
            uint i;
            for (i=0;i!=Size;){
                // The type code is taken from the header word again at each element and selects
                // how element i is read.
                flag = (uint)(*(int*) ( (byte*)p + 4 ) );
                if (((flag >> 8 & 15)) == 6) {
                    // Type 6 marks nested items: the i-th int of the data area is the address of
                    // another Pocket, converted by PockToType to the element type that
                    // ArrayElementType gives for t, with el -1. pArray is not advanced here; the
                    // item is found by i alone.
                    arrayPtr.SetValue(PockToType(sdyalog, (Pocket*) ( *(int*) ( (int)(((( flag >> 4 & 15)+i)*4)) + (int) ( (byte*)p + 4 ) + 4 ) ), -1, ArrayElementType(t, p)), ii);
                } else if (((flag >> 8 & 15)) == 1) {
                    // Type 1 items are read with nthint and folded to 1 or 0, so any nonzero value
                    // stores 1m.
                    v = (0 != nthint(p, i, 0) ? 1 : 0);
                    arrayPtr.SetValue(v,ii);
                } else { 
                    // Any other type code reads the data area as consecutive doubles; pArray moves
                    // one double for each element read this way.
                    d = *pArray;
                    // The explicit double-to-decimal cast throws OverflowException for NaN,
                    // infinities and magnitudes beyond the decimal range, which ends the fill at
                    // that element.
                    v = (decimal)d;
                    pArray++;
                    arrayPtr.SetValue(v,ii);
                }
                // The index moves only between elements; after the last one an increment would
                // carry out of axis 0 into ii[-1].
                if (i < Size-1)
                {
                    // Odometer step: bump the last axis, then carry leftwards. With bounds {2,3},
                    // ii runs {0,0}, {0,1}, {0,2}; then ii[1] reaches 3, is reset to 0 and ii[0]
                    // becomes 1, giving {1,0}.
                    ii[n-1]++;
                    int k;
                    for(k=n-1;k>=0;k--)
                    {
                        if (ii[k]>=bounds[k]){
                            ii[k-1]++;
                            ii[k]=0;
                        }
                    }
                }
                i++;
            }
    }

    /// <summary>
    /// Same walk and header reading as APLDOUBFillArrayDecimal, but each simple value becomes a
    /// Dec128 instead of a System.Decimal.
    /// </summary>
    unsafe internal static void APLDOUBFillArrayDec128(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr) 
    { 
            double *pArray = (double*) ( ((( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15 ) * 4 + (int) ( (byte*)p + 4 )) + 4 ) ;
            uint Size = Bound(p);
            int n = (( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15);
            int[] ii = new int[n];
            int[] bounds = new int[n];
            uint flag = *((uint*) ( (byte*)p + 4 ) );
            for(int j=0;j<n;j++){
                bounds[j]=((int*) ( (int) ( (byte*)p + 4 ) + 4 ) )[j];
            }
            Dec128 v;
            double d;
            uint i;
            for (i=0;i!=Size;){
                flag = (uint)(*(int*) ( (byte*)p + 4 ) );
                if (((flag >> 8 & 15)) == 6) {
                    arrayPtr.SetValue(PockToType(sdyalog, (Pocket*) ( *(int*) ( (int)(((( flag >> 4 & 15)+i)*4)) + (int) ( (byte*)p + 4 ) + 4 ) ), -1, ArrayElementType(t, p)), ii);
                } else if (((flag >> 8 & 15)) == 1) {
                    // The 0 or 1 from the nthint test goes to the Dec128 constructor that takes
                    // this integer.
                    v = new Dec128(0 != nthint(p, i, 0) ? 1 : 0);
                    arrayPtr.SetValue(v,ii);
                } else { 
                    d = *pArray;
                    // The double is handed to the Dec128 constructor as read; no System.Decimal
                    // cast is involved here.
                    v = new Dec128(d);
                    pArray++;
                    arrayPtr.SetValue(v,ii);
                }
                if (i < Size-1)
                {
                    ii[n-1]++;
                    int k;
                    for(k=n-1;k>=0;k--)
                    {
                        if (ii[k]>=bounds[k]){
                            ii[k-1]++;
                            ii[k]=0;
                        }
                    }
                }
                i++;
            }
    }

    unsafe internal static void APLDECFFillArrayDec128(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr) 
    { 
            // The data area is read as apldecf128 values, one per simple element, instead of
            // doubles; header layout and index walk are unchanged.
            apldecf128 *pArray = (apldecf128*) ( ((( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15 ) * 4 + (int) ( (byte*)p + 4 )) + 4 ) ;
            uint Size = Bound(p);
            int n = (( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15);
            int[] ii = new int[n];
            int[] bounds = new int[n];
            uint flag = *((uint*) ( (byte*)p + 4 ) );
            for(int j=0;j<n;j++){
                bounds[j]=((int*) ( (int) ( (byte*)p + 4 ) + 4 ) )[j];
            }
            Dec128 v;
            uint i;
            for (i=0;i!=Size;){
                flag = (uint)(*(int*) ( (byte*)p + 4 ) );
                if (((flag >> 8 & 15)) == 6) {
                    arrayPtr.SetValue(PockToType(sdyalog, (Pocket*) ( *(int*) ( (int)(((( flag >> 4 & 15)+i)*4)) + (int) ( (byte*)p + 4 ) + 4 ) ), -1, ArrayElementType(t, p)), ii);
                } else if (((flag >> 8 & 15)) == 1) {
                    v = new Dec128(0 != nthint(p, i, 0) ? 1 : 0);
                    arrayPtr.SetValue(v,ii);
                } else { 
                    // Each apldecf128 goes straight to the Dec128 constructor for that type, then
                    // pArray moves by one apldecf128.
                    v = new Dec128(*pArray);
                    pArray++;
                    arrayPtr.SetValue(v,ii);
                }
                if (i < Size-1)
                {
                    ii[n-1]++;
                    int k;
                    for(k=n-1;k>=0;k--)
                    {
                        if (ii[k]>=bounds[k]){
                            ii[k-1]++;
                            ii[k]=0;
                        }
                    }
                }
                i++;
            }
    }

    unsafe internal static void APLDECFFillArrayDecimal(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr) 
    { 
            // Fills a System.Decimal array from apldecf128 data, converting each value through
            // DecfToDecimal.
            apldecf128 *pArray = (apldecf128*) ( ((( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15 ) * 4 + (int) ( (byte*)p + 4 )) + 4 ) ;
            uint Size = Bound(p);
            int n = (( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15);
            int[] ii = new int[n];
            int[] bounds = new int[n];
            uint flag = *((uint*) ( (byte*)p + 4 ) );
            for(int j=0;j<n;j++){
                bounds[j]=((int*) ( (int) ( (byte*)p + 4 ) + 4 ) )[j];
            }
            decimal v;
            uint i;
            for (i=0;i!=Size;){
                flag = (uint)(*(int*) ( (byte*)p + 4 ) );
                if (((flag >> 8 & 15)) == 6) {
                    arrayPtr.SetValue(PockToType(sdyalog, (Pocket*) ( *(int*) ( (int)(((( flag >> 4 & 15)+i)*4)) + (int) ( (byte*)p + 4 ) + 4 ) ), -1, ArrayElementType(t, p)), ii);
                } else if (((flag >> 8 & 15)) == 1) {
                    // The boolean result of the nthint test is passed to the DecfToDecimal
                    // overload that takes a bool.
                    v = DecfToDecimal(0 != nthint(p, i, 0));
                    arrayPtr.SetValue(v,ii);
                } else {
                    // Each apldecf128 value is converted by DecfToDecimal before pArray steps to
                    // the next one.
                    v = DecfToDecimal(*pArray);
                    pArray++;
                    arrayPtr.SetValue(v,ii);
                }
                if (i < Size-1)
                {
                    ii[n-1]++;
                    int k;
                    for(k=n-1;k>=0;k--)
                    {
                        if (ii[k]>=bounds[k]){
                            ii[k-1]++;
                            ii[k]=0;
                        }
                    }
                }
                i++;
            }
    }

    /// <summary>
    /// Fills a float target from apldecf128 data; the value from DecfToSingle is stored as
    /// returned.
    /// </summary>
    unsafe internal static void APLDECFFillArraySingle(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr) 
    { 
            apldecf128 *pArray = (apldecf128*) ( ((( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15 ) * 4 + (int) ( (byte*)p + 4 )) + 4 ) ;
            uint Size = Bound(p);
            int n = (( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15);
            int[] ii = new int[n];
            int[] bounds = new int[n];
            uint flag = *((uint*) ( (byte*)p + 4 ) );
            for(int j=0;j<n;j++){
                bounds[j]=((int*) ( (int) ( (byte*)p + 4 ) + 4 ) )[j];
            }
            uint i;
            for (i=0;i!=Size;){
                flag = (uint)(*(int*) ( (byte*)p + 4 ) );
                if (((flag >> 8 & 15)) == 6) {
                    arrayPtr.SetValue(PockToType(sdyalog, (Pocket*) ( *(int*) ( (int)(((( flag >> 4 & 15)+i)*4)) + (int) ( (byte*)p + 4 ) + 4 ) ), -1, ArrayElementType(t, p)), ii);
                } else if (((flag >> 8 & 15)) == 1) {
                    // The bool from the nthint test goes to the DecfToSingle overload that takes a
                    // bool.
                    arrayPtr.SetValue(DecfToSingle(0 != nthint(p, i, 0)),ii);
                } else {
                    arrayPtr.SetValue(DecfToSingle(*pArray),ii);
                    pArray++;
                }
                if (i < Size-1)
                {
                    ii[n-1]++;
                    int k;
                    for(k=n-1;k>=0;k--)
                    {
                        if (ii[k]>=bounds[k]){
                            ii[k-1]++;
                            ii[k]=0;
                        }
                    }
                }
                i++;
            }
    }

    /// <summary>
    /// Fills a double target from apldecf128 data through DecfToDouble, with the same per-element
    /// branches.
    /// </summary>
    unsafe internal static void APLDECFFillArrayDouble(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr) 
    { 
            apldecf128 *pArray = (apldecf128*) ( ((( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15 ) * 4 + (int) ( (byte*)p + 4 )) + 4 ) ;
            uint Size = Bound(p);
            int n = (( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15);
            int[] ii = new int[n];
            int[] bounds = new int[n];
            uint flag = *((uint*) ( (byte*)p + 4 ) );
            for(int j=0;j<n;j++){
                bounds[j]=((int*) ( (int) ( (byte*)p + 4 ) + 4 ) )[j];
            }
            uint i;
            for (i=0;i!=Size;){
                flag = (uint)(*(int*) ( (byte*)p + 4 ) );
                if (((flag >> 8 & 15)) == 6) {
                    arrayPtr.SetValue(PockToType(sdyalog, (Pocket*) ( *(int*) ( (int)(((( flag >> 4 & 15)+i)*4)) + (int) ( (byte*)p + 4 ) + 4 ) ), -1, ArrayElementType(t, p)), ii);
                } else if (((flag >> 8 & 15)) == 1) {
                    arrayPtr.SetValue(DecfToDouble(0 != nthint(p, i, 0)),ii);
                } else {
                    arrayPtr.SetValue(DecfToDouble(*pArray),ii);
                    pArray++;
                }
                if (i < Size-1)
                {
                    ii[n-1]++;
                    int k;
                    for(k=n-1;k>=0;k--)
                    {
                        if (ii[k]>=bounds[k]){
                            ii[k-1]++;
                            ii[k]=0;
                        }
                    }
                }
                i++;
            }
    }

    /// <summary>
    /// Fills an int target; simple items are read as 32-bit ints, one per element.
    /// </summary>
    unsafe internal static void APLPNTRFillArrayint(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr) 
    { 
            int *pArray = (int*) ( ((( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15 ) * 4 + (int) ( (byte*)p + 4 )) + 4 ) ;
            uint Size = Bound(p);
            int n = (( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15);
            int[] ii = new int[n];
            int[] bounds = new int[n];
            uint flag = *((uint*) ( (byte*)p + 4 ) );
            for(int j=0;j<n;j++){
                bounds[j]=((int*) ( (int) ( (byte*)p + 4 ) + 4 ) )[j];
            }
            int v;
            uint i;
            for (i=0;i!=Size;){
                flag = (uint)(*(int*) ( (byte*)p + 4 ) );
                if (((flag >> 8 & 15)) == 6) {
                    arrayPtr.SetValue(PockToType(sdyalog, (Pocket*) ( *(int*) ( (int)(((( flag >> 4 & 15)+i)*4)) + (int) ( (byte*)p + 4 ) + 4 ) ), -1, ArrayElementType(t, p)), ii);
                } else if (((flag >> 8 & 15)) == 1) {
                    v = (0 != nthint(p, i, 0) ? 1 : 0);
                    arrayPtr.SetValue(v,ii);
                } else { 
                    // The int is stored as read, with no range or sign conversion.
                    v = *pArray;
                    pArray++;
                    arrayPtr.SetValue(v,ii);
                }
                if (i < Size-1)
                {
                    ii[n-1]++;
                    int k;
                    for(k=n-1;k>=0;k--)
                    {
                        if (ii[k]>=bounds[k]){
                            ii[k-1]++;
                            ii[k]=0;
                        }
                    }
                }
                i++;
            }
    }

    /// <summary>
    /// Fills a bool target; simple items are read as single bytes, one per element.
    /// </summary>
    unsafe internal static void APLBOOLFillArrayBoolean(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr) 
    { 
            byte *pArray = (byte*) ( ((( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15 ) * 4 + (int) ( (byte*)p + 4 )) + 4 ) ;
            uint Size = Bound(p);
            int n = (( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15);
            int[] ii = new int[n];
            int[] bounds = new int[n];
            uint flag = *((uint*) ( (byte*)p + 4 ) );
            for(int j=0;j<n;j++){
                bounds[j]=((int*) ( (int) ( (byte*)p + 4 ) + 4 ) )[j];
            }
            byte d;
            uint i;
            for (i=0;i!=Size;){
                flag = (uint)(*(int*) ( (byte*)p + 4 ) );
                if (((flag >> 8 & 15)) == 6) {
                    arrayPtr.SetValue(PockToType(sdyalog, (Pocket*) ( *(int*) ( (int)(((( flag >> 4 & 15)+i)*4)) + (int) ( (byte*)p + 4 ) + 4 ) ), -1, ArrayElementType(t, p)), ii);
                } else if (((flag >> 8 & 15)) == 1) {
                    // A nonzero nthint result becomes byte 1, which is stored as true below.
                    d = (0 != nthint(p, i, 0) ? (byte)(1) : (byte)(0));
                    arrayPtr.SetValue((d!=0),ii);
                } else { 
                    // Any nonzero byte stores true and 0 stores false; pArray steps one byte.
                    d = *pArray;
                    pArray++;
                    arrayPtr.SetValue((d!=0),ii);
                }
                if (i < Size-1)
                {
                    ii[n-1]++;
                    int k;
                    for(k=n-1;k>=0;k--)
                    {
                        if (ii[k]>=bounds[k]){
                            ii[k-1]++;
                            ii[k]=0;
                        }
                    }
                }
                i++;
            }
    }

    unsafe internal static object APLPNTRToObject(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket*p, int el, System.Type t)
    {
			// An array target gets a new array built by CreateSimpleArray from p and filled
			// through APLPNTRFillArrayint. For el ≥ 0 the el-th data int is followed as a Pocket
			// pointer and converted to t by PockToType with 0 as its index argument. A negative el
			// converts the whole block through PockToObject.
			if (t.IsArray)
			{
				System.Array arr = CreateSimpleArray(p, t);
				APLPNTRFillArrayint(sdyalog, p, t, arr);
				return arr;
			}
			else if (el >= 0)
				return PockToType(sdyalog, (Pocket*) ( *(int*) ( ((( *(int*) ( (byte*)p + 4 ) ) >> 4 & 15) + el) * 4 + (int) ( (byte*)p + 4 ) + 4 ) ), 0, t);
			else
				return PockToObject(sdyalog, p);
	}

    unsafe internal static object APLCHARToString(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            // The whole block becomes one string whatever el says; sdyalog and el are not read.
            var str = PockToString(p);
			object rslt = str;
    		// An array target receives a one-element string[] holding that string.
    		if (t.IsArray) 
               rslt = new string[] {str};
               return rslt;
    }

    /// <summary>
    /// Same result as APLCHARToString; PockToString alone reads the characters.
    /// </summary>
    unsafe internal static object APLNCHARToString(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            var str = PockToString(p);
			object rslt = str;
    		if (t.IsArray) 
               rslt = new string[] {str};
               return rslt;
    }

    /// <summary>
    /// Same string or one-element string[] result as APLCHARToString.
    /// </summary>
    unsafe internal static object APLWCHAR8ToString(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            var str = PockToString(p);
			object rslt = str;
    		if (t.IsArray) 
               rslt = new string[] {str};
               return rslt;
    }

    /// <summary>
    /// Same string or one-element string[] result as APLCHARToString.
    /// </summary>
    unsafe internal static object APLWCHAR16ToString(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            var str = PockToString(p);
			object rslt = str;
    		if (t.IsArray) 
               rslt = new string[] {str};
               return rslt;
    }

    /// <summary>
    /// Same string or one-element string[] result as APLCHARToString.
    /// </summary>
    unsafe internal static object APLWCHAR32ToString(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            var str = PockToString(p);
			object rslt = str;
    		if (t.IsArray) 
               rslt = new string[] {str};
               return rslt;
    }

    unsafe internal static object APLPNTRToString(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            // The result is whatever APLPNTRToObject returns for t and el, so it need not be a
            // string.
            return APLPNTRToObject(sdyalog, p, el, t);
    }

    unsafe internal static object APLNCHARToChar(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
		// For a scalar target, el ≥ 0 picks byte el and a negative el picks the first byte; both
		// go through the same AV mapping.
		if (t.IsArray)
		{
			// The mask 240 keeps bits 4–7, the rank, so the test holds only for rank 1 (16 is 1
			// shifted left by 4); other ranks are handled by APLCHARToObject.
			if ((*(int*)((byte*)p + 4) & 240) == 16)
			{
				// Bound(p) is taken as the number of chars in the result.
				int count =  (int) Bound(p);
				char[] rval = new char[count];
				byte* pc = (byte*)(((*(int*)((byte*)p + 4) >> 4 & 15) * 4 + (int)((byte*)p + 4)) + 4);
				for (int k = 0; k < count; k++)
				{
					// Each byte is an index mapped to a Unicode value by TelsalinNet.AV.ToUnicode,
					// not a code point itself.
					rval[k] = (char)(TelsalinNet.AV.ToUnicode(pc[k]));
				}
				return rval;
			}
			else return APLCHARToObject(sdyalog, p, el, t);
		}
		else if (el >= 0)
			return (char)(TelsalinNet.AV.ToUnicode(((byte*)(((*(int*)((byte*)p + 4) >> 4 & 15) * 4 + (int)((byte*)p + 4)) + 4))[el]));
		else
			return (char)(TelsalinNet.AV.ToUnicode(*(byte*)(((*(int*)((byte*)p + 4) >> 4 & 15)) * 4+ (int)((byte*)p + 4) + 4)));
    }

    unsafe internal static object APLWCHAR8ToChar(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
		if (t.IsArray)
		{
			if ((*(int*)((byte*)p + 4) & 240) == 16)
			{
				int count =  (int) Bound(p);
				char[] rval = new char[count];
				byte* pc = (byte*)(((*(int*)((byte*)p + 4) >> 4 & 15) * 4 + (int)((byte*)p + 4)) + 4);
				for (int k = 0; k < count; k++)
				{
					// Bytes are taken as code points directly, so 0xE9 becomes U+00E9; unlike
					// APLNCHARToChar there is no AV mapping.
					rval[k] = (char)(pc[k]);
				}
				return rval;
			}
			else return APLCHARToObject(sdyalog, p, el, t);
		}
		else 
        {
            // start points at the first data byte; the +4 is applied after the byte* cast, so it
            // is a byte offset.
            var start = ((byte*)((*(int*)((byte*)p + 4) >> 4 & 15) * 4 + (int)((byte*)p + 4)) + 4);
            // A negative el selects the first element.
            if (el<0) el=0;
			return (char)(start[el]);
        }
    }

    unsafe internal static object APLWCHAR16ToChar(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
		if (t.IsArray)
		{
			if ((*(int*)((byte*)p + 4) & 240) == 16)
			{
				int count =  (int) Bound(p);
				char[] rval = new char[count];
				// Two-byte units are copied one to one into chars, with no surrogate pairing.
				var pc = (ushort*)(((*(int*)((byte*)p + 4) >> 4 & 15) * 4 + (int)((byte*)p + 4)) + 4);
				for (int k = 0; k < count; k++)
				{
					rval[k] = (char)(pc[k]);
				}
				return rval;
			}
			else return APLCHARToObject(sdyalog, p, el, t);
		}
		else 
        {
            // Same start address, typed as ushort so that start[el] steps 2 bytes per element.
            var start = (ushort*)((*(int*)((byte*)p + 4) >> 4 & 15) * 4 + (int)((byte*)p + 4) + 4) ;
            if (el<0) el=0;
            return (char)(start[el]);
        }
    }

    unsafe internal static object APLWCHAR32ToChar(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            // rval stays null unless one of the branches below sets it.
            object rval = null; 
		if (t.IsArray)
		{
            // Only a rank-1 target is built, by APLWCHAR32ToCharVector; a target of any other rank
            // gets null.
            if (t.GetArrayRank()==1) 
                rval = APLWCHAR32ToCharVector(p);
		}
		else 
        {
            var start = (uint*) ( ((*(int*) ( (byte*)p + 4 ) ) >> 4 & 15 ) * 4 + (int) ( (byte*)p + 4 ) + 4 );
            if (el<0) el=0;
            uint val = start[el];
            // A code point above 0xFFFF does not fit in one char, so null is returned: 0x41 gives
            // 'A', 0x10000 gives null.
            if ( val <= 0xFFFF) rval = (char) val;
        }
            return rval;
    }

    unsafe internal static int error(Telsalin.Pocket *p, int el, System.Type t)
    {
            // Returns 0; none of the parameters is read.
            return 0;
    }

    unsafe internal static int overflow(Telsalin.Pocket *p, int el, System.Type t)
    {
            // Throws OverflowException whatever the arguments, so the int return is never reached.
            throw new System.OverflowException();
    }

    unsafe internal static object APLNCHARToSByte(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLNCHARToByte(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLNCHARToBoolean(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLNCHARToInt16(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLNCHARToUInt16(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLNCHARToInt32(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLNCHARToUInt32(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLNCHARToSingle(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLNCHARToDouble(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLNCHARToEnum(sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLNCHARToDecimal(sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLNCHARToDec128(sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR8ToSByte(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR8ToByte(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR8ToBoolean(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR8ToInt16(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR8ToUInt16(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR8ToInt32(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR8ToUInt32(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR8ToSingle(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR8ToDouble(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR8ToEnum(sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR8ToDecimal(sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR8ToDec128(sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR16ToSByte(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR16ToByte(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR16ToBoolean(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR16ToInt16(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR16ToUInt16(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR16ToInt32(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR16ToUInt32(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR16ToSingle(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR16ToDouble(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

    unsafe internal static object APLWCHAR16ToEnum(sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
    {
            return null;
    }

        unsafe internal static object APLWCHAR16ToDecimal(sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLWCHAR16ToDec128(sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLWCHAR32ToSByte(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLWCHAR32ToByte(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLWCHAR32ToBoolean(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLWCHAR32ToInt16(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLWCHAR32ToUInt16(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLWCHAR32ToInt32(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLWCHAR32ToUInt32(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLWCHAR32ToSingle(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLWCHAR32ToDouble(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLWCHAR32ToEnum(sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLWCHAR32ToDecimal(sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLWCHAR32ToDec128(sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLBOOLToChar(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLBOOLToSByte(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLBOOLToByte(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

        unsafe internal static object APLBOOLToString(Telsalin.sTelsalinInterfaces* sdyalog, Telsalin.Pocket *p, int el, System.Type t)
        {
            return null;
        }

    // Sets the elements of arrayPtr, in row-major order, to item(0), item(1), ...
    internal static void FillArray(System.Array arrayPtr, System.Func<int, object> item)
    {
            // One index per axis of the target; the shape comes from arrayPtr, not from any Pocket
            // header.
            int[] ii = new int[arrayPtr.Rank];
            // When Length is 0 (some axis has length 0), item is never called.
            for (int i = 0; i < arrayPtr.Length; i++) {
                arrayPtr.SetValue(item(i), ii);
                // Carry step: increment the last index and, while it equals its axis length, reset
                // it and move one axis left. With lengths {2,3}, {0,2} becomes {1,0}. After the
                // final element {1,2} every index wraps to 0 and k falls below 0, so no
                // out-of-range index is used.
                for (int k = ii.Length - 1; k >= 0 && ++ii[k] == arrayPtr.GetLength(k); k--) ii[k] = 0;
            }
    }

    // Fills arrayPtr from p: a nested element through PockToType, any other (a boolean, an
    // integer or a double, read as a double) through conv
    unsafe internal static void FillArray(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr, System.Func<double, object> conv)
    {
            // The header word is read once, before any element is produced.
            uint flag = (uint)(*(int*) ( (byte*)p + 4 ) );
            // data is p+8+4×rank. It is indexed as ints for nested pointers and reinterpreted as
            // doubles for type 5.
            int *data = (int*) ( (byte*)p + 8 + (flag >> 4 & 15) * 4 );
            // For element i, type 6 follows data[i] as a Pocket pointer into PockToType with the
            // target's element type, and type 5 reads the i-th double. Any other code reads
            // nthint(p, i, 0). Both simple paths reach conv as a double, so conv sees 1.0 for an
            // integer 1.
            FillArray(arrayPtr, i => ((flag >> 8 & 15)) == 6 ? PockToType(sdyalog, (Pocket*) data[i], -1, ArrayElementType(t, p))
                : conv(((flag >> 8 & 15)) == 5 ? ((double*)data)[i] : nthint(p, (uint)i, 0)));
    }

    unsafe internal static void APLBOOLFillArrayDec128(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        // Simple items reach Dec128 through its double constructor, so an integer 1 becomes new
        // Dec128(1.0).
        FillArray(sdyalog, p, t, arrayPtr, d => new Dec128(d));
    }

    unsafe internal static void APLDOUBFillArrayBoolean(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        // Nonzero means true: 0.5, -3 and NaN all give true, and only 0 or -0.0 gives false.
        FillArray(sdyalog, p, t, arrayPtr, d => d != 0);
    }

    unsafe internal static void APLDOUBFillArrayByte(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        // The cast truncates toward zero for in-range values, so 2.9 stores 2.
        FillArray(sdyalog, p, t, arrayPtr, d => (System.Byte)d);
    }

    unsafe internal static void APLDOUBFillArraySByte(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        // Truncation toward zero: -2.7 stores -2.
        FillArray(sdyalog, p, t, arrayPtr, d => (System.SByte)d);
    }

    unsafe internal static void APLDOUBFillArrayInt16(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        // Truncates toward zero to a 16-bit signed value; 123.9 stores 123.
        FillArray(sdyalog, p, t, arrayPtr, d => (System.Int16)d);
    }

    unsafe internal static void APLDOUBFillArrayUInt16(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        FillArray(sdyalog, p, t, arrayPtr, d => (System.UInt16)d);
    }

    unsafe internal static void APLDOUBFillArrayInt32(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        // Truncates toward zero to a 32-bit signed value; -7.5 stores -7.
        FillArray(sdyalog, p, t, arrayPtr, d => (System.Int32)d);
    }

    unsafe internal static void APLDOUBFillArrayUInt32(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        FillArray(sdyalog, p, t, arrayPtr, d => (System.UInt32)d);
    }

    /// <summary>
    /// Rounds to the nearest float, so 0.1 stores 0.1f, which differs slightly from the double 0.1.
    /// </summary>
    unsafe internal static void APLDOUBFillArraySingle(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        FillArray(sdyalog, p, t, arrayPtr, d => (System.Single)d);
    }

    unsafe internal static void APLDOUBFillArrayDouble(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        // Values pass through unchanged and are boxed as double.
        FillArray(sdyalog, p, t, arrayPtr, d => d);
    }

    unsafe internal static void APLPNTRFillArrayBoolean(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        // The same reader serves pointer blocks, so each simple item is read by its block's type
        // code and nested items still go through PockToType.
        FillArray(sdyalog, p, t, arrayPtr, d => d != 0);
    }

    unsafe internal static void APLPNTRFillArrayByte(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        FillArray(sdyalog, p, t, arrayPtr, d => (System.Byte)d);
    }

    unsafe internal static void APLPNTRFillArraySByte(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        FillArray(sdyalog, p, t, arrayPtr, d => (System.SByte)d);
    }

    unsafe internal static void APLPNTRFillArrayInt16(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        FillArray(sdyalog, p, t, arrayPtr, d => (System.Int16)d);
    }

    unsafe internal static void APLPNTRFillArrayUInt16(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        FillArray(sdyalog, p, t, arrayPtr, d => (System.UInt16)d);
    }

    unsafe internal static void APLPNTRFillArrayInt32(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        FillArray(sdyalog, p, t, arrayPtr, d => (System.Int32)d);
    }

    unsafe internal static void APLPNTRFillArrayUInt32(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        FillArray(sdyalog, p, t, arrayPtr, d => (System.UInt32)d);
    }

    unsafe internal static void APLPNTRFillArraySingle(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        FillArray(sdyalog, p, t, arrayPtr, d => (System.Single)d);
    }

    unsafe internal static void APLPNTRFillArrayDouble(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        FillArray(sdyalog, p, t, arrayPtr, d => d);
    }

    unsafe internal static void APLPNTRFillArrayDecimal(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        // The decimal cast throws OverflowException for NaN, infinities or values beyond the
        // decimal range, stopping the fill at that element.
        FillArray(sdyalog, p, t, arrayPtr, d => (decimal)d);
    }

    unsafe internal static void APLPNTRFillArrayDec128(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        // Each simple value is wrapped through the Dec128 double constructor.
        FillArray(sdyalog, p, t, arrayPtr, d => new Dec128(d));
    }

    unsafe internal static void APLPNTRFillArrayEnum(Telsalin.sTelsalinInterfaces* sdyalog, Pocket*p, System.Type t, System.Array arrayPtr)
    {
        // The double is truncated to long, then boxed as the element enum type of t; 3.9 gives the
        // enum value 3, whether or not it is a named member.
        FillArray(sdyalog, p, t, arrayPtr, d => System.Enum.ToObject(ArrayElementType(t, p), (long)d));
    }
}
