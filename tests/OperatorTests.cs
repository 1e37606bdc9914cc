using System;
using System.IO;
using TelsalinHost;
using Xunit;

// Job 8: the interpreter shows, compares, sorts and combines .NET objects it holds.
public unsafe class OperatorTests
{
    static int* Handles(params object[] objects)
    {
        int* h = (int*)Workspace.Alloc(4 * objects.Length + 4);
        for (int i = 0; i < objects.Length; i++) h[i] = (int)Module1.SaveObject(objects[i]);
        return h;
    }

    [Fact]
    public void DateTimesShowCompareAndSort()
    {
        Interpreter apl = Interpreter.Start();
        DateTime d = new DateTime(2024, 5, 17, 10, 30, 0);
        int* h = Handles(d.AddDays(2), d, d.AddDays(1));
        char* cp = (char*)Workspace.Alloc(160);
        Assert.Equal(1, apl.Thunk<del_GetDesc>("GetDesc")(apl.sdyalog, (void*)h[1], null, cp, 80, 1));
        Assert.Equal("System.DateTime:'" + d + "'", new string(cp));
        Assert.Equal(0, apl.Thunk<del_Equality>("Equality")(apl.sdyalog, (void*)h[0], (void*)h[1]));

        Assert.Equal(0, apl.Thunk<del_SortRefArray>("SortRefArray")(apl.sdyalog, (void**)h, 3, 1));
        Assert.Equal(new[] { 1, 2, 0 }, new[] { h[0], h[1], h[2] });
    }

    [Fact]
    public void SortWritesFourByteIndicesAndOperatorsMissingAreErrors()
    {
        Interpreter apl = Interpreter.Start();
        var sort = apl.Thunk<del_SortRefArray>("SortRefArray");
        int* h = Handles(1.5m, 2.5m, 0.5m);
        Assert.Equal(0, sort(apl.sdyalog, (void**)h, 3, 0));
        Assert.Equal(new[] { 1, 0, 2 }, new[] { h[0], h[1], h[2] });
        h = Handles(DateTime.Now, DateTime.Now);
        Assert.Equal(0, sort(apl.sdyalog, (void**)h, 1, 1));
        Assert.Equal(0, h[0]);
        Assert.NotEqual(0, h[1]);

        var run = apl.Thunk<del_RunOperator>("RunOperator");
        LOCALP* res = Workspace.Local();
        h = Handles(new Random(), new Random());
        Assert.Equal(11, run(apl.sdyalog, null, (void*)h[0], (void*)h[1], res, '+'));
        Assert.Equal(11, run(apl.sdyalog, null, (void*)h[0], (void*)h[1], res, '⍟'));
        Assert.Equal(11, apl.Thunk<del_RunmOperator>("RunmOperator")(apl.sdyalog, res, (void*)h[0], '-'));
        Assert.True(res->var == null);
    }
}
