/*
 * Tests array conversion in both directions: through a started interpreter's ToType and ToPock
 * thunks, the enumerator thunks and ReadUnicodeFile, and, in ConversionRuleTests, by calling
 * Module1.PockToObject, PockToType and ObjectToPock directly with the interface table from
 * Interpreter.Interfaces(). Pockets are built with the Pockets helpers (Make takes element type,
 * shape and ravelled values; Nested takes pocket addresses) and read back with Read.
 */
using System;
using System.IO;
using System.Text;
using Telsalin;
using TelsalinHost;
using Xunit;
using static TelsalinHost.Pockets;

public unsafe class ConversionTests
{
    // Job 6: the interpreter has the bridge convert arrays to .NET types and back.
    [Fact]
    public void ArraysRoundTripThroughDotNetTypes()
    {
        Interpreter apl = Interpreter.Start("Job6");
        // Shape 2 3 with six values in row order becomes an int[2,3] whose first row is 1 2 3.
        Pocket* matrix = Make(APLLONG, new[] { 2, 3 }, new[] { 1, 2, 3, 4, 5, 6 });
        Assert.Equal(new[,] { { 1, 2, 3 }, { 4, 5, 6 } }, Read(apl.ToPock(apl.ToType(matrix, "System.Int32[,]"))));
        Pocket* nested = Nested((IntPtr)Chars("ab"), (IntPtr)Ints(7, 8), (IntPtr)Scalar(APLDOUB, 2.5));
        Assert.Equal(new object[] { "ab", new[] { 7, 8 }, 2.5 }, Read(apl.ToPock(apl.ToType(nested, "System.Object[]"))));
        Assert.Equal("Grüße", Read(apl.ToPock(apl.ToType(Chars("Grüße"), "System.String"))));
        // Booleans keep the APLBOOL element type after the round trip.
        Pocket* bools = apl.ToPock(apl.ToType(Vector(APLBOOL, new[] { 1, 0, 1 }), "System.Boolean[]"));
        Assert.Equal(APLBOOL, ElementType(bools));
        Assert.Equal(new[] { 1, 0, 1 }, Read(bools));
        // Decimal elements come back as Dec128 values.
        Pocket* decimals = apl.ToPock(apl.ToType(Vector(APLDOUB, new[] { 1.5, -2.25 }), "System.Decimal[]"));
        Assert.Equal(new[] { new Dec128(1.5m), new Dec128(-2.25m) }, Read(decimals));
        apl.Stop();
    }

    // Job 9: the items of a .NET collection come back one by one, then all the rest.
    [Fact]
    public void EnumeratorHandsBackItemsAsPockets()
    {
        Interpreter apl = Interpreter.Start("Job9");
        void* e = apl.Thunk<del_EnumeratorCreate>("EnumeratorCreate")(apl.sdyalog, apl.ToType(Ints(10, 20, 30), "System.Int32[]"));
        // A LOCALP with no pocket yet, which each enumerator call fills.
        LOCALP* lp = Workspace.Local();
        Assert.Equal(0, apl.Thunk<del_EnumeratorGetNext>("EnumeratorGetNext")(apl.sdyalog, e, lp));
        Assert.Equal(10, Read(lp->pock));
        // After the first item has been taken, GetAll hands back the rest, 20 and 30, as a nested
        // vector.
        Assert.Equal(0, apl.Thunk<del_EnumeratorGetAll>("EnumeratorGetAll")(apl.sdyalog, e, lp));
        Assert.Equal(new object[] { 20, 30 }, Read(lp->pock));
        apl.Stop();
    }

    // Job 15: a UTF-8 and a UTF-16 file, each with its mark, come back as character vectors.
    [Fact]
    public void UnicodeFilesReadAsCharacterVectors()
    {
        Interpreter apl = Interpreter.Start();
        var read = apl.Thunk<del_ReadUnicodeFile>("ReadUnicodeFile");
        string path = Path.GetTempFileName();
        // UTF-8 with its mark and little-endian UTF-16 with its mark; both must read back to the
        // same text, line ending included.
        foreach (Encoding enc in new Encoding[] { new UTF8Encoding(true), new UnicodeEncoding(false, true) })
        {
            File.WriteAllText(path, "π ≠ 3\r\n", enc);
            Assert.Equal("π ≠ 3\r\n", Read(read(apl.sdyalog, Workspace.Text(path), -1)));
        }
        File.Delete(path);
    }
}

