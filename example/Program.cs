// The example does the interpreter's part: it starts the bridge inside the interpreter's
// stand-in (stubs/interpreter) and calls thunks as an APL session would.
using System;
using TelsalinHost;

unsafe class Program
{
    static void Main()
    {
        Interpreter apl = Interpreter.Start("Example");
        Console.WriteLine("IsTypeOrNamespace Nope;System.String: " +
            apl.Thunk<del_IsTypeOrNamespace>("IsTypeOrNamespace")(apl.sdyalog, Workspace.Text("Nope;System.String")));
        void* ac = apl.Thunk<del_LoadAssemblies>("LoadAssemblies")(apl.sdyalog, null, null, Workspace.Text("mscorlib.dll,System.dll"));
        Console.WriteLine("Job 2, IsType System.Collections.ArrayList: " +
            apl.Thunk<del_IsType>("IsType")(apl.sdyalog, ac, Workspace.Text("System.Collections.ArrayList"), null));
        Console.WriteLine("Job 11, SenseSearch System.Collections.Arr: " + string.Join(" ", (object[])Pockets.Read(apl.Thunk<del_SenseSearch>("SenseSearch")(
            apl.sdyalog, ac, Workspace.Text(""), Workspace.Text("System.Collections.Arr")))) + "; metadata of System.Uri's assembly: " +
            apl.Thunk<del_InstallMetaDataForType>("InstallMetaDataForType")(apl.sdyalog, Workspace.Text("System.Uri, System")) +
            " types, " + Interpreter.MetaMembers.Count + " members received");
        apl.Stop();
    }
}
