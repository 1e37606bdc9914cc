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
        apl.Stop();
    }
}
