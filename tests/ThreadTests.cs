using System;
using System.Threading;
using TelsalinHost;
using Xunit;

// Job 13: an APL thread's requests run on its own .NET thread until AbortNetThread ends it.
public unsafe class ThreadTests
{
    [Fact]
    public void RequestRunsOnTheAplThreadsNetThreadUntilAborted()
    {
        Interpreter apl = Interpreter.Start();
        void* type = apl.TypeHandle("System.Threading.Thread");
        // The APL thread number 7 appears in the .NET thread's name.
        ThreadMap* map = apl.NewThread(7);
        tagNET_FROM_APL* request = Workspace.New<tagNET_FROM_APL>();
        request->idx = map;

        // a call that fails sends its exception back, and the thread serves on
        apl.Member(null, type, "Sleep", out request->methods, 0);
        Interpreter.Request(map, request);
        Assert.Equal(90, map->errno);
        Assert.IsType<System.Reflection.TargetParameterCountException>(Module1.GetSavedObject(map->excep));

        apl.Member(null, type, "get_CurrentThread", out request->methods, 0);
        Interpreter.Request(map, request);
        Thread t = (Thread)Module1.GetSavedObject(map->result);
        Assert.Equal("TelsalinSyncThread#7", t.Name);
        Assert.Equal(map->thread, t.ManagedThreadId);
        // A successful call sets errno back to 0 after the failure above.
        Assert.Equal(0, map->errno);

        // Aborting ends the .NET thread and clears sync.
        Assert.Equal(1, apl.Thunk<del_AbortNetThread>("AbortNetThread")(map, 1));
        Assert.False(t.IsAlive);
        Assert.True(map->sync == null);
    }
}
