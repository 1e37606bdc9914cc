/*
 * Binds the Fired event of a plain Source object to functions of the APL class Handlers in the
 * "events" workspace. SetEventHandler records each binding in the saved Hashtable events; firing
 * from C# then runs the APL function, whose output lands in Interpreter.Output. RemoveAllEvents or
 * an empty function name unbinds it. RaiseEvent and GetEventArgs fire the event from an APL
 * argument vector, and CreateTypedDelegate wraps an APL function as a typed delegate. The
 * constructor gives every test a fresh interpreter, source and table.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using TelsalinHost;
using Xunit;

// Job 7: APL functions handle .NET events, APL raises them, and delegates call APL.
public unsafe class EventTests
{
    public class Source
    {
        public event Action<int, string> Fired;
        /// <summary>
        /// The null check lets Fire run with no handler attached, which the test relies on after
        /// RemoveAllEvents.
        /// </summary>
        public void Fire(int n, string s) { if (Fired != null) Fired(n, s); }
    }

    static char* T(string s) { return Workspace.Text(s); }

    readonly Interpreter apl = Interpreter.Start();
    readonly Source src = new Source();
    readonly int cls;
    readonly void* h, events;

    public EventTests()
    {
        // cls is the class index of Handlers; every SetEventHandler and CreateTypedDelegate call
        // passes it with a function name.
        cls = apl.Class("events", "Handlers");
        h = Module1.SaveObject(src);
        events = Module1.SaveObject(new Hashtable());
    }

    [Fact]
    public void AnAplCallbackRunsWhenItsEventFiresUntilRemoved()
    {
        Assert.Equal(1, apl.Thunk<del_NameIsEvent>("NameIsEvent")(apl.sdyalog, h, null, T("Fired")));
        Assert.Equal(1, apl.Thunk<del_SetEventHandler>("SetEventHandler")(apl.sdyalog, h, apl.thunks, events, 0, cls, T("Fired"), T("Show")));
        src.Fire(42, "hi");
        Assert.Contains("Show 42 hi", Interpreter.Output);
        apl.Thunk<del_RemoveAllEvents>("RemoveAllEvents")(apl.sdyalog, h, events);
        src.Fire(7, "gone");
        Assert.DoesNotContain("Show 7 gone", Interpreter.Output);
    }

    [Fact]
    public void HandlersReplaceAndClearAplRaisesEventsAndDelegatesCallApl()
    {
        var set = apl.Thunk<del_SetEventHandler>("SetEventHandler");
        // Fire is a method, not an event, so SetEventHandler returns 0 and binds nothing.
        Assert.Equal(0, set(apl.sdyalog, h, apl.thunks, events, 0, cls, T("Fire"), T("Show")));
        set(apl.sdyalog, h, apl.thunks, events, 0, cls, T("Fired"), T("Where"));
        set(apl.sdyalog, h, apl.thunks, events, 0, cls, T("Fired"), T("Show"));
        src.Fire(1, "once");
        // Setting Where and then Show on the same event replaces the handler rather than adding
        // one: Show prints once, Where never.
        Assert.Single(Interpreter.Output.FindAll(l => l == "Show 1 once"));
        Assert.DoesNotContain(Interpreter.Output, l => l.StartsWith("Where"));

        LOCALP* args = Workspace.Local(Pockets.Nested((IntPtr)Pockets.Scalar(Pockets.APLLONG, 5), (IntPtr)Pockets.Chars("from APL")));
        Assert.Equal(0, apl.Thunk<del_RaiseEvent>("RaiseEvent")(apl.sdyalog, h, T("Fired"), args));
        Assert.Contains("Show 5 from APL", Interpreter.Output);
        void* iargs, imethod;
        // The returned handle is the delegate in the event's compiler-made backing field, read by
        // reflection, and iargs receives the APL vector 5 'from APL' as a CLR object array.
        void* dg = (void*)apl.Thunk<del_GetEventArgs>("GetEventArgs")(apl.sdyalog, h, T("Fired"), args, &iargs, &imethod);
        Assert.Same(Module1.GetSavedObject(dg), typeof(Source).GetField("Fired", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(src));
        Assert.Equal(new object[] { 5, "from APL" }, Module1.GetSavedObject(iargs));

        set(apl.sdyalog, h, apl.thunks, events, 0, cls, T("Fired"), T("Nope"));
        // Nope is not defined in the workspace, so raising fails with 90 and the saved exception
        // carries the VALUE ERROR message.
        Assert.Equal(90, apl.Thunk<del_RaiseEvent>("RaiseEvent")(apl.sdyalog, h, T("Fired"), args));
        Assert.Equal("VALUE ERROR: Nope", ((TelsalinException)Module1.GetSavedObject(Interpreter.Exception)).Message);
        set(apl.sdyalog, h, apl.thunks, events, 0, cls, T("Fired"), T(""));
        // An empty function name clears the binding: GetEventArgs then finds no delegate, raising
        // is a no-op that returns 0, and the Hashtable is empty.
        Assert.Equal(0, apl.Thunk<del_GetEventArgs>("GetEventArgs")(apl.sdyalog, h, T("Fired"), args, &iargs, &imethod));
        Assert.Equal(0, apl.Thunk<del_RaiseEvent>("RaiseEvent")(apl.sdyalog, h, T("Fired"), args));
        Assert.Empty((Hashtable)Module1.GetSavedObject(events));

        // The delegate description is a nested vector of thunks, class index and function name;
        // CreateTypedDelegate writes the new delegate's handle into the first item of lp.
        LOCALP* lp = Workspace.Local(Pockets.Nested((IntPtr)Pockets.Scalar(Pockets.APLLONG, apl.thunks), (IntPtr)Pockets.Scalar(Pockets.APLLONG, cls), (IntPtr)Pockets.Chars("Where")));
        Assert.Equal(0, apl.Thunk<del_CreateTypedDelegate>("CreateTypedDelegate")(apl.sdyalog, apl.TypeHandle("System.Threading.WaitCallback"), lp));
        ((WaitCallback)Module1.GetSavedObject((void*)lp->var->items[0]))("ping");
        Assert.Contains(Interpreter.Output, l => l.StartsWith("Where EventTests.HandlersReplaceAndClear"));
    }
}
