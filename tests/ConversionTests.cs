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
        Pocket* matrix = Make(APLLONG, new[] { 2, 3 }, new[] { 1, 2, 3, 4, 5, 6 });
        Assert.Equal(new[,] { { 1, 2, 3 }, { 4, 5, 6 } }, Read(apl.ToPock(apl.ToType(matrix, "System.Int32[,]"))));
        Pocket* nested = Nested((IntPtr)Chars("ab"), (IntPtr)Ints(7, 8), (IntPtr)Scalar(APLDOUB, 2.5));
        Assert.Equal(new object[] { "ab", new[] { 7, 8 }, 2.5 }, Read(apl.ToPock(apl.ToType(nested, "System.Object[]"))));
        Assert.Equal("Grüße", Read(apl.ToPock(apl.ToType(Chars("Grüße"), "System.String"))));
        Pocket* bools = apl.ToPock(apl.ToType(Vector(APLBOOL, new[] { 1, 0, 1 }), "System.Boolean[]"));
        Assert.Equal(APLBOOL, ElementType(bools));
        Assert.Equal(new[] { 1, 0, 1 }, Read(bools));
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
        LOCALP* lp = Workspace.Local();
        Assert.Equal(0, apl.Thunk<del_EnumeratorGetNext>("EnumeratorGetNext")(apl.sdyalog, e, lp));
        Assert.Equal(10, Read(lp->pock));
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
        foreach (Encoding enc in new Encoding[] { new UTF8Encoding(true), new UnicodeEncoding(false, true) })
        {
            File.WriteAllText(path, "π ≠ 3\r\n", enc);
            Assert.Equal("π ≠ 3\r\n", Read(read(apl.sdyalog, Workspace.Text(path), -1)));
        }
        File.Delete(path);
    }
}
