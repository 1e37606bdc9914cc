/*
 * Exercises exported APL classes from the .NET side. It loads prebuilt class assemblies and calls
 * their methods dynamically. It builds a dynamic assembly whose attributes feed ToTelsalin's field
 * initialization and isolation, and creates delegates to an APL function through Module1. It also
 * checks how an APL error, a missing class and a domain unload surface. Every exported assembly
 * here holds the class named in P.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using TelsalinHost;
using Xunit;

// Jobs 17 and 20: .NET programs call APL through ToTelsalin, as the exported classes do.
public unsafe class ToTelsalinTests
{
    const string P = "APLClasses.Primitives";

    // An exported class, from its assembly built beside the tests (<part>/bin/<config>/net48).
    static dynamic New(string part, string name)
    {
        // Swaps the path segment, so .../tests/bin/Debug/net48/ becomes
        // .../001_part/bin/Debug/net48/.
        string dir = AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/", "/" + part + "/");
        return Activator.CreateInstance(Assembly.LoadFrom(Path.Combine(dir, name + ".dll")).GetType(P));
    }

    [Fact]
    public void ExportedPrimitivesRunTheirApl()
    {
        // Each of the three builds runs the same IndexGen, and with origin 1 it yields 1 to 5.
        foreach (dynamic p in new[] { New("001_part", "aplclasses3"), New("003_part", "aplclasses4"), New("002_aplclasses5", "aplclasses5") })
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, p.IndexGen(5));
        dynamic p5 = New("002_aplclasses5", "aplclasses5");
        Assert.Equal(new[] { 1, 1 }, p5.GetIOML());
        // Two numbers give a 2×3 matrix of one-origin index pairs, so the last element is 2 3.
        int[,][] m = p5.IndexGen(2, 3);
        Assert.Equal(new[] { 2, 3 }, new[] { m.GetLength(0), m.GetLength(1) });
        Assert.Equal(new[] { 2, 3 }, m[1, 2]);
        // The vector form returns an untyped Array whose elements are short vectors, and [1,0]
        // holds 2 1.
        Array a = p5.IndexGen(new[] { 2, 2 });
        Assert.Equal(new short[] { 2, 1 }, a.GetValue(1, 0));
    }

    /// <summary>
    /// Defines a public object field carrying its initial bytes in an InitialFieldValue attribute;
    /// pass 0 for an instance field.
    /// </summary>
    static void Field(TypeBuilder tb, string name, FieldAttributes static_, byte[] initial)
    {
        tb.DefineField(name, typeof(object), FieldAttributes.Public | static_).SetCustomAttribute(
            new CustomAttributeBuilder(typeof(InitialFieldValue).GetConstructor(new[] { typeof(byte[]) }), new object[] { initial }));
    }

    [Fact]
    public void ExportedClassesHaveInitialAndTriggeredFieldsIsolationAndDelegates()
    {
        AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Job20"), AssemblyBuilderAccess.Run);
        // Marks the assembly isolated, which the triggered-field checks below rely on, and names
        // aplclasses5 in its Binary attribute.
        ab.SetCustomAttribute(new CustomAttributeBuilder(typeof(TelsalinIsolationAttribute).GetConstructor(new[] { typeof(int) }), new object[] { 1 }));
        ab.SetCustomAttribute(new CustomAttributeBuilder(typeof(BinaryAttribute).GetConstructor(new[] { typeof(byte[]) }), new object[] { Encoding.UTF8.GetBytes("aplclasses5") }));
        MemoryStream bytes = new MemoryStream();
        // The initial value is a BinaryFormatter stream of the string ⍳5, so initialized fields
        // end up holding that string.
        new BinaryFormatter().Serialize(bytes, "⍳5");
        TypeBuilder tb = ab.DefineDynamicModule("Job20").DefineType("Fields", TypeAttributes.Public);
        Field(tb, "I", 0, bytes.ToArray());
        Field(tb, "S", FieldAttributes.Static, bytes.ToArray());
        // Three bytes that form no serialized stream, so initialization of this field fails.
        Field(tb, "Bad", 0, new byte[] { 1, 2, 3 });
        Type t = tb.CreateType();
        object o = Activator.CreateInstance(t);

        ToTelsalin own = new ToTelsalin(ab, "nowhere", P, 1, t, null, null);
        // An instance field needs the object, while a shared field is set through the type alone.
        own.InitializeInstanceField(o, t, "I");
        own.InitializeSharedField(t, "S");
        Assert.Equal("⍳5", t.GetField("I").GetValue(o));
        Assert.Equal("⍳5", t.GetField("S").GetValue(null));
        Assert.Throws<TelsalinInitFieldException>(() => own.InitializeInstanceField(o, t, "Bad"));

        // an isolated assembly's interpreter holds its own fields
        ToTelsalin shared = new ToTelsalin(GetType().Assembly, "aplclasses5", P, 1, t, null, null);
        shared.SetTriggeredField(0, "Count", 3, typeof(int));
        // Both use the same index and name; if the two shared an interpreter, this second set
        // would make both read 4.
        own.SetTriggeredField(0, "Count", 4, typeof(int));
        Assert.Equal(3, shared.GetTriggeredField(0, "Count", typeof(int)));
        Assert.Equal(4, own.GetTriggeredField(0, "Count", typeof(int)));

        // delegates to an APL function, as APL makes them: of two types, the second one twice (its type found again)
        Interpreter apl = Interpreter.Start();
        // Each delegate is invoked with 3 and must return IndexGen1's 1 2 3.
        foreach (Type dt in new[] { typeof(Func<int, int[]>), typeof(Converter<int, int[]>), typeof(Converter<int, int[]>) })
            Assert.Equal(new[] { 1, 2, 3 }, (int[])Module1.CreateNamedDelegate(apl.sdyalog, apl.thunks, apl.Class("aplclasses5", P), dt, "IndexGen1").DynamicInvoke(3));
    }

    [Fact]
    public void AnAplErrorOrAMissingClassIsAnException()
    {
        ToTelsalin ws = new ToTelsalin(GetType().Assembly, "aplclasses3", P, 1, GetType(), null, null);
        // Calling an undefined name raises TelsalinException carrying APL error 6 and its message.
        TelsalinException e = Assert.Throws<TelsalinException>(() => ws.Call("Nope", null, 0, null, null));
        Assert.Equal(6, e.error);
        Assert.Equal("VALUE ERROR: Nope", e.Message);
        // A class name the workspace lacks fails already in the constructor.
        Assert.Throws<TelsalinLoadException>(() => new ToTelsalin(GetType().Assembly, "aplclasses3", "Nope", 1, GetType(), null, null));
    }

    /// <summary>
    /// Static, so DoCallBack can run it in another domain without carrying an instance across.
    /// </summary>
    static void LoadPrimitives() { New("001_part", "aplclasses3"); }

    [Fact]
    public void UnloadingTheDomainOfAnExportedClassTellsTheInterpreter()
    {
        Interpreter.Start();
        // Copying this domain's setup keeps the base directory, so New finds the part folder from
        // the new domain too.
        AppDomain d = AppDomain.CreateDomain("Job20", null, AppDomain.CurrentDomain.SetupInformation);
        d.DoCallBack(LoadPrimitives);
        // Unloading the domain after the class was loaded there writes a notice to the
        // interpreter's output.
        AppDomain.Unload(d);
        Assert.Contains("AppDomain Job20 unloads aplclasses3", Interpreter.Output);
    }
}
