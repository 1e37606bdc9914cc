/*
 * Tests the interpreter's assembly-cache thunks: LoadAssemblies builds a cache from a
 * comma-separated list of assembly names or paths, and IsNamespace, IsType, GetTypeOf, GetMyType,
 * GetTypeFlags and LoadAssembly are then asked about it. Every string is copied into the workspace
 * with Workspace.Text, and both tests share the one interpreter started here.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using TelsalinHost;
using Xunit;

// Job 2: the interpreter builds an assembly cache (⎕USING) and finds namespaces and types in it.
public unsafe class AssemblyTests
{
    static readonly Interpreter apl = Interpreter.Start();

    static void* Cache(string names)
    {
        // The two null arguments mean the cache is built from the names alone; the second test
        // passes a saved AssemblyBuilder in place of the second of them.
        return apl.Thunk<del_LoadAssemblies>("LoadAssemblies")(apl.sdyalog, null, null, Workspace.Text(names));
    }

    [Fact]
    public void HostFindsNamespacesAndTypesOfTheAssembliesItLoads()
    {
        void* ac = Cache("mscorlib.dll,System.dll");
        var isNamespace = apl.Thunk<del_IsNamespace>("IsNamespace");
        Assert.True(isNamespace(apl.sdyalog, ac, Workspace.Text("System.Collections")));
        Assert.False(isNamespace(apl.sdyalog, ac, Workspace.Text("System.Nope")));
        void* t;
        // IsType answers 1 and fills t with a saved-object handle that Module1.GetSavedObject
        // turns back into the Type.
        Assert.Equal(1, apl.Thunk<del_IsType>("IsType")(apl.sdyalog, ac, Workspace.Text("System.Collections.ArrayList"), &t));
        Assert.Equal(typeof(System.Collections.ArrayList), Module1.GetSavedObject(t));
        // A copy of eg2.dll under another name in the temp folder shows that a cache entry can be
        // a full path, not only an assembly name.
        string copy = Path.Combine(Path.GetTempPath(), "eg2-copy.dll");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eg2.dll"), copy, true);
        Assert.Equal(1, apl.Thunk<del_IsType>("IsType")(apl.sdyalog, Cache(copy), Workspace.Text("APLServices.Example"), &t));
        Assert.Equal(typeof(Uri), Module1.GetSavedObject(apl.Thunk<del_GetMyType>("GetMyType")(apl.sdyalog, null, ac, Workspace.Text("System.Uri"))));
        Assert.Equal(2u, apl.Thunk<del_GetTypeFlags>("GetTypeFlags")(apl.sdyalog, apl.Thunk<del_GetTypeOf>("GetTypeOf")(apl.sdyalog, ac, Workspace.Text("System.String"))));
        // 512 bytes hold 256 UTF-16 chars, which is the buffer size passed to LoadAssembly below.
        char* ebuf = (char*)Workspace.Alloc(512);
        Assert.Equal(1, apl.Thunk<del_LoadAssembly>("LoadAssembly")(apl.sdyalog, Workspace.Text(typeof(Module1).Assembly.Location), 0, ebuf, 256));
    }

    [Fact]
    public void BuiltAndParentNamespacesNestedTypesAndTypesOutsideTheCacheAreFoundAndLoadFailuresReported()
    {
        AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Dynamic2"), AssemblyBuilderAccess.Run);
        ab.DefineDynamicModule("m").DefineType("Making.T2", TypeAttributes.Public);
        // Nope.dll cannot be loaded, yet the cache still answers for the built assembly's
        // namespace and for System.dll's types.
        void* ac = apl.Thunk<del_LoadAssemblies>("LoadAssemblies")(apl.sdyalog, null, Module1.SaveObject(ab), Workspace.Text("System.dll,Nope.dll")), t;
        Assert.True(apl.Thunk<del_IsNamespace>("IsNamespace")(apl.sdyalog, ac, Workspace.Text("Making")));
        Assert.True(apl.Thunk<del_IsNamespace>("IsNamespace")(apl.sdyalog, ac, Workspace.Text("System.Collections")));
        Assert.Equal(1, apl.Thunk<del_IsType>("IsType")(apl.sdyalog, ac, Workspace.Text("System.Uri"), &t));
        // AssemblyTests lies outside the cache, so IsType answers 0, while GetTypeOf on the next
        // line still finds it.
        Assert.Equal(0, apl.Thunk<del_IsType>("IsType")(apl.sdyalog, ac, Workspace.Text("AssemblyTests"), &t));
        Assert.Equal(typeof(AssemblyTests), Module1.GetSavedObject(apl.Thunk<del_GetTypeOf>("GetTypeOf")(apl.sdyalog, ac, Workspace.Text("AssemblyTests"))));

        var flags = apl.Thunk<del_GetTypeFlags>("GetTypeFlags");
        void* env = apl.Thunk<del_GetMyType>("GetMyType")(apl.sdyalog, null, Cache("mscorlib.dll"), Workspace.Text("System.Environment"));
        // With a type as the first argument and no cache, GetMyType finds the nested enum
        // SpecialFolder by its short name.
        Assert.Equal(2u, flags(apl.sdyalog, apl.Thunk<del_GetMyType>("GetMyType")(apl.sdyalog, env, null, Workspace.Text("SpecialFolder"))));
        Assert.Equal(1u, flags(apl.sdyalog, Module1.SaveObject(typeof(System.Collections.IList))));
        Assert.Equal(0u, flags(apl.sdyalog, Module1.SaveObject(typeof(Uri))));

        char* ebuf = (char*)Workspace.Alloc(64);
        // An 8-char buffer takes at most 7 chars of the failure message plus the terminating zero.
        Assert.Equal(0, apl.Thunk<del_LoadAssembly>("LoadAssembly")(apl.sdyalog, Workspace.Text("/nope/Nope.dll"), 0, ebuf, 8));
        Assert.Equal(7, new string(ebuf).Length);
    }
}
