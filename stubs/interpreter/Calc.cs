// Stand-in for the APL workspace calc and its class Samples.Calc, which job 16 exports as a .NET
// assembly: Add (Int32←Int32 a, Int32 b) adds and raises the event Added (an Action<Int32>) with
// the sum, the field Total starts as 42, the triggered field Memory lives in the interpreter.
using System;
using System.Collections;
using System.IO;
using Telsalin;

namespace TelsalinHost
{
    public static unsafe class Calc
    {
        // r←Add(a b): r←a+b ⋄ ⎕NQ ⎕THIS 'Added' r
        [Apl("calc", "Samples.Calc")]
        static Pocket* Add(Interpreter apl, Hashtable state, Pocket* arg)
        {
            Array ab = (Array)Pockets.Read(arg);
            Pocket* r = Pockets.Scalar(Pockets.APLLONG, Convert.ToInt32(ab.GetValue(0)) + Convert.ToInt32(ab.GetValue(1)));
            apl.Thunk<del_RaiseEvent>("RaiseEvent")(apl.sdyalog, (void*)(IntPtr)state["⎕THIS"], Workspace.Text("Added"), Workspace.Local(r));
            return r;
        }

        // The interpreter exports the workspace (saved as calc.dws, its file holding its name) as
        // calc.dll, version 1.2.3.4, in the folder dir; the DLL's path.
        public static string Export(Interpreter apl, string dir)
        {
            File.WriteAllText(Path.Combine(dir, "calc.dws"), "calc");
            apl.Export(Path.Combine(dir, "calc.dll"), Path.Combine(dir, "calc.dws"), new[,] { { "AssemblyVersionAttribute", "1.2.3.4" } }, 0, "Samples.Calc", 1, "", "",
                new[] { Interpreter.Function("Add", new[] { "a", "b" }, 0, new[] { "System.Int32", "System.Int32", "System.Int32" }) },
                new[] { Interpreter.Member("Total", "System.Int32", Pockets.Scalar(Pockets.APLLONG, 42)), Interpreter.Member("Memory", "System.Int32") }, new uint[] { 0, 2 },
                new[] { Interpreter.Member("Added", "System.Action`1[System.Int32]") });
            return Path.Combine(dir, "calc.dll");
        }
    }
}
