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
        Type calc = System.Reflection.Assembly.LoadFile(Calc.Export(apl, System.IO.Path.GetTempPath())).GetType("Samples.Calc");
        Console.WriteLine("Export Samples.Calc as calc.dll, then Add 2 3: " + calc.GetMethod("Add").Invoke(Activator.CreateInstance(calc), new object[] { 2, 3 }));
        apl.Stop();
    }
}
