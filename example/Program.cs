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
        apl.Using("mscorlib.dll");
        void* sb = apl.New("System.Text.StringBuilder", Pockets.Chars("abc"));
        apl.Call(sb, null, "Append", Pockets.Scalar(Pockets.APLLONG, 42));
        Console.WriteLine("⎕NEW StringBuilder 'abc', Append 42: " + Pockets.Read(apl.Call(sb, null, "ToString")) + ", its Length " +
            Pockets.Read(apl.Get(sb, null, "Length")) + ", Int32.MaxValue " + Pockets.Read(apl.Get(null, apl.TypeHandle("System.Int32"), "MaxValue")));
        Console.WriteLine("Example.asmx/Add?arg1=2&arg2=3: " + Site.Make("006_src", "eg2").Serve("Example.asmx/Add", "arg1=2&arg2=3"));
        Console.WriteLine("index.aspx: " + Site.Make("005_UC", "tutorial").Serve("index.aspx", ""));
        apl.Stop();
    }
}
