// Stand-in for an APL workspace "events" whose class Handlers holds the callbacks a session
// attaches to .NET events: Show prints its arguments to the session, Where the section of the
// .NET stack that called it (GetNthStackSection 0), one line each.
using System;
using System.Collections;
using Telsalin;

namespace TelsalinHost
{
    static unsafe class Events
    {
        static void Print(string fn, object v)
        {
            object[] a = v as object[] ?? new[] { v };
            Interpreter.Print(fn + " " + string.Join(" ", a));
        }

        [Apl("events", "Handlers")]
        static Pocket* Show(Interpreter apl, Hashtable state, Pocket* arg)
        {
            Print("Show", Pockets.Read(arg));
            return null;
        }

        [Apl("events", "Handlers")]
        static Pocket* Where(Interpreter apl, Hashtable state, Pocket* arg)
        {
            foreach (object line in (object[])Pockets.Read(apl.Thunk<del_GetNthStackSection>("GetNthStackSection")(apl.sdyalog, 0)))
                Print("Where", line);
            return null;
        }
    }
}
