// Stand-in for the APL workspaces aplclasses3, aplclasses4 and aplclasses5 (⎕IO 1, ⎕ML 1), whose
// class APLClasses.Primitives the assemblies of the same names export.
using System;
using System.Collections;
using Telsalin;

namespace TelsalinHost
{
    static unsafe class Aplclasses
    {
        const string P = "APLClasses.Primitives";

        // ⍳⍵: of a scalar N the vector 1…N; of a vector, the array of that shape of its index vectors
        [Apl("aplclasses3", P), Apl("aplclasses4", P), Apl("aplclasses5", P, "IndexGen1"), Apl("aplclasses5", P, "IndexGen2"), Apl("aplclasses5", P, "IndexGen3")]
        static Pocket* IndexGen(Interpreter apl, Hashtable state, Pocket* arg)
        {
            object v = Pockets.Read(arg);
            Array a = v as Array ?? new[] { v };
            int[] n = new int[a.Length];
            // A count that is not whole, such as 2.5, is rounded here (half to even), where APL's
            // ⍳ gives DOMAIN ERROR.
            for (int i = 0; i < n.Length; i++) n[i] = Convert.ToInt32(a.GetValue(i));
            if (Pockets.Rank(arg) == 0)
            {
                int[] iota = new int[n[0]];
                for (int i = 0; i < iota.Length; i++) iota[i] = i + 1;
                return Ints(iota);
            }
            int count = 1;
            foreach (int d in n) count *= d;
            IntPtr[] items = new IntPtr[count];
            for (int i = 0; i < count; i++)
            {
                int[] index = new int[n.Length];
                for (int k = n.Length - 1, r = i; k >= 0; r /= n[k--]) index[k] = r % n[k] + 1;
                items[i] = (IntPtr)Ints(index);
            }
            return Pockets.Make(Pockets.APLPNTR, n, items);
        }

        // ⎕IO ⎕ML
        [Apl("aplclasses4", P), Apl("aplclasses5", P)]
        static Pocket* GetIOML(Interpreter apl, Hashtable state, Pocket* arg)
        {
            return Pockets.Vector(Pockets.APLBOOL, new[] { 1, 1 });
        }

        // Integers as the interpreter holds them: in the smallest type that fits.
        static Pocket* Ints(int[] v)
        {
            int max = 0;
            foreach (int x in v) max = Math.Max(max, Math.Abs(x));
            return Pockets.Vector(max < 128 ? Pockets.APLSINT : max < 32768 ? Pockets.APLINTG : Pockets.APLLONG, v);
        }
    }
}