public unsafe class ConversionRuleTests
{
    static readonly sTelsalinInterfaces* s = Interpreter.Interfaces();
    /// <summary>
    /// With el at -1 the whole array is converted; any other el picks one item by zero-based index,
    /// so Vector 0 1 at el 1 gives 1.
    /// </summary>
    static object To(Pocket* p, Type t, int el = -1) { return Module1.PockToType(s, p, el, t); }

    [Fact]
    public void ArraysOfEachElementTypeAndRankBecomeTheirNaturalValues()
    {
        Assert.Equal((short)-5, Module1.PockToObject(s, Scalar(APLSINT, -5)));
        // APLINTG, like APLSINT, comes back as short values.
        Assert.Equal(new short[] { 300, -2 }, Module1.PockToObject(s, Vector(APLINTG, new[] { 300, -2 })));
        Assert.Equal(new[,] { { true, false }, { false, true } }, Module1.PockToObject(s, Make(APLBOOL, new[] { 2, 2 }, new[] { 1, 0, 0, 1 })));
        Assert.Equal(2.5, Module1.PockToObject(s, Scalar(APLDOUB, 2.5)));
        Assert.Equal(new[] { new Dec128(0.1m) }, Module1.PockToObject(s, Vector(APLDECF, new[] { new Dec128(0.1m) })));
        // APLNCHAR codes 97 98 read as the string ab.
        Assert.Equal("ab", Module1.PockToObject(s, Vector(APLNCHAR, new[] { 97, 98 })));
        Assert.Equal('x', Module1.PockToObject(s, Scalar(APLWCHAR8, 'x')));
        // A single 32-bit code above 0xFFFF becomes a two-char UTF-16 string.
        Assert.Equal("𝔸", Module1.PockToObject(s, Vector(APLWCHAR32, new[] { 0x1D538 })));
        // A character matrix stays a char[,] rather than becoming strings.
        Assert.Equal(new[,] { { 'a', 'b' }, { 'c', 'd' } }, Module1.PockToObject(s, Make(APLWCHAR16, new[] { 2, 2 }, "abcd".ToCharArray())));
        Assert.Equal(new object[] { 'c', "cd" }, Module1.PockToObject(s, Nested((IntPtr)Scalar(APLWCHAR16, 'c'), (IntPtr)Chars("cd"))));
        Assert.Equal(new[,] { { "Name", "x" } }, Module1.PockToObject(s, Make(APLPNTR, new[] { 1, 2 }, new[] { (IntPtr)Chars("Name"), (IntPtr)Chars("x") })));
        // A pointer scalar yields the value it points to, not a one-item array.
        Assert.Equal("in", Module1.PockToObject(s, Scalar(APLPNTR, (IntPtr)Chars("in"))));
    }

