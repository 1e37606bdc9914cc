using System;
using TelsalinHost;
using Xunit;

// Job 10: exceptions reach the APL session: their messages, the chain of inner exceptions,
// and exceptions APL makes to throw.
public unsafe class ExceptionTests
{
    [Fact]
    public void MessagesAndChainsReachTheSession()
    {
        Interpreter apl = Interpreter.Start();
        void* h = apl.Thunk<del_CreateException>("CreateException")(apl.sdyalog, Workspace.Local(Pockets.Chars("Disk full")));
        char* cp = (char*)Workspace.Alloc(64);
        var message = apl.Thunk<del_GetExceptionMessage>("GetExceptionMessage");
        Assert.Equal(9, message(apl.sdyalog, h, cp, 32));
        Assert.Equal("Disk full", new string(cp));
        Assert.Equal(4, message(apl.sdyalog, h, cp, 5));
        Assert.Equal("Disk", new string(cp));
        Assert.Equal(0, message(apl.sdyalog, null, cp, 32));

        h = Module1.SaveObject(new InvalidOperationException("outer", new ArgumentException("inner")));
        apl.Thunk<del_DisplayException>("DisplayException")(apl.sdyalog, h, 0);
        int i = Interpreter.Output.IndexOf("System.InvalidOperationException: outer");
        Assert.Equal("  System.ArgumentException: inner", Interpreter.Output[i + 1]);
    }
}
