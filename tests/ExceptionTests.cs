/*
 * Checks how .NET exceptions surface in APL. A throwing call returns null, sets Errno to 90 and
 * saves the exception in Interpreter.Exception. DisplayException writes type and message to
 * output, with inner exceptions on indented lines, and GetExceptionMessage copies the message into
 * a caller's char buffer.
 */
using System;
using TelsalinHost;
using Xunit;

// Job 10: exceptions reach the APL session: their messages, the chain of inner exceptions,
// and exceptions APL makes to throw.
public unsafe class ExceptionTests
{
    [Fact]
    public void AMethodThatThrowsReachesAplAsAnErrorThatDisplays()
    {
        Interpreter apl = Interpreter.Start();
        apl.Using("mscorlib.dll");
        Assert.True(apl.Call(null, apl.TypeHandle("System.Int32"), "Parse", Pockets.Chars("x")) == null);
        void* e = Interpreter.Exception;
        Assert.Equal(90, apl.Errno);
        apl.Thunk<del_DisplayException>("DisplayException")(apl.sdyalog, e, 0);
        Assert.Contains("System.FormatException: Input string was not in a correct format.", Interpreter.Output);
        // The 200 bytes hold 100 chars, which matches the size passed to GetExceptionMessage.
        char* cp = (char*)Workspace.Alloc(200);
        apl.Thunk<del_GetExceptionMessage>("GetExceptionMessage")(apl.sdyalog, e, cp, 100);
        Assert.Equal("Input string was not in a correct format.", new string(cp));
    }

    [Fact]
    public void MessagesAndChainsReachTheSession()
    {
        Interpreter apl = Interpreter.Start();
        void* h = apl.Thunk<del_CreateException>("CreateException")(apl.sdyalog, Workspace.Local(Pockets.Chars("Disk full")));
        char* cp = (char*)Workspace.Alloc(64);
        var message = apl.Thunk<del_GetExceptionMessage>("GetExceptionMessage");
        // The size counts the terminating null: with 5, only "Disk" (4 chars) fits before it, and
        // the return value is the count of chars written.
        Assert.Equal(9, message(apl.sdyalog, h, cp, 32));
        Assert.Equal("Disk full", new string(cp));
        Assert.Equal(4, message(apl.sdyalog, h, cp, 5));
        Assert.Equal("Disk", new string(cp));
        // A null exception handle writes nothing and returns 0.
        Assert.Equal(0, message(apl.sdyalog, null, cp, 32));

        h = Module1.SaveObject(new InvalidOperationException("outer", new ArgumentException("inner")));
        apl.Thunk<del_DisplayException>("DisplayException")(apl.sdyalog, h, 0);
        Assert.Contains("System.InvalidOperationException: outer", Interpreter.Output);
        // The inner exception follows on its own line, indented by two spaces.
        Assert.Contains("  System.ArgumentException: inner", Interpreter.Output);
    }
}
