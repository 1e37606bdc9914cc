/*
 * Copies the elements of a Pocket into a .NET Array that the caller has already allocated. A
 * Pocket is a raw block with a header word at byte 4, one 4-byte extent per axis from byte 8, and
 * then the packed data. Each hand-written method reads the rank and extents from the header, then
 * walks the elements in storage order. An index vector advances over the shape like an odometer,
 * and Array.SetValue stores each converted value at that index. An element code in the header
 * chooses how each value is obtained: converted recursively through PockToType, read through
 * nthint as 0 or 1, or read directly from the data area at the method's own pointer width. The
 * later methods give the same job to FillArray and pass only a conversion lambda.
 */
using System;

internal partial class Module1
{
	/// <summary>
	/// Fills a char array from 16-bit units: each data unit is stored as a char unchanged, so
	/// 0x0041 becomes 'A'. The rank and extents of arrayPtr must cover the shape read from p, or
	/// SetValue will reject an index.
	/// </summary>
	internal static unsafe void APLWCHAR16FillArrayChar(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		// Viewing the pocket as bytes keeps every offset below in bytes: the header word is at +4
		// and the extents start at +8.
		byte* bytes = (byte*)p;
		// Bits 4–7 of the header word give the rank, so at most 15 axes; for example, a header of
		// 0x0621 gives (0x621 >> 4) & 0xF = 2.
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		// The data starts after the extents, 4 bytes each. With rank 2 it begins at byte 8 + 2 * 4
		// = 16.
		ushort* data = (ushort*)(bytes + 8 + rank * 4);
		// Bound gives the number of elements to visit. With a count of 0 the loop never runs and
		// nothing is written.
		uint count = Bound(p);
		// index is the current position in arrayPtr and is passed to every SetValue call; shape
		// holds the per-axis extents that bound it.
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			// The extent of each axis is the int at byte 8 + axis * 4. index starts at all zeros,
			// which is the first element in row-major order.
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			// The header is reread for each element, but nothing in this loop changes it, so every
			// element takes the same branch.
			uint header = (uint)(*(int*)(bytes + 4));
			// Bits 8–11 of the header choose the branch; for 0x0621 this gives (0x621 >> 8) & 0xF
			// = 6.
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				// Under code 6 each element slot is a 4-byte value cast to a Pocket pointer. Slot
				// 'element' lies after the extents at byte 8 + (rank + element) * 4; rank 2 and
				// element 3 give 8 + 5 * 4 = 28.
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				// The nested pocket is converted by PockToType, with the target type taken from
				// ArrayElementType(t, p). The result is stored as it is returned, without a
				// further cast here.
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				// Under code 1 the value comes from nthint(p, element, 0), and any nonzero result
				// becomes 1, so the stored char is U+0000 or U+0001.
				ushort flag = (ushort)(0 == nthint(p, element, 0) ? 0 : 1);
				arrayPtr.SetValue((char)flag, index);
			}
			else
			{
				// data moves forward only in this branch, one unit per element, so it stays level
				// with element only because every element takes the same branch.
				ushort value = *data;
				data++;
				arrayPtr.SetValue((char)value, index);
			}
			// The index advances only between elements. Skipping the step after the last element
			// keeps the carry from reaching axis 0, where index[axis - 1] would be index[-1].
			if (element < count - 1)
			{
				int last = rank - 1;
				// The last axis moves fastest, which gives row-major order.
				index[last]++;
				// Carries run from the last axis toward axis 0. With shape [2, 3], index [0, 2]
				// becomes [0, 3], and the carry then makes it [1, 0].
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Same walk as the 16-bit char method, but each data unit here is 4 bytes wide.
	/// </summary>
	internal static unsafe void APLWCHAR32FillArrayChar(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		// Data is read as 32-bit unsigned units, so p advances 4 bytes per element.
		uint* data = (uint*)(bytes + 8 + rank * 4);
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				ushort flag = (ushort)(0 == nthint(p, element, 0) ? 0 : 1);
				arrayPtr.SetValue((char)flag, index);
			}
			else
			{
				// Only the low 16 bits are kept: 0x10041 becomes 0x0041, which is 'A'.
				ushort value = (ushort)*data;
				data++;
				arrayPtr.SetValue((char)value, index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills an sbyte array from one-byte signed data, storing each byte as it is read.
	/// </summary>
	internal static unsafe void APLSINTFillArraySByte(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		sbyte* data = (sbyte*)(bytes + 8 + rank * 4);
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				// A code 1 value is stored as sbyte 0 or 1, the same boxed type as the data
				// branch.
				sbyte flag = (sbyte)(0 == nthint(p, element, 0) ? 0 : 1);
				arrayPtr.SetValue(flag, index);
			}
			else
			{
				// One signed byte per element; the range is -128 to 127 with no conversion.
				sbyte value = *data;
				data++;
				arrayPtr.SetValue(value, index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills a byte array from the same one-byte data, which is read as signed.
	/// </summary>
	internal static unsafe void APLSINTFillArrayByte(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		sbyte* data = (sbyte*)(bytes + 8 + rank * 4);
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				byte flag = (byte)(0 == nthint(p, element, 0) ? 0 : 1);
				arrayPtr.SetValue(flag, index);
			}
			else
			{
				// The signed byte is reinterpreted as a byte: -1 becomes 255 and -128 becomes 128.
				byte value = (byte)(*data);
				data++;
				arrayPtr.SetValue(value, index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills a short array from one signed byte per element.
	/// </summary>
	internal static unsafe void APLSINTFillArrayInt16(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		sbyte* data = (sbyte*)(bytes + 8 + rank * 4);
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				short flag = (short)(0 == nthint(p, element, 0) ? 0 : 1);
				arrayPtr.SetValue(flag, index);
			}
			else
			{
				// Widening sbyte to short keeps the sign, so -5 stays -5.
				short value = *data;
				data++;
				arrayPtr.SetValue(value, index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills a ushort array, reading the data as unsigned bytes rather than signed ones.
	/// </summary>
	internal static unsafe void APLSINTFillArrayUInt16(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		// Because the pointer is byte*, no sign bit carries into the result.
		byte* data = bytes + 8 + rank * 4;
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				ushort flag = (ushort)(0 == nthint(p, element, 0) ? 0 : 1);
				arrayPtr.SetValue(flag, index);
			}
			else
			{
				// A byte of 0xFF widens to 255 rather than -1.
				ushort value = *data;
				data++;
				arrayPtr.SetValue(value, index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills an int array from one signed byte per element.
	/// </summary>
	internal static unsafe void APLSINTFillArrayInt32(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		sbyte* data = (sbyte*)(bytes + 8 + rank * 4);
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				int flag = 0 == nthint(p, element, 0) ? 0 : 1;
				arrayPtr.SetValue(flag, index);
			}
			else
			{
				// Widening keeps the sign, so values fall in -128 to 127.
				int value = *data;
				data++;
				arrayPtr.SetValue(value, index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills a uint array from one unsigned byte per element.
	/// </summary>
	internal static unsafe void APLSINTFillArrayUInt32(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		byte* data = bytes + 8 + rank * 4;
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				int flag = 0 == nthint(p, element, 0) ? 0 : 1;
				// The int 0 or 1 is cast to uint so the boxed value is a uint, like the data
				// branch.
				arrayPtr.SetValue((uint)flag, index);
			}
			else
			{
				// A byte widens to uint with no sign, so values fall in 0 to 255.
				uint value = *data;
				data++;
				arrayPtr.SetValue(value, index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills a double array from one signed byte per element.
	/// </summary>
	internal static unsafe void APLSINTFillArrayDouble(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		sbyte* data = (sbyte*)(bytes + 8 + rank * 4);
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				int flag = 0 == nthint(p, element, 0) ? 0 : 1;
				// The 0 or 1 flag is boxed as a double, matching the data branch.
				arrayPtr.SetValue((double)flag, index);
			}
			else
			{
				// Converting sbyte to double is exact: -3 becomes -3.0.
				double value = *data;
				data++;
				arrayPtr.SetValue(value, index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills a float array from one signed byte per element.
	/// </summary>
	internal static unsafe void APLSINTFillArraySingle(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		sbyte* data = (sbyte*)(bytes + 8 + rank * 4);
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				int flag = 0 == nthint(p, element, 0) ? 0 : 1;
				arrayPtr.SetValue((float)flag, index);
			}
			else
			{
				// Every sbyte value is exactly representable as a float.
				float value = *data;
				data++;
				arrayPtr.SetValue(value, index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills a decimal array from one signed byte per element.
	/// </summary>
	internal static unsafe void APLSINTFillArrayDecimal(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		sbyte* data = (sbyte*)(bytes + 8 + rank * 4);
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				int flag = 0 == nthint(p, element, 0) ? 0 : 1;
				arrayPtr.SetValue((decimal)flag, index);
			}
			else
			{
				// The implicit sbyte-to-decimal conversion is exact: -128 becomes -128m.
				decimal value = *data;
				data++;
				arrayPtr.SetValue(value, index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills an array of Telsalin.Dec128, building a new instance for every element.
	/// </summary>
	internal static unsafe void APLSINTFillArrayDec128(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		sbyte* data = (sbyte*)(bytes + 8 + rank * 4);
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				int flag = 0 == nthint(p, element, 0) ? 0 : 1;
				// The 0 or 1 flag is passed as an int to the Dec128 constructor.
				arrayPtr.SetValue(new Telsalin.Dec128(flag), index);
			}
			else
			{
				// The signed byte is widened to int before being given to the constructor, so -7
				// arrives as -7.
				int value = *data;
				data++;
				arrayPtr.SetValue(new Telsalin.Dec128(value), index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills an sbyte array from 2-byte signed units.
	/// </summary>
	internal static unsafe void APLINTGFillArraySByte(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		// Data is read as shorts, so the pointer advances 2 bytes per element.
		short* data = (short*)(bytes + 8 + rank * 4);
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				sbyte flag = (sbyte)(0 == nthint(p, element, 0) ? 0 : 1);
				arrayPtr.SetValue(flag, index);
			}
			else
			{
				// Casting short to sbyte keeps only the low byte: 300 (0x012C) becomes 44, and 200
				// becomes -56.
				sbyte value = (sbyte)(*data);
				data++;
				arrayPtr.SetValue(value, index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills a byte array from 2-byte signed units.
	/// </summary>
	internal static unsafe void APLINTGFillArrayByte(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		short* data = (short*)(bytes + 8 + rank * 4);
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				byte flag = (byte)(0 == nthint(p, element, 0) ? 0 : 1);
				arrayPtr.SetValue(flag, index);
			}
			else
			{
				// Only the low byte is kept: 300 becomes 44 and -1 becomes 255.
				byte value = (byte)(*data);
				data++;
				arrayPtr.SetValue(value, index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills a short array from 2-byte signed units.
	/// </summary>
	internal static unsafe void APLINTGFillArrayInt16(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		byte* bytes = (byte*)p;
		int rank = (int)(((uint)(*(int*)(bytes + 4)) >> 4) & 0xF);
		short* data = (short*)(bytes + 8 + rank * 4);
		uint count = Bound(p);
		int[] index = new int[rank];
		int[] shape = new int[rank];
		for (int axis = 0; axis < rank; axis++)
		{
			shape[axis] = *(int*)(bytes + 8 + axis * 4);
			index[axis] = 0;
		}
		for (uint element = 0; element < count; element++)
		{
			uint header = (uint)(*(int*)(bytes + 4));
			uint elementType = (header >> 8) & 0xF;
			if (elementType == 6)
			{
				Pocket* nested = (Pocket*)(*(int*)(bytes + 8 + (int)((((header >> 4) & 0xF) + element) * 4)));
				arrayPtr.SetValue(PockToType(sdyalog, nested, -1, ArrayElementType(t, p)), index);
			}
			else if (elementType == 1)
			{
				short flag = (short)(0 == nthint(p, element, 0) ? 0 : 1);
				arrayPtr.SetValue(flag, index);
			}
			else
			{
				// Source and target have the same width, so each short is stored unchanged.
				short value = *data;
				data++;
				arrayPtr.SetValue(value, index);
			}
			if (element < count - 1)
			{
				int last = rank - 1;
				index[last]++;
				for (int axis = last; axis >= 0; axis--)
				{
					if (index[axis] >= shape[axis])
					{
						index[axis - 1]++;
						index[axis] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// The element walk is left to FillArray. Only the lambda is given here, and it turns each
	/// value d into an Int32.
	/// </summary>
	internal static unsafe void APLINTGFillArrayInt32(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => (Int32)d);
	}

	/// <summary>
	/// The lambda casts each d to UInt16.
	/// </summary>
	internal static unsafe void APLINTGFillArrayUInt16(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => (UInt16)d);
	}

	/// <summary>
	/// The lambda casts each d to UInt32.
	/// </summary>
	internal static unsafe void APLINTGFillArrayUInt32(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => (UInt32)d);
	}

	/// <summary>
	/// The lambda casts each d to Single.
	/// </summary>
	internal static unsafe void APLINTGFillArraySingle(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => (Single)d);
	}

	internal static unsafe void APLINTGFillArrayDouble(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		// The identity lambda passes d through with no cast.
		FillArray(sdyalog, p, t, arrayPtr, d => d);
	}

	internal static unsafe void APLINTGFillArrayDecimal(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		// The lambda casts each d to decimal.
		FillArray(sdyalog, p, t, arrayPtr, d => (decimal)d);
	}

	internal static unsafe void APLINTGFillArrayDec128(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		// Each d is wrapped in a new Telsalin.Dec128 instead of being cast.
		FillArray(sdyalog, p, t, arrayPtr, d => new Telsalin.Dec128(d));
	}

	/// <summary>
	/// Like the APLINTG wrappers, only the lambda is supplied; here it casts each d to Byte.
	/// </summary>
	internal static unsafe void APLLONGFillArrayByte(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => (Byte)d);
	}

	/// <summary>
	/// The lambda casts each d to SByte.
	/// </summary>
	internal static unsafe void APLLONGFillArraySByte(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => (SByte)d);
	}

	/// <summary>
	/// The lambda casts each d to Int16.
	/// </summary>
	internal static unsafe void APLLONGFillArrayInt16(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => (Int16)d);
	}

	/// <summary>
	/// The lambda casts each d to UInt16.
	/// </summary>
	internal static unsafe void APLLONGFillArrayUInt16(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => (UInt16)d);
	}

	/// <summary>
	/// The lambda casts each d to Int32.
	/// </summary>
	internal static unsafe void APLLONGFillArrayInt32(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => (Int32)d);
	}

	/// <summary>
	/// The lambda casts each d to UInt32.
	/// </summary>
	internal static unsafe void APLLONGFillArrayUInt32(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => (UInt32)d);
	}

	/// <summary>
	/// The lambda casts each d to Single.
	/// </summary>
	internal static unsafe void APLLONGFillArraySingle(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => (Single)d);
	}

	/// <summary>
	/// The identity lambda stores d as it comes from FillArray.
	/// </summary>
	internal static unsafe void APLLONGFillArrayDouble(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => d);
	}

	/// <summary>
	/// The lambda casts each d to decimal.
	/// </summary>
	internal static unsafe void APLLONGFillArrayDecimal(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => (decimal)d);
	}

	/// <summary>
	/// The lambda builds a new Telsalin.Dec128 from each d.
	/// </summary>
	internal static unsafe void APLLONGFillArrayDec128(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, Array arrayPtr)
	{
		FillArray(sdyalog, p, t, arrayPtr, d => new Telsalin.Dec128(d));
	}
}
