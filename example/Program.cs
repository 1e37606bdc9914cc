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
        ThreadMap* map = apl.NewThread(1);
        Console.WriteLine("CreateNetThread, then AbortNetThread: " + apl.Thunk<del_AbortNetThread>("AbortNetThread")(map, 1));
        string config = System.IO.Path.GetTempFileName();
        System.IO.File.WriteAllText(config, "<configuration/>");
        Console.WriteLine("AddSupportToConfigFile: " + Module1.AddSupportToConfigFile(config, 0) + " " + System.IO.File.ReadAllText(config).Length + " bytes");
        System.IO.File.Delete(config);
        apl.Stop();
    }
}
