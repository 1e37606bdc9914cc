/*
 * Plays the part of an APL session working with .NET objects. Session starts an interpreter,
 * optionally in a named domain, and opens mscorlib, plus this test assembly in the default domain
 * so that Named resolves. apl.New, Call, Get and Set wrap the interpreter's thunks and take and
 * return pockets; the helpers here read pockets back into CLR values and turn handle pockets into
 * pointers. A failing call does not throw into the test: it returns null, Errno becomes 90 and
 * Thrown reads the type of the saved exception. Chosen calls Module1.FindMatch directly to show
 * which overload wins for a given pocket.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Telsalin;
using TelsalinHost;
using Xunit;

// A class of this assembly, for a default property and an instance field.
[DefaultMember("Name")]
public class Named
{
    public string Name { get; set; }
    public int Count;
}

// Jobs 3, 4 and 5: the interpreter creates .NET objects (⎕NEW), calls their methods and reads and
// writes their properties and fields through the thunks, as an APL session does.
public unsafe class ObjectTests
{
    static Interpreter Session(string domain = null)
    {
        Interpreter apl = Interpreter.Start(domain);
        // A named domain opens only mscorlib, so tests that use Named run in the default domain.
        apl.Using(domain == null ? "mscorlib.dll,Telsalin.Tests.dll" : "mscorlib.dll");
        return apl;
    }

    static IntPtr P(Pocket* p) { return (IntPtr)p; }
    static Pocket* Ref(void* h) { return Pockets.Ref((IntPtr)h); }
    static object Read(Pocket* p) { return Pockets.Read(p); }
    /// <summary>
    /// H expects a pocket holding a handle as an integer, as the GetType call returns.
    /// </summary>
    static void* H(Pocket* p) { return (void*)(IntPtr)Read(p); }
    static Type Thrown() { return Module1.GetSavedObject(Interpreter.Exception).GetType(); }

    [Fact]
    public void NewCreatesObjectsCastsThemAndCallsBaseConstructors()
    {
        Interpreter apl = Session("Job3");
        void* sb = apl.New("System.Text.StringBuilder", Pockets.Chars("abc"));
        Assert.Equal("abc", Read(apl.Call(sb, null, "ToString")));
        Assert.Equal(100, Read(apl.Get(apl.New("System.Text.StringBuilder", Pockets.Ints(100)), null, "Capacity")));

        int flags;
        tagNET_FROM_APL* f = Workspace.New<tagNET_FROM_APL>();
        // GetConstructors returns the constructor list and writes flags, which are compared only
        // as the constant 3; FindMethodMatch then picks the overload that fits the character
        // vector xy.
        f->methods = apl.Thunk<del_GetConstructors>("GetConstructors")(apl.sdyalog, apl.TypeHandle("System.Text.StringBuilder"), &flags);
        Assert.Equal(3, flags);
        f->args = Workspace.Local(Pockets.Chars("xy"));
        Assert.True(apl.Thunk<del_FindMethodMatch>("FindMethodMatch")(apl.sdyalog, f) >= 0);
        // A constructor match returns an object handle in result rather than a converted APL
        // value.
        Assert.Equal(1, f->is_object);
        Assert.Equal("xy", Read(apl.Call(f->result, null, "ToString")));

        var cast = apl.Thunk<del_Cast>("Cast");
        Assert.Equal(1, apl.Thunk<del_Equality>("Equality")(apl.sdyalog, sb, cast(apl.sdyalog, 0, apl.TypeHandle("System.Object"), sb, null)));
        // A StringBuilder cannot be cast to String, so Cast returns null; the next cast takes an
        // APL value instead of a handle and boxes 7 as Int64.
        Assert.True(cast(apl.sdyalog, 0, apl.TypeHandle("System.String"), sb, null) == null);
        void* big = cast(apl.sdyalog, 0, apl.TypeHandle("System.Int64"), null, Workspace.Local(Pockets.Scalar(Pockets.APLLONG, 7)));
        Assert.Equal("System.Int64", Read(apl.Get(H(apl.Call(big, null, "GetType")), null, "FullName")));

        void* e = apl.New("System.ArgumentException");
        // CallBaseConstructor runs the ArgumentException constructor on an existing object, so its
        // Message changes in place.
        Assert.Equal(0, apl.Thunk<del_CallBaseConstructor>("CallBaseConstructor")(apl.sdyalog, e, apl.TypeHandle("System.ArgumentException"),
            (Pocket**)Workspace.Local(Pockets.Chars("from the base"))));
        Assert.Equal("from the base", Read(apl.Get(e, null, "Message")));
        apl.Stop();
    }

    [Fact]
    public void MethodsTakeTheOverloadTheirArgumentsFitAndFillByRefs()
    {
        Interpreter apl = Session("Job4");
        void* sb = apl.New("System.Text.StringBuilder", Pockets.Chars("abc"));
        apl.Call(sb, null, "Append", Pockets.Scalar(Pockets.APLLONG, 5));
        apl.Call(sb, null, "Append", Pockets.Chars("xyz"));
        Assert.Equal("abc5xyz", Read(apl.Call(sb, null, "ToString")));

        void* r = apl.New("Telsalin.ByRef", Pockets.Scalar(Pockets.APLSINT, 0));
        void* int32 = apl.TypeHandle("System.Int32");
        // ByRef receives the out parameter: TryParse returns 1 for true, and the ByRef's Value
        // becomes 42.
        Assert.Equal(1, Read(apl.Call(null, int32, "TryParse", Pockets.Nested(P(Pockets.Chars("42")), P(Ref(r))))));
        Assert.Equal(42, Read(apl.Get(r, null, "Value")));
        ByRef b = new ByRef(0, typeof(int));
        // SetValue converts the pocket to the ByRef's declared type, so the 9 stored is an Int32.
        b.SetValue(apl.sdyalog, Workspace.Local(Pockets.Ints(9)));
        Assert.Equal(9, b.Value);

        void* max;
        // Member returns 3 here along with a handle to the Max group; CallMethod writes the result
        // back into lp, overwriting the argument 3 7 with 7.
        Assert.Equal(3, apl.Member(null, apl.TypeHandle("System.Math"), "Max", out max));
        LOCALP* lp = Workspace.Local(Pockets.Ints(3, 7));
        Assert.Equal(0, apl.Thunk<del_CallMethod>("CallMethod")(apl.sdyalog, null, max, lp, 0));
        Assert.Equal(7, Read(lp->pock));
        // The base implementation found for a StringBuilder is the Object type.
        Assert.Equal(1, apl.Thunk<del_Equality>("Equality")(apl.sdyalog, apl.TypeHandle("System.Object"),
            apl.Thunk<del_GetBaseImplementation>("GetBaseImplementation")(apl.sdyalog, sb, null)));
        Assert.Equal(1, apl.Thunk<del_IsInterfaceMethod>("IsInterfaceMethod")(apl.sdyalog, apl.TypeHandle("System.IDisposable"), Workspace.Text("Dispose")));
        apl.Stop();
    }

    [Fact]
    public void PropertiesAndFieldsReadAndWrite()
    {
        Interpreter apl = Session();
        void* sb = apl.New("System.Text.StringBuilder", Pockets.Chars("abc"));
        Assert.Equal(3, Read(apl.Get(sb, null, "Length")));
        apl.Set(sb, null, "Capacity", Pockets.Ints(50));
        Assert.Equal(50, Read(apl.Get(sb, null, "Capacity")));
        Assert.Equal(int.MaxValue, Read(apl.Get(null, apl.TypeHandle("System.Int32"), "MaxValue")));

        void* n = apl.New("Named");
        apl.Set(n, null, "Count", Pockets.Ints(4));
        Assert.Equal(4, Read(apl.Get(n, null, "Count")));
        apl.Thunk<del_SetDefaultProperty>("SetDefaultProperty")(apl.sdyalog, n, null, Workspace.Local(Pockets.Chars("dflt")));
        LOCALP* lp = Workspace.Local();
        apl.Thunk<del_GetDefaultProperty>("GetDefaultProperty")(apl.sdyalog, n, null, lp);
        Assert.Equal("dflt", Read(lp->pock));

        void* list = apl.New("System.Collections.Generic.List`1[System.String]");
        apl.Call(list, null, "Add", Pockets.Chars("x"));
        apl.Call(list, null, "Add", Pockets.Chars("yz"));
        // The trailing true marks an indexed property access: one item reads index 1, and the pair
        // 0 'w' writes w at index 0.
        Assert.Equal("yz", Read(apl.Call(list, null, "Item", Pockets.Ints(1), true)));
        apl.Call(list, null, "Item", Pockets.Nested(P(Pockets.Scalar(Pockets.APLLONG, 0)), P(Pockets.Chars("w"))), true);
        uint syn;
        // FindNetDefaultProp finds the Item indexer of the list; syn is compared only as the
        // constant 4.
        void* item = apl.Thunk<del_FindNetDefaultProp>("FindNetDefaultProp")(apl.sdyalog, list, null, &syn);
        Assert.Equal(4u, syn);
        lp = Workspace.Local(Pockets.Ints(0));
        Assert.Equal(0, apl.Thunk<del_GetProperty>("GetProperty")(apl.sdyalog, list, item, lp));
        Assert.Equal("w", Read(lp->pock));
        // SetProperty takes index and value together as one nested vector: (1 'v') sets item 1.
        Assert.Equal(0, apl.Thunk<del_SetProperty>("SetProperty")(apl.sdyalog, list, item,
            Workspace.Local(Pockets.Nested(P(Pockets.Scalar(Pockets.APLLONG, 1)), P(Pockets.Chars("v")))), 1));
        Assert.Equal("v", Read(apl.Call(list, null, "Item", Pockets.Ints(1), true)));
        apl.Stop();
    }

    // Which overload FindMatch chooses for an APL argument: the highest score of CanCoerceArguments, by the
    // argument's element type, the count of its items and CanCoerceNumber for other CLR numbers.
    static string Chosen(Type t, string name, Pocket* p)
    {
        // Every public overload with the name is a candidate, and the index FindMatch returns
        // points into this array.
        MethodBase[] ms = t.GetMethods().Where(m => m.Name == name).ToArray();
        // A null pocket stands for no argument at all, and a negative result means no overload
        // fits.
        int i = Module1.FindMatch(null, ms, p == null ? null : Workspace.Local(p), 1);
        return i < 0 ? "none" : string.Join(",", ms[i].GetParameters().Select(q => q.ParameterType.Name));
    }

    [Fact]
    public void OverloadsScoreByElementTypeCountAndCoercion()
    {
        Type sb = typeof(StringBuilder), math = typeof(Math);
        // Each APL element type picks its own CLR overload: long to Int32, small int to SByte, int
        // to Int16, bool to Boolean, double to Double, decimal to Decimal and a character vector
        // to Char[].
        Assert.Equal("Int32", Chosen(sb, "Append", Pockets.Scalar(Pockets.APLLONG, 5)));
        Assert.Equal("SByte", Chosen(sb, "Append", Pockets.Scalar(Pockets.APLSINT, 5)));
        Assert.Equal("Int16", Chosen(sb, "Append", Pockets.Scalar(Pockets.APLINTG, 300)));
        Assert.Equal("Boolean", Chosen(sb, "Append", Pockets.Scalar(Pockets.APLBOOL, 1)));
        Assert.Equal("Double", Chosen(sb, "Append", Pockets.Scalar(Pockets.APLDOUB, 2.5)));
        Assert.Equal("Decimal", Chosen(sb, "Append", Pockets.Scalar(Pockets.APLDECF, new Dec128(2))));
        Assert.Equal("Char[]", Chosen(sb, "Append", Pockets.Chars("xyz")));
        Assert.Equal("Int32,Char[]", Chosen(sb, "Insert", Pockets.Nested(P(Pockets.Scalar(Pockets.APLLONG, 1)), P(Pockets.Chars("ab")))));
        Assert.Equal("", Chosen(sb, "ToString", null));
        Assert.Equal("Int32,Int32", Chosen(math, "Max", Pockets.Ints(3, 7)));
        Assert.Equal("Double,Double", Chosen(math, "Max", Pockets.Vector(Pockets.APLDOUB, new[] { 2.5, 1 })));
        // FromTicks has only an Int64 overload, so an APL long still matches through
        // CanCoerceNumber.
        Assert.Equal("Int64", Chosen(typeof(TimeSpan), "FromTicks", Pockets.Scalar(Pockets.APLLONG, 5)));
        // Three items fit no two-parameter Max, a 1×2 matrix is not a scalar for Abs, and a 2×2
        // matrix passes whole as one Object; TryParse needs a ByRef for its out parameter, so a
        // plain 0 fails.
        Assert.Equal("none", Chosen(math, "Max", Pockets.Ints(1, 2, 3)));
        Assert.Equal("none", Chosen(math, "Abs", Pockets.Make(Pockets.APLLONG, new[] { 1, 2 }, new[] { 1, 2 })));
        Assert.Equal("Object", Chosen(typeof(System.Collections.ArrayList), "Add", Pockets.Make(Pockets.APLLONG, new[] { 2, 2 }, new[] { 1, 2, 3, 4 })));
        Assert.Equal("none", Chosen(typeof(int), "TryParse", Pockets.Nested(P(Pockets.Chars("1")), P(Pockets.Ints(0)))));
    }

    [Fact]
    public void FailingCallsReportTheirExceptionAndNoCrash()
    {
        Interpreter apl = Session();
        void* sb = apl.New("System.Text.StringBuilder", Pockets.Chars("abc"));
        // Each failing case below returns null or 90 and records the exception's type: no
        // overload, an out-of-range argument in the method itself, and a rejected property value.
        Assert.True(apl.Call(null, apl.TypeHandle("System.Math"), "Max", Pockets.Ints(1, 2, 3)) == null);
        Assert.Equal(90, apl.Errno);
        Assert.Equal(typeof(MissingMethodException), Thrown());

        apl.Call(sb, null, "Remove", Pockets.Ints(10, 5));
        Assert.Equal(90, apl.Errno);
        Assert.Equal(typeof(ArgumentOutOfRangeException), Thrown());

        apl.Set(sb, null, "Capacity", Pockets.Ints(-1));
        Assert.Equal(90, apl.Errno);
        Assert.Equal(typeof(ArgumentOutOfRangeException), Thrown());

        void* remove;
        apl.Member(sb, null, "Remove", out remove);
        // Remove has no overload that takes a character vector, so CallMethod reports
        // MissingMethodException.
        Assert.Equal(90, apl.Thunk<del_CallMethod>("CallMethod")(apl.sdyalog, sb, remove, Workspace.Local(Pockets.Chars("no")), 0));
        Assert.Equal(typeof(MissingMethodException), Thrown());

        void* r = apl.New("Telsalin.ByRef", Pockets.Chars("no"));
        // A ByRef created around the string no makes TryParse fail, and the exception recorded is
        // a FormatException.
        apl.Call(null, apl.TypeHandle("System.Int32"), "TryParse", Pockets.Nested(P(Pockets.Chars("4")), P(Ref(r))));
        Assert.Equal(typeof(FormatException), Thrown());

        Assert.True(apl.New("System.Text.StringBuilder", Pockets.Nested(P(Pockets.Chars("a")), P(Pockets.Chars("b")))) == null);
        Assert.Equal(typeof(MissingMethodException), Thrown());
        // After all these failures the StringBuilder still holds abc, so none of them changed it.
        Assert.Equal("abc", Read(apl.Call(sb, null, "ToString")));
        apl.Stop();
    }
}
