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
        Console.WriteLine("IsNamespace System.Collections, IsType System.Collections.ArrayList, IsNamespace System.Nope: " +
            apl.Thunk<del_IsNamespace>("IsNamespace")(apl.sdyalog, ac, Workspace.Text("System.Collections")) + " " +
            apl.Thunk<del_IsType>("IsType")(apl.sdyalog, ac, Workspace.Text("System.Collections.ArrayList"), null) + " " +
            apl.Thunk<del_IsNamespace>("IsNamespace")(apl.sdyalog, ac, Workspace.Text("System.Nope")));
        Console.WriteLine("InstallMetaDataForType System.Uri: " +
            apl.Thunk<del_InstallMetaDataForType>("InstallMetaDataForType")(apl.sdyalog, Workspace.Text("System.Uri, System")) +
            " types received " + Interpreter.MetaTypes.Count + ", members " + Interpreter.MetaMembers.Count);
        apl.Stop();
    }
}
