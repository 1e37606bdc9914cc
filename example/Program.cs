// The example does the interpreter's part: it starts the bridge inside the interpreter's
// stand-in (stubs/interpreter) and calls thunks as an APL session would; .NET code then calls
// the APL of the exported classes.
extern alias aplclasses3;
extern alias aplclasses4;
extern alias aplclasses5;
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
        aplclasses5::APLClasses.Primitives p5 = new aplclasses5::APLClasses.Primitives();
        Console.WriteLine("IndexGen 5 (aplclasses3, 4, 5): " + string.Join(" ", new aplclasses3::APLClasses.Primitives().IndexGen(5)) + ", "
            + string.Join(" ", new aplclasses4::APLClasses.Primitives().IndexGen(5)) + ", " + string.Join(" ", p5.IndexGen(5)));
        Console.WriteLine("GetIOML: " + string.Join(" ", p5.GetIOML()) + "; IndexGen 2 3, last: " + string.Join(" ", p5.IndexGen(2, 3)[1, 2])
            + "; IndexGen (2 2): " + p5.IndexGen(new[] { 2, 2 }).Length + " items");
        try { new ToTelsalin(typeof(Program).Assembly, "aplclasses3", "APLClasses.Primitives", 1, typeof(Program), null, null).Call("Nope", null, 0, null, null); }
        catch (TelsalinException e) { Console.WriteLine("Nope: " + e.Message); }
        apl.Stop();
    }
}
