/*
 * Drives name completion, member listing, the class tree, member flags and metadata delivery
 * through thunks. All tests share one interpreter and one assembly-context handle ac, loaded once
 * from mscorlib and System. Results come back as pockets read into object arrays; Types resolves
 * arrays of handle integers to the saved objects. The metadata tests check what
 * InstallMetaDataForType, ListAllMetaData and LoadAssembly add to the interpreter's MetaTypes and
 * MetaMembers lists, which keep growing across tests, so counts are taken relative to a value read
 * first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using TelsalinHost;
using Xunit;

// Job 11: the session explores .NET names and members, and the interpreter receives the
// metadata of assemblies through its metadata interface.
public unsafe class MembersTests
{
    static readonly Interpreter apl = Interpreter.Start();
    /// <summary>
    /// The names are one comma-separated string, and the handle is loaded once for the class, so
    /// every test searches the same assemblies.
    /// </summary>
    static readonly void* ac = apl.Thunk<del_LoadAssemblies>("LoadAssemblies")(apl.sdyalog, null, null, Workspace.Text("mscorlib.dll,System.dll"));

    static object Search(string usings, string typed)
    {
        return Pockets.Read(apl.Thunk<del_SenseSearch>("SenseSearch")(apl.sdyalog, ac, Workspace.Text(usings), Workspace.Text(typed)));
    }

    /// <summary>
    /// classes and nonPublic are 0 or 1 switches: nonPublic 1 adds private fields such as _items
    /// and classes 1 adds nested types such as SpecialFolder; typed filters by prefix, so "Add"
    /// gives exactly Add and AddRange.
    /// </summary>
    static object[] Members(object o, Type t, int classes, int nonPublic, string typed)
    {
        return (object[])Pockets.Read(apl.Thunk<del_GetMembers>("GetMembers")(apl.sdyalog, Module1.SaveObject(o), Module1.SaveObject(t), classes, nonPublic, Workspace.Text(typed)));
    }

    static object[] Types(object refs)
    {
        // Each item is a handle stored as an integer, turned back into a pointer before it is
        // resolved.
        return Array.ConvertAll((object[])refs, h => Module1.GetSavedObject((void*)(IntPtr)h));
    }

    [Fact]
    public void SessionCompletesNamesListsMembersAndShowsTheClassTree()
    {
        // A partial full type name completes to the full type name, while a partial namespace such
        // as System.Col completes to the namespace.
        Assert.Equal(new object[] { "System.Collections.ArrayList" }, Search("", "System.Collections.Arr"));
        object[] members = Members(new ArrayList(), null, 0, 0, "");
        Assert.Contains("Add", members);
        Assert.Contains("Count", members);
        LOCALP* lp = Workspace.Local();
        // tree[0] holds the type with the interfaces it implements, in any order, hence the set
        // comparison; tree[1] holds its base class.
        Assert.Equal(1, apl.Thunk<del_GetClassTree>("GetClassTree")(apl.sdyalog, Module1.SaveObject(new ArrayList()), null, lp));
        object[] tree = (object[])Pockets.Read(lp->pock);
        Assert.Equal(typeof(ArrayList), Types(tree[0])[0]);
        Assert.Equal(new HashSet<object> { typeof(ArrayList), typeof(IList), typeof(ICollection), typeof(IEnumerable), typeof(ICloneable) }, new HashSet<object>(Types(tree[0])));
        Assert.Equal(new object[] { typeof(object) }, Types(tree[1]));
    }

    [Fact]
    public void CompletionMemberListsAndMemberFlagsFollowTheirRules()
    {
        Assert.Equal(new object[] { "System.Collections" }, Search("", "System.Col"));
        // The usings list is separated by semicolons and lets a bare prefix match types in those
        // namespaces.
        object[] names = (object[])Search("System;System.Collections", "Arr");
        Assert.Contains("Array", names);
        Assert.Contains("ArrayList", names);

        object[] members = Members(null, typeof(ArrayList), 0, 0, "");
        Assert.Contains("Adapter", members);
        // By default, property accessors and private fields are left out of the list.
        Assert.DoesNotContain("get_Count", members);
        Assert.DoesNotContain("_items", members);
        Assert.Contains("_items", Members(new ArrayList(), null, 0, 1, ""));
        Assert.Equal(new object[] { "Add", "AddRange" }, Members(new ArrayList(), null, 0, 0, "Add"));
        Assert.DoesNotContain("SpecialFolder", Members(null, typeof(Environment), 0, 0, ""));
        Assert.Contains("SpecialFolder", Members(null, typeof(Environment), 1, 0, ""));

        var flags = apl.Thunk<del_GetMemberFlags>("GetMemberFlags");
        Assert.Equal(0x8001u, flags(apl.sdyalog, Module1.SaveObject(typeof(ArrayList)), Workspace.Text("Add"), 3));
        Assert.Equal(0x41u, flags(apl.sdyalog, Module1.SaveObject(typeof(ArrayList)), Workspace.Text("Adapter"), 7));
        Assert.Equal(0x8000u, flags(apl.sdyalog, Module1.SaveObject(typeof(object)), Workspace.Text("Finalize"), 8));
        var implements = apl.Thunk<del_ClassImplementsMember>("ClassImplementsMember");
        // ArrayList implements IList.Add, so this is true; it does not implement IDisposable, so
        // Dispose gives false.
        Assert.True(implements(apl.sdyalog, Module1.SaveObject(typeof(ArrayList)), Module1.SaveObject(typeof(IList)), Workspace.Text("Add"), 3));
        Assert.False(implements(apl.sdyalog, Module1.SaveObject(typeof(ArrayList)), Module1.SaveObject(typeof(IDisposable)), Workspace.Text("Dispose"), 7));
    }

    [Fact]
    public void InterpreterReceivesTheMetadataOfATypesAssembly()
    {
        int n = apl.Thunk<del_InstallMetaDataForType>("InstallMetaDataForType")(apl.sdyalog, Workspace.Text("System.Uri, System"));
        // The type is named assembly-qualified, and the count returned is the number of exported
        // types of its whole assembly.
        Assert.Equal(typeof(Uri).Assembly.GetExportedTypes().Length, n);
        // MetaTypes entries read as assembly then type, and MetaMembers entries as the full member
        // name then a number.
        Assert.Contains("System System.Uri", Interpreter.MetaTypes);
        Assert.Contains("System.Uri.AbsoluteUri 16", Interpreter.MetaMembers);
        MetadataReader reader = new MetadataReader(apl.sdyalog);
        reader.Dispose();
        // Disposing twice must not free the copy twice.
        reader.Dispose();   // its copy of the interfaces is freed once
    }

    [Fact]
    public void MetadataComesFromEveryAssemblyButDynamicOnesAndFromAssembliesLoadedToBeRead()
    {
        // An unknown type name installs nothing and returns 0.
        Assert.Equal(0, apl.Thunk<del_InstallMetaDataForType>("InstallMetaDataForType")(apl.sdyalog, Workspace.Text("System.Nope")));
        AppDomain.CurrentDomain.DefineDynamicAssembly(new System.Reflection.AssemblyName("Dynamic11"), AssemblyBuilderAccess.Run).DefineDynamicModule("m").DefineType("T11", System.Reflection.TypeAttributes.Public).CreateType();
        int before = Interpreter.MetaTypes.Count;
        // ListAllMetaData returns how many types it added, which must equal the growth of
        // MetaTypes; the dynamic assembly defined above is not among them.
        Assert.Equal(before + apl.Thunk<del_ListAllMetaData>("ListAllMetaData")(apl.sdyalog), Interpreter.MetaTypes.Count);
        Assert.DoesNotContain("Dynamic11 T11", Interpreter.MetaTypes);

        char* ebuf = (char*)Workspace.Alloc(512);
        // LoadAssembly takes a file path and an error buffer of 256 chars in 512 bytes, returns 1
        // on success and installs the metadata of the assembly it loaded.
        Assert.Equal(1, apl.Thunk<del_LoadAssembly>("LoadAssembly")(apl.sdyalog, Workspace.Text(typeof(Xunit.FactAttribute).Assembly.Location), 1, ebuf, 256));
        Assert.Contains("xunit.core Xunit.FactAttribute", Interpreter.MetaTypes);
    }
}
