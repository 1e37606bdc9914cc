/*
 * Drives the bridge's operator entry points on .NET objects held as saved-object handles. Each
 * test saves objects into an int array in workspace memory. It passes single handles to
 * RunOperator (dyadic) or RunmOperator (monadic) with an APL symbol and reads the result slot
 * back. Return code 0 means success. Operands the operator cannot apply to give 11, and an
 * exception thrown inside gives 90 and is left in Interpreter.Exception.
 */
using System;
using System.IO;
using TelsalinHost;
using Xunit;

// Job 8: the interpreter shows, compares, sorts and combines .NET objects it holds.
public unsafe class OperatorTests
{
    static int* Handles(params object[] objects)
    {
        // Each handle is stored as a four-byte int, with one spare int after the last, and is cast
        // back to void* when passed.
        int* h = (int*)Workspace.Alloc(4 * objects.Length + 4);
        for (int i = 0; i < objects.Length; i++) h[i] = (int)Module1.SaveObject(objects[i]);
        return h;
    }

    static object Result(LOCALP* res)
    {
        object v = Pockets.Read(res->var);
        // Comparisons leave a plain number in the result, so only an IntPtr is looked up as a
        // handle.
        return v is IntPtr ? Module1.GetSavedObject((void*)(IntPtr)v) : v;
    }

    [Fact]
    public void TimeSpansAddDateTimesCompareShowAndSortFlagsOr()
    {
        Interpreter apl = Interpreter.Start();
        var run = apl.Thunk<del_RunOperator>("RunOperator");
        LOCALP* res = Workspace.Local();
        DateTime d = new DateTime(2024, 5, 17, 10, 30, 0);
        int* h = Handles(TimeSpan.FromHours(1), TimeSpan.FromMinutes(30), FileAccess.Read, FileAccess.Write, d.AddDays(2), d, d.AddDays(1));
        Assert.Equal(0, run(apl.sdyalog, null, (void*)h[0], (void*)h[1], res, '+'));
        Assert.Equal(TimeSpan.FromMinutes(90), Result(res));
        // Formats the handle now held in the result and writes the string over the same result
        // slot.
        apl.Thunk<del__ToString>("_ToString")(apl.sdyalog, (void*)res->var->items[0], null, res);
        Assert.Equal("01:30:00", Result(res));
        Assert.Equal(0, run(apl.sdyalog, null, (void*)h[4], (void*)h[5], res, '<'));
        // d plus two days is not less than d, so the comparison yields 0.
        Assert.Equal(0, Result(res));
        Assert.Equal(0, run(apl.sdyalog, null, (void*)h[2], (void*)h[3], res, '∨'));
        // Flags enums combine with ∨: Read or Write gives ReadWrite.
        Assert.Equal(FileAccess.ReadWrite, Result(res));

        // 160 bytes hold the 80 UTF-16 characters the next call may write.
        char* cp = (char*)Workspace.Alloc(160);
        Assert.Equal(1, apl.Thunk<del_GetDesc>("GetDesc")(apl.sdyalog, (void*)h[5], null, cp, 80, 1));
        Assert.Equal("System.DateTime:'" + d + "'", new string(cp));
        // Sorting ascending (last argument 1) overwrites the three handles with zero-based
        // positions: d is slot 1, d+1 day slot 2, d+2 days slot 0.
        Assert.Equal(0, apl.Thunk<del_SortRefArray>("SortRefArray")(apl.sdyalog, (void**)(h + 4), 3, 1));
        Assert.Equal(new[] { 1, 2, 0 }, new[] { h[4], h[5], h[6] });
    }

    [Fact]
    public void OperatorsFallBackOnlyForComparisonsAndSortWritesFourByteIndices()
    {
        Interpreter apl = Interpreter.Start();
        var run = apl.Thunk<del_RunOperator>("RunOperator");
        var runm = apl.Thunk<del_RunmOperator>("RunmOperator");
        LOCALP* res = Workspace.Local();
        int* h = Handles(Tuple.Create(1, "a"), Tuple.Create(1, "a"), TimeSpan.FromHours(1), new Random());
        // Two separately created tuples with equal items compare equal, so ≥ gives 1 and ≠ gives
        // 0.
        Assert.Equal(0, run(apl.sdyalog, null, (void*)h[0], (void*)h[1], res, '≥'));
        Assert.Equal(1, Result(res));
        Assert.Equal(0, run(apl.sdyalog, null, (void*)h[0], (void*)h[1], res, '≠'));
        Assert.Equal(0, Result(res));
        Assert.Equal(0, runm(apl.sdyalog, res, (void*)h[2], '-'));
        Assert.Equal(TimeSpan.FromHours(-1), Result(res));
        // Adding two Randoms, ⍟ on tuples and negating a Random each return 11.
        Assert.Equal(11, run(apl.sdyalog, null, (void*)h[3], (void*)h[3], res, '+'));
        Assert.Equal(11, run(apl.sdyalog, null, (void*)h[0], (void*)h[1], res, '⍟'));
        Assert.Equal(11, runm(apl.sdyalog, res, (void*)h[3], '-'));
        // Ordering two Randoms instead returns 90, leaving an InvalidCastException.
        Assert.Equal(90, run(apl.sdyalog, null, (void*)h[3], (void*)h[3], res, '<'));
        Assert.IsType<InvalidCastException>(Module1.GetSavedObject(Interpreter.Exception));
        int* max = Handles(DateTime.MaxValue, TimeSpan.FromDays(1));
        // Adding a day to DateTime.MaxValue throws inside the operator and is reported the same
        // way.
        Assert.Equal(90, run(apl.sdyalog, null, (void*)max[0], (void*)max[1], res, '+'));
        Assert.IsType<ArgumentOutOfRangeException>(Module1.GetSavedObject(Interpreter.Exception));
        Assert.Equal(1, apl.Thunk<del_Equality>("Equality")(apl.sdyalog, (void*)h[3], (void*)h[3]));
        // Equality gives 1 for a handle with itself but 0 for the two tuples, though ≠ found them
        // equal.
        Assert.Equal(0, apl.Thunk<del_Equality>("Equality")(apl.sdyalog, (void*)h[0], (void*)h[1]));

        var sort = apl.Thunk<del_SortRefArray>("SortRefArray");
        h = Handles(1.5m, 2.5m, 0.5m);
        // With last argument 0 the order is descending: 2.5 at 1, 1.5 at 0, 0.5 at 2.
        Assert.Equal(0, sort(apl.sdyalog, (void**)h, 3, 0));
        Assert.Equal(new[] { 1, 0, 2 }, new[] { h[0], h[1], h[2] });
        h = Handles(DateTime.Now, DateTime.Now);
        // A count of 1 touches only the first slot, writing 0 and leaving the second handle as it
        // was.
        Assert.Equal(0, sort(apl.sdyalog, (void**)h, 1, 1));
        Assert.Equal(0, h[0]);
        Assert.NotEqual(0, h[1]);
    }
}