    [Fact]
    public void ArraysConvertToEachTargetType()
    {
        Assert.Equal((sbyte)-3, To(Scalar(APLSINT, -3), typeof(sbyte)));
        Assert.Equal(new byte[] { 200, 1 }, To(Vector(APLINTG, new[] { 200, 1 }), typeof(byte[])));
        // Shape 2 1 gives a uint array with two rows and one column.
        Assert.Equal(new uint[,] { { 1 }, { 70000 } }, To(Make(APLLONG, new[] { 2, 1 }, new[] { 1, 70000 }), typeof(uint[,])));
        Assert.Equal(new[] { 1.0, 0.0 }, To(Vector(APLBOOL, new[] { 1, 0 }), typeof(double[])));
        Assert.Equal((ushort)1, To(Vector(APLBOOL, new[] { 0, 1 }), typeof(ushort), 1));
        Assert.Equal(1.25f, To(Scalar(APLDOUB, 1.25), typeof(float)));
        Assert.Equal(0.1m, To(Scalar(APLDECF, new Dec128(0.1m)), typeof(decimal)));
        Assert.Equal(new[] { new Dec128(3) }, To(Vector(APLLONG, new[] { 3 }), typeof(Dec128[])));
        Assert.Equal(DayOfWeek.Friday, To(Scalar(APLLONG, 5), typeof(DayOfWeek)));
        Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Sunday }, To(Vector(APLSINT, new[] { 1, 0 }), typeof(DayOfWeek[])));
        // 9e9 lies beyond int range, so the double must convert to long exactly.
        Assert.Equal(9000000000L, To(Scalar(APLDOUB, 9e9), typeof(long)));
        Assert.Equal(new long[,] { { 4, 5 } }, To(Make(APLDECF, new[] { 1, 2 }, new[] { new Dec128(4), new Dec128(5) }), typeof(long[,])));
        Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3 } }, To(Nested((IntPtr)Ints(1, 2), (IntPtr)Ints(3)), typeof(int[][])));
        Assert.Equal(new[] { "ab", "c" }, To(Nested((IntPtr)Chars("ab"), (IntPtr)Chars("c")), typeof(string[])));
        Assert.Equal(20, To(Ints(10, 20), typeof(int), 1));
        // With object as the target and el 0, the item comes back in its natural type, short.
        Assert.Equal((short)-7, To(Vector(APLSINT, new[] { -7, 5 }), typeof(object), 0));
        Assert.Equal("c", To(Nested((IntPtr)Chars("ab"), (IntPtr)Chars("c")), typeof(string), 1));
    }

    [Fact]
    public void ReferencesCarryTheirObjects()
    {
        var list = new System.Collections.ArrayList();
        Pocket* r = Module1.ObjectToPock(s, list);
        // An object reference comes back as a pocket with this element-type value.
        Assert.Equal(22741, r->t);
        Assert.Same(list, To(r, typeof(System.Collections.IList)));
        // Inside a nested array, the reference becomes the same list as the first object[] item.
        Assert.Same(list, Module1.PockToObject(s, Nested((IntPtr)r)) is object[] a ? a[0] : null);
        Assert.Equal(3, To(Module1.ObjectToPock(s, DayOfWeek.Wednesday), typeof(int)));
        // A null object round-trips to null.
        Assert.Null(To(Module1.ObjectToPock(s, null), typeof(string)));
    }

    [Fact]
    public void DotNetValuesBecomeArraysOfTheNarrowestElementType()
    {
        // Each value pairs with its expected element type: the uint 4000000000 comes out as
        // APLDOUB, and the char and the empty string both come out as APLWCHAR16.
        object[] values = { true, (sbyte)-1, (byte)200, (ushort)60000, 4000000000u, 2.5f, 1.5m, 'π', "" };
        int[] types = { APLBOOL, APLSINT, APLINTG, APLLONG, APLDOUB, APLDOUB, APLDECF, APLWCHAR16, APLWCHAR16 };
        for (int i = 0; i < values.Length; i++) Assert.Equal(types[i], ElementType(Module1.ObjectToPock(s, values[i])));
        // A 2×1×3 short array keeps its rank and shape and reads back as int values.
        Pocket* cube = Module1.ObjectToPock(s, new short[2, 1, 3] { { { 1, 2, 3 } }, { { 4, 5, 6 } } });
        Assert.Equal(new int[2, 1, 3] { { { 1, 2, 3 } }, { { 4, 5, 6 } } }, Read(cube));
        Assert.Equal(new object[] { new[] { 1 }, "x", 2.0 }, Read(Module1.ObjectToPock(s, new object[] { new[] { 1 }, "x", 2.0 })));
        // An empty array stays an empty array rather than becoming null.
        Assert.Equal(new bool[0], Read(Module1.ObjectToPock(s, new bool[0])));
    }

    [Fact]
    public void ConversionsWithoutARuleFail()
    {
        // The character vector 12 is not parsed into a number, whether the target is a scalar or
        // an array.
        Assert.Throws<TelsalinNoConversionException>(() => To(Chars("12"), typeof(int)));
        Assert.Throws<TelsalinNoConversionException>(() => To(Chars("12"), typeof(long[])));
        // A reference to a plain object has no conversion to int.
        Assert.Throws<TelsalinNoConversionException>(() => To(Module1.ObjectToPock(s, new object()), typeof(int)));
        // A nested item holding characters cannot fill an item of an int[].
        Assert.Throws<TelsalinNoConversionException>(() => To(Nested((IntPtr)Chars("ab")), typeof(int[])));
        Assert.Throws<TelsalinNoConversionException>(() => To(Nested((IntPtr)Ints(1), (IntPtr)Chars("ab")), typeof(string)));
    }
}
