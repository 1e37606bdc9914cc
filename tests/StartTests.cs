using System;
using TelsalinHost;
using Xunit;

// Job 1: the interpreter starts the bridge in its own AppDomain, calls it through the
// thunk table, and stops it.
public unsafe class StartTests
{
    [Fact]
    public void BridgeStartsInItsOwnDomainAnswersThunksAndStops()
    {
        Interpreter apl = Interpreter.Start("Job1");
        Assert.True(apl.InOwnDomain);
        // The answer is 1 for this list even though it starts with Nope.
        Assert.Equal(1, apl.Thunk<del_IsTypeOrNamespace>("IsTypeOrNamespace")(apl.sdyalog, Workspace.Text("Nope;System.String")));
        Assert.Equal(1, apl.Thunk<del_Compact>("Compact")(apl.sdyalog));

        void* h = apl.Thunk<del_CreateTelsalinException>("CreateTelsalinException")(apl.sdyalog, 11,
            Workspace.Text("DOMAIN ERROR"), Workspace.Text(""), Workspace.Text("Job1"));
        var inUse = apl.Thunk<del_InUse>("InUse");
        // The duplicate is a new handle to the same object, so destroying it leaves h usable
        // below.
        void* dup = apl.Thunk<del_DupHandle>("DupHandle")(apl.sdyalog, h);
        Assert.True(h != dup);
        Assert.Equal(1, apl.Thunk<del_Equality>("Equality")(apl.sdyalog, h, dup));
        Assert.Equal(1, inUse(dup));
        Assert.Equal(1, apl.Thunk<del_Destroy>("Destroy")(dup, 0));

        apl.Thunk<del_DisplayException>("DisplayException")(apl.sdyalog, h, 0);
        Assert.Contains("TelsalinException: DOMAIN ERROR", Interpreter.Output);

        new ToTelsalinDelegates(apl.thunks).Free();   // the table it was handed is not its own
        apl.Stop();
        // Once stopped, the bridge's domain is gone.
        Assert.False(apl.InOwnDomain);
    }
}
