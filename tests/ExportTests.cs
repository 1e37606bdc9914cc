/*
 * Exports APL classes of a workspace as .NET assemblies and checks the result through reflection.
 * The first test exports Calc and drives it both in-process through dynamic and from a child
 * executable compiled here and run under mono. That child has its own config naming the
 * interpreter type, so the DLL must start an interpreter outside this process. The second test
 * calls apl.Export with function and member descriptions, then inspects what was emitted: override
 * and overload shape, interface, static method, property versus field, and a serialized initial
 * value. It ends by asking FindOverrideTargets how many System.Object methods a function
 * description matches.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Telsalin;
using TelsalinHost;
using Xunit;

// Job 16: the interpreter exports a workspace's classes as a .NET assembly.
public unsafe class ExportTests
{
    /// <summary>
    /// A new GUID names the folder on each call, so every export writes into an empty folder; the
    /// empty ws.dws is there for exports that are given its path.
    /// </summary>
    static string Dir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "job16-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "ws.dws"), new byte[0]);
        return dir;
    }

    // A .NET program makes a Calc of the saved DLL, calls Add, which runs the workspace's APL
    // and raises the event the program handles,
    // reads the field that the DLL gives its initial value, and sets and reads a triggered field.
    [Fact]
    public void ADotNetProgramCallsTheExportedClass()
    {
        string dll = Calc.Export(Interpreter.Start(), Dir());
        Assembly a = Assembly.LoadFile(dll);
        Assert.Equal(new Version(1, 2, 3, 4), a.GetName().Version);
        dynamic calc = Activator.CreateInstance(a.GetType("Samples.Calc"));
        int added = 0;
        // The handler stores its argument, so the next two asserts show that Add both returned the
        // sum and raised Added with it.
        calc.Added += new Action<int>(n => added = n);
        Assert.Equal(5, calc.Add(2, 3));
        Assert.Equal(5, added);
        Assert.Equal(42, calc.Total);
        calc.Memory = 7;
        Assert.Equal(7, calc.Memory);

        // a program this one starts has its own interpreter
        string dir = Path.GetDirectoryName(dll), exe = Path.Combine(dir, "child.exe");
        // The child loads the DLL named by its first argument and writes the result of Add(19, 23)
        // to standard output.
        new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters(new string[0], exe, false) { GenerateExecutable = true },
            "class P { static void Main(string[] a) { var t = System.Reflection.Assembly.LoadFile(a[0]).GetType(\"Samples.Calc\");"
            + " System.Console.Write(t.GetMethod(\"Add\").Invoke(System.Activator.CreateInstance(t), new object[] { 19, 23 })); } }");
        // The appSettings entry tells the exported DLL which interpreter type to load in the child
        // process, and the two copied DLLs let it be resolved from the child's folder.
        File.WriteAllText(exe + ".config", "<configuration><appSettings><add key=\"TelsalinInterpreter\" value=\"TelsalinHost.Interpreter, TelsalinHost\"/></appSettings></configuration>");
        foreach (string f in new[] { "bridge132.dll", "TelsalinHost.dll" }) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(dir, f));
        var child = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", exe + " " + dll) { UseShellExecute = false, RedirectStandardOutput = true });
        // 19 + 23 = 42, so the output shows that the child's own interpreter ran the APL.
        Assert.Equal("42", child.StandardOutput.ReadToEnd());
    }

    // Overrides, interfaces, shared members, triggered fields and unknown type names each
    // shape what is emitted; FindOverrideTargets counts the virtual base methods a function overrides.
    [Fact]
    public void MembersAreEmittedAsDeclared()
    {
        Interpreter apl = Interpreter.Start();
        string dir = Dir();
        // Each type array is one signature, return type first: ToString gets a parameterless
        // overload and one taking a string; the third argument is 0 here, while Make passes 1 and
        // comes out static.
        LOCALP* toString = Interpreter.Function("ToString", new[] { "fmt" }, 0, new[] { "System.String" }, new[] { "System.String", "System.String" });
        apl.Export(Path.Combine(dir, "shapes.dll"), Path.Combine(dir, "ws.dws"), new string[0, 2], 0, "Shapes.Square", 2, "System.Object", "System.IDisposable",
            new[] { toString, Interpreter.Function("Dispose", new string[0], 0, new[] { "" }),
                    Interpreter.Function("Make", new[] { "side" }, 1, new[] { "Shapes.Square", "Nope.Side" }) },
            new[] { Interpreter.Member("Side", "System.Double"), Interpreter.Member("Count", "System.Int32", Pockets.Scalar(Pockets.APLLONG, 42)) },
            new uint[] { 2, 1 }, new LOCALP*[0]);
        Type t = Assembly.LoadFile(Path.Combine(dir, "shapes.dll")).GetType("Shapes.Square");
        BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        // Only the parameterless ToString overrides Object.ToString; the string overload is new
        // and non-virtual, and $BASEToString is emitted beside it for calls to the base.
        Assert.Equal(typeof(object), t.GetMethod("ToString", Type.EmptyTypes).GetBaseDefinition().DeclaringType);
        Assert.False(t.GetMethod("ToString", new[] { typeof(string) }).IsVirtual);
        Assert.NotNull(t.GetMethod("$BASEToString", all));
        Assert.True(typeof(IDisposable).IsAssignableFrom(t) && t.GetMethod("Dispose").IsVirtual);
        MethodInfo make = t.GetMethod("Make");
        // The unknown type Nope.Side becomes object for the parameter, and its name is reported in
        // the output.
        Assert.True(make.IsStatic && make.ReturnType == t && make.GetParameters()[0].ParameterType == typeof(object));
        Assert.Contains(Interpreter.Output, l => l.Contains("Nope.Side"));
        PropertyInfo side = t.GetProperty("Side");
        // Side has no initial value and comes out as a read-write property with no field of that
        // name.
        Assert.True(side.PropertyType == typeof(double) && side.CanRead && side.CanWrite && t.GetField("Side", all) == null);
        FieldInfo count = t.GetField("Count", all);
        Assert.True(count.IsStatic && count.IsPublic);
        // Count's initial value 42 is stored as BinaryFormatter bytes in an InitialFieldValue
        // attribute on the field.
        byte[] init = ((InitialFieldValue)count.GetCustomAttributes(typeof(InitialFieldValue), false)[0])._bytes;
        Assert.Equal(42, new BinaryFormatter().Deserialize(new MemoryStream(init)));

        void* hac = apl.Thunk<del_LoadAssemblies>("LoadAssemblies")(apl.sdyalog, null, null, Workspace.Text("mscorlib.dll"));
        void* obj;
        apl.Thunk<del_IsType>("IsType")(apl.sdyalog, hac, Workspace.Text("System.Object"), &obj);
        var targets = apl.Thunk<del_FindOverrideTargets>("FindOverrideTargets");
        // Of the two ToString signatures only the parameterless one matches a virtual method of
        // Object, giving 1; Finalize is virtual, while GetType is not, so it gives 0.
        Assert.Equal(1u, targets(apl.sdyalog, obj, hac, toString));
        Assert.Equal(1u, targets(apl.sdyalog, obj, hac, Interpreter.Function("Finalize", new string[0], 0, new[] { "" })));
        Assert.Equal(0u, targets(apl.sdyalog, obj, hac, Interpreter.Function("GetType", new string[0], 0, new[] { "System.Type" })));
        apl.Stop();
    }
}
