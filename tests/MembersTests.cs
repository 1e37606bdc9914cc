using System;
using System.Reflection.Emit;
using TelsalinHost;
using Xunit;

// Job 11: the session explores .NET names and members, and the interpreter receives the
// metadata of assemblies through its metadata interface.
public unsafe class MembersTests
{
    static readonly Interpreter apl = Interpreter.Start();

    [Fact]
    public void InterpreterReceivesTheMetadataOfATypesAssembly()
    {
        int n = apl.Thunk<del_InstallMetaDataForType>("InstallMetaDataForType")(apl.sdyalog, Workspace.Text("System.Uri, System"));
        Assert.Equal(typeof(Uri).Assembly.GetExportedTypes().Length, n);
        Assert.Contains("System System.Uri", Interpreter.MetaTypes);
        Assert.Contains("System.Uri.AbsoluteUri 16", Interpreter.MetaMembers);
    }

    [Fact]
    public void MetadataComesFromEveryAssemblyButDynamicOnesAndFromAssembliesLoadedToBeRead()
    {
        Assert.Equal(0, apl.Thunk<del_InstallMetaDataForType>("InstallMetaDataForType")(apl.sdyalog, Workspace.Text("System.Nope")));
        AppDomain.CurrentDomain.DefineDynamicAssembly(new System.Reflection.AssemblyName("Dynamic11"), AssemblyBuilderAccess.Run).DefineDynamicModule("m").DefineType("T11", System.Reflection.TypeAttributes.Public).CreateType();
        int before = Interpreter.MetaTypes.Count;
        Assert.Equal(before + apl.Thunk<del_ListAllMetaData>("ListAllMetaData")(apl.sdyalog), Interpreter.MetaTypes.Count);
        Assert.DoesNotContain("Dynamic11 T11", Interpreter.MetaTypes);

        char* ebuf = (char*)Workspace.Alloc(512);
        Assert.Equal(1, apl.Thunk<del_LoadAssembly>("LoadAssembly")(apl.sdyalog, Workspace.Text(typeof(Xunit.FactAttribute).Assembly.Location), 1, ebuf, 256));
        Assert.Contains("xunit.core Xunit.FactAttribute", Interpreter.MetaTypes);
    }
}
