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
        char* cp = (char*)Workspace.Alloc(64);
        apl.Thunk<del_GetExceptionMessage>("GetExceptionMessage")(apl.sdyalog, apl.Thunk<del_CreateTelsalinException>("CreateTelsalinException")(
            apl.sdyalog, 11, Workspace.Text("DOMAIN ERROR"), Workspace.Text(""), Workspace.Text("Example")), cp, 64);
        Console.WriteLine("GetExceptionMessage of a TelsalinException: " + new string(cp));
        apl.Stop();
    }
}
