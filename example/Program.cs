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
        Console.WriteLine("Job 6, 2 3⍴⍳6 as Int32[,] and back: " + Show(Pockets.Read(apl.ToPock(apl.ToType(
            Pockets.Make(Pockets.APLLONG, new[] { 2, 3 }, new[] { 1, 2, 3, 4, 5, 6 }), "System.Int32[,]")))));
        LOCALP* lp = Workspace.Local();
        apl.Thunk<del_EnumeratorGetAll>("EnumeratorGetAll")(apl.sdyalog, apl.Thunk<del_EnumeratorCreate>("EnumeratorCreate")(
            apl.sdyalog, apl.ToType(Pockets.Chars("abc"), "System.String")), lp);
        Console.WriteLine("Job 9, the items of the String 'abc': " + Show(Pockets.Read(lp->pock)));
        string file = System.IO.Path.GetTempFileName();
        System.IO.File.WriteAllText(file, "π ≠ 3", new System.Text.UTF8Encoding(true));
        Console.WriteLine("Job 15, a UTF-8 file read: " +
            Pockets.Read(apl.Thunk<del_ReadUnicodeFile>("ReadUnicodeFile")(apl.sdyalog, Workspace.Text(file), -1)));
        System.IO.File.Delete(file);
        Type calc = System.Reflection.Assembly.LoadFile(Calc.Export(apl, System.IO.Path.GetTempPath())).GetType("Samples.Calc");
        Console.WriteLine("Export Samples.Calc as calc.dll, then Add 2 3: " + calc.GetMethod("Add").Invoke(Activator.CreateInstance(calc), new object[] { 2, 3 }));
        apl.Stop();
    }

    static string Show(object o)
    {
        return o is Array a ? a.GetType().Name + " " + string.Join(" ", System.Linq.Enumerable.Cast<object>(a)) : "" + o;
    }
}
