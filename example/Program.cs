// The example does the interpreter's part: it starts the bridge inside the interpreter's
// stand-in (stubs/interpreter) and calls thunks as an APL session would; .NET code then calls
// the APL of the exported classes.
extern alias aplclasses3;
extern alias aplclasses4;
extern alias aplclasses5;
using System;
using TelsalinHost;

/// <summary>
/// Runs the jobs in order against one interpreter from Start("Example"), which is stopped at the
/// end of the first block, then starts a second one for the Windows Forms and DataTable jobs. Each
/// thunk is fetched by its exported name and typed by a delegate; all but AbortNetThread get the
/// session pointer sdyalog as their first argument.
/// </summary>
unsafe class Program
{
    static void Main()
    {
        Interpreter apl = Interpreter.Start("Example");
        Console.WriteLine("IsTypeOrNamespace Nope;System.String: " +
            apl.Thunk<del_IsTypeOrNamespace>("IsTypeOrNamespace")(apl.sdyalog, Workspace.Text("Nope;System.String")));
        // The two assemblies are named in one comma-separated text, and the pointer ac returned
        // here is the second argument of IsType and SenseSearch below, so this call comes before
        // them.
        void* ac = apl.Thunk<del_LoadAssemblies>("LoadAssemblies")(apl.sdyalog, null, null, Workspace.Text("mscorlib.dll,System.dll"));
        Console.WriteLine("Job 2, IsType System.Collections.ArrayList: " +
            apl.Thunk<del_IsType>("IsType")(apl.sdyalog, ac, Workspace.Text("System.Collections.ArrayList"), null));
        // The SenseSearch result is read as an object array and joined with spaces; since string
        // operands are evaluated left to right, the member count printed at the end is read from
        // Interpreter.MetaMembers after InstallMetaDataForType has run.
        Console.WriteLine("Job 11, SenseSearch System.Collections.Arr: " + string.Join(" ", (object[])Pockets.Read(apl.Thunk<del_SenseSearch>("SenseSearch")(
            apl.sdyalog, ac, Workspace.Text(""), Workspace.Text("System.Collections.Arr")))) + "; metadata of System.Uri's assembly: " +
            apl.Thunk<del_InstallMetaDataForType>("InstallMetaDataForType")(apl.sdyalog, Workspace.Text("System.Uri, System")) +
            " types, " + Interpreter.MetaMembers.Count + " members received");
        apl.Using("mscorlib.dll");
        void* sb = apl.New("System.Text.StringBuilder", Pockets.Chars("abc"));
        // Append's result is dropped because the builder is changed in place, so ToString then
        // gives "abc" followed by "42", and Length reads 5.
        apl.Call(sb, null, "Append", Pockets.Scalar(Pockets.APLLONG, 42));
        // Get with a null object and a type handle reads a static member, here Int32.MaxValue,
        // 2147483647.
        Console.WriteLine("⎕NEW StringBuilder 'abc', Append 42: " + Pockets.Read(apl.Call(sb, null, "ToString")) + ", its Length " +
            Pockets.Read(apl.Get(sb, null, "Length")) + ", Int32.MaxValue " + Pockets.Read(apl.Get(null, apl.TypeHandle("System.Int32"), "MaxValue")));
        // Make builds a 2 by 3 array of 1 to 6; after ToType to Int32[,] and ToPock back, Show
        // prints the type name of what Pockets.Read returns, then the six items in row order.
        Console.WriteLine("Job 6, 2 3⍴⍳6 as Int32[,] and back: " + Show(Pockets.Read(apl.ToPock(apl.ToType(
            Pockets.Make(Pockets.APLLONG, new[] { 2, 3 }, new[] { 1, 2, 3, 4, 5, 6 }), "System.Int32[,]")))));
        // lp is the slot EnumeratorGetAll fills: the enumerator that EnumeratorCreate makes over
        // the String "abc" is passed straight in, and the items are read from lp->pock afterwards.
        LOCALP* lp = Workspace.Local();
        apl.Thunk<del_EnumeratorGetAll>("EnumeratorGetAll")(apl.sdyalog, apl.Thunk<del_EnumeratorCreate>("EnumeratorCreate")(
            apl.sdyalog, apl.ToType(Pockets.Chars("abc"), "System.String")), lp);
        Console.WriteLine("Job 9, the items of the String 'abc': " + Show(Pockets.Read(lp->pock)));
        string file = System.IO.Path.GetTempFileName();
        // UTF8Encoding(true) writes a byte order mark before the text, so the read goes through a
        // file that starts with one; the file is deleted once it has been read.
        System.IO.File.WriteAllText(file, "π ≠ 3", new System.Text.UTF8Encoding(true));
        Console.WriteLine("Job 15, a UTF-8 file read: " +
            Pockets.Read(apl.Thunk<del_ReadUnicodeFile>("ReadUnicodeFile")(apl.sdyalog, Workspace.Text(file), -1)));
        System.IO.File.Delete(file);
        // The map from NewThread(1) is passed to AbortNetThread together with the same 1.
        ThreadMap* map = apl.NewThread(1);
        Console.WriteLine("Job 13, CreateNetThread, then AbortNetThread: " + apl.Thunk<del_AbortNetThread>("AbortNetThread")(map, 1));
        string config = System.IO.Path.GetTempFileName();
        // The file starts as an empty configuration element, and its text length is read only
        // after AddSupportToConfigFile has returned, so the printed count is that of the file as
        // the call left it.
        System.IO.File.WriteAllText(config, "<configuration/>");
        Console.WriteLine("Job 23, AddSupportToConfigFile: " + Module1.AddSupportToConfigFile(config, 0) + " " + System.IO.File.ReadAllText(config).Length + " bytes");
        System.IO.File.Delete(config);
        // The three ints are the hours, minutes and seconds of TimeSpan(1, 30, 0), one and a half
        // hours, so adding it to itself gives 03:00:00.
        void* ts = apl.New("System.TimeSpan", Pockets.Ints(1, 30, 0));
        LOCALP* r = Workspace.Local();
        apl.Thunk<del_RunOperator>("RunOperator")(apl.sdyalog, null, ts, ts, r, '+');
        // RunOperator leaves its result in r; the first item, an object pointer, goes to _ToString
        // with the same r, so r->pock read afterwards holds the text.
        apl.Thunk<del__ToString>("_ToString")(apl.sdyalog, (void*)r->pock->items[0], null, r);
        Console.WriteLine("Job 8, TimeSpan 1:30:00 + itself: " + Pockets.Read(r->pock));
        // Component is in System.dll, so this Using names that assembly along with mscorlib.dll
        // before the New below.
        apl.Using("mscorlib.dll,System.dll");
        void* c = apl.New("System.ComponentModel.Component");
        // The component's Disposed event is bound to Show in the class events.Handlers; Dispose
        // below raises Disposed, and the newest entry of Interpreter.Output is what that APL
        // function wrote.
        apl.Thunk<del_SetEventHandler>("SetEventHandler")(apl.sdyalog, c, apl.thunks, apl.New("System.Collections.Hashtable"), 0,
            apl.Class("events", "Handlers"), Workspace.Text("Disposed"), Workspace.Text("Show"));
        apl.Call(c, null, "Dispose");
        Console.WriteLine("Job 7, Component.Disposed runs APL: " + Interpreter.Output[Interpreter.Output.Count - 1]);
        // 200 bytes hold 100 UTF-16 chars, which matches the 100 passed as the buffer size to
        // GetExceptionMessage below.
        char* cp = (char*)Workspace.Alloc(200);
        // Parsing "x" throws a FormatException inside the call; its result is dropped, and the
        // exception is taken from Interpreter.Exception on the next line.
        apl.Call(null, apl.TypeHandle("System.Int32"), "Parse", Pockets.Chars("x"));
        apl.Thunk<del_GetExceptionMessage>("GetExceptionMessage")(apl.sdyalog, Interpreter.Exception, cp, 100);
        Console.WriteLine("Job 10, Int32.Parse 'x' fails: " + new string(cp));
        // Calc.Export returns the path of the assembly it wrote in the temp folder; that file is
        // loaded, and Add is called by reflection on a new Samples.Calc.
        Type calc = System.Reflection.Assembly.LoadFile(Calc.Export(apl, System.IO.Path.GetTempPath())).GetType("Samples.Calc");
        Console.WriteLine("Job 16, Samples.Calc exported as calc.dll, then Add 2 3: " + calc.GetMethod("Add").Invoke(Activator.CreateInstance(calc), new object[] { 2, 3 }));
        aplclasses5::APLClasses.Primitives p5 = new aplclasses5::APLClasses.Primitives();
        // The three extern aliases each name an assembly with an APLClasses.Primitives, and
        // IndexGen 5 is called on each so their results print side by side.
        Console.WriteLine("Job 17, IndexGen 5 of aplclasses3, 4, 5: " + string.Join(" ", new aplclasses3::APLClasses.Primitives().IndexGen(5)) + ", "
            + string.Join(" ", new aplclasses4::APLClasses.Primitives().IndexGen(5)) + ", " + string.Join(" ", p5.IndexGen(5)));
        // IndexGen(2, 3) gives a two-dimensional array, and [1, 2] is its last item when it is 2
        // by 3; for IndexGen with the vector 2 2, only the item count is printed.
        Console.WriteLine("Job 17, GetIOML: " + string.Join(" ", p5.GetIOML()) + "; IndexGen 2 3, last: " + string.Join(" ", p5.IndexGen(2, 3)[1, 2])
            + "; IndexGen (2 2): " + p5.IndexGen(new[] { 2, 2 }).Length + " items");
        // A call to Nope through ToTelsalin is caught as a TelsalinException, and only its message
        // is printed.
        try { new ToTelsalin(typeof(Program).Assembly, "aplclasses3", "APLClasses.Primitives", 1, typeof(Program), null, null).Call("Nope", null, 0, null, null); }
        catch (TelsalinException e) { Console.WriteLine("Job 17, a function not in the workspace: " + e.Message); }
        // Site.Make copies each site to a fresh temp folder, and Serve answers one request; the
        // asmx call passes arg1 and arg2 as its query text.
        Console.WriteLine("Job 18, Example.asmx/Add?arg1=2&arg2=3: " + Site.Make("006_src", "eg2").Serve("Example.asmx/Add", "arg1=2&arg2=3"));
        Console.WriteLine("Job 19, index.aspx: " + Site.Make("005_UC", "tutorial").Serve("index.aspx", ""));
        // The first interpreter is stopped before the second is started.
        apl.Stop();

        Interpreter own = Interpreter.Start();  // in the host's AppDomain, whose DataTable it reads below
        // WinFormsInit is called before System.Windows.Forms.dll is named by Using and before
        // NetControl makes the Button.
        own.WinFormsInit();
        own.Using("System.Windows.Forms.dll");
        void* inner;
        Console.WriteLine("Job 14, a Button in its container, window handle " +
            (long)own.Thunk<del_GetControlHandle>("GetControlHandle")(own.sdyalog, own.NetControl("System.Windows.Forms.Button", out inner)));
        System.Data.DataTable dt = new System.Data.DataTable();
        // Columns.Add returns the new column, whose Table is dt, so the int column N gets one row
        // holding 1.
        dt.Columns.Add("N", typeof(int)).Table.Rows.Add(1);
        LOCALP* rows = Workspace.Local();
        // SaveObject turns dt into the object pointer the thunk takes; the rows are read from
        // rows->pock afterwards.
        own.Thunk<del_GetDataTableContents>("GetDataTableContents")(own.sdyalog, Module1.SaveObject(dt), rows, Workspace.Local());
        Console.WriteLine("Job 12, a DataTable's rows: " + Show(Pockets.Read(rows->pock)));
    }

    static string Show(object o)
    {
        // An array prints as its type name followed by its items, in row order for a
        // multi-dimensional array; anything else prints as its string, and null gives an empty
        // string.
        return o is Array a ? a.GetType().Name + " " + string.Join(" ", System.Linq.Enumerable.Cast<object>(a)) : "" + o;
    }
}
