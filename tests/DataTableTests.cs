using System;
using System.Data;
using System.Linq;
using Telsalin;
using TelsalinHost;
using Xunit;

// Job 12: a DataTable's rows go to APL as a matrix, and rows come back, added or replaced,
// each column converted to its type and each column's null value standing for DBNull.
public unsafe class DataTableTests
{
    /// <summary>
    /// Row builds a 1×2 matrix (id, name) that adds a row. With replace it is nested with 0, and
    /// the test shows that this replaces the row at index 0 instead of adding one.
    /// </summary>
    static LOCALP* Row(int id, string name, bool replace = false)
    {
        Pocket* p = Pockets.Make(Pockets.APLPNTR, new[] { 1, 2 }, new[] { (IntPtr)Pockets.Scalar(Pockets.APLLONG, id), (IntPtr)Pockets.Chars(name) });
        return Workspace.Local(replace ? Pockets.Nested((IntPtr)p, (IntPtr)Pockets.Ints(0)) : p);
    }

    [Fact]
    public void RowsGoToAplAndBack()
    {
        Interpreter apl = Interpreter.Start();
        DataTable dt = new DataTable();
        dt.Columns.Add("Id", typeof(int));
        dt.Columns.Add("Name", typeof(string));
        dt.Rows.Add(1, "one");
        dt.Rows.Add(2, DBNull.Value);
        dt.Rows.Add(3, "three");
        void* h = Module1.SaveObject(dt);
        // nulls holds one null value per column: -1 for Id and "" for Name. The DBNull name of row
        // 2 therefore reaches APL as "", which is why the joined text has a double space.
        LOCALP* data = Workspace.Local(), nulls = Workspace.Local(Pockets.Nested((IntPtr)Pockets.Scalar(Pockets.APLLONG, -1), (IntPtr)Pockets.Chars("")));
        Assert.Equal(0, apl.Thunk<del_GetDataTableContents>("GetDataTableContents")(apl.sdyalog, h, data, nulls));
        Assert.Equal("1 one 2  3 three", string.Join(" ", ((object[,])Pockets.Read(data->pock)).Cast<object>()));

        var set = apl.Thunk<del_SetDataTableContents>("SetDataTableContents");
        Assert.Equal(0, set(apl.sdyalog, h, Row(4, "four"), nulls));
        // The empty name equals the Name column's null value, so the replaced row gets DBNull
        // there.
        Assert.Equal(0, set(apl.sdyalog, h, Row(20, "", true), nulls));
        Assert.Equal(new object[] { 20, DBNull.Value, 2, DBNull.Value, 3, "three", 4, "four" }, dt.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));

        // a value that is no Int32 fails the row, with the exception in ⎕EXCEPTION
        Assert.Equal(90, set(apl.sdyalog, h, Workspace.Local(Pockets.Make(Pockets.APLPNTR, new[] { 1, 2 }, new[] { (IntPtr)Pockets.Chars("x"), (IntPtr)Pockets.Chars("y") })), nulls));
        Assert.IsType<FormatException>(Module1.GetSavedObject(Interpreter.Exception));
        // The failed row adds nothing, so the count stays at the 4 rows from before.
        Assert.Equal(4, dt.Rows.Count);

        // a cell is null when it is the null value as APL gave it, before it is converted
        DataTable bd = new DataTable();
        bd.Columns.Add("Flag", typeof(bool));
        bd.Columns.Add("When", typeof(DateTime));
        // The Flag column's null value is a long -1, and the cell holding -1 is a short integer,
        // yet it still counts as null. When's 0 is null before any DateTime conversion is tried.
        Pocket* rows = Pockets.Make(Pockets.APLPNTR, new[] { 2, 2 }, new[] { (IntPtr)Pockets.Scalar(Pockets.APLBOOL, 1), (IntPtr)Pockets.Scalar(Pockets.APLBOOL, 0),
            (IntPtr)Pockets.Scalar(Pockets.APLSINT, -1), (IntPtr)Pockets.Scalar(Pockets.APLBOOL, 0) });
        Assert.Equal(0, set(apl.sdyalog, Module1.SaveObject(bd), Workspace.Local(rows),
            Workspace.Local(Pockets.Nested((IntPtr)Pockets.Scalar(Pockets.APLLONG, -1), (IntPtr)Pockets.Scalar(Pockets.APLBOOL, 0)))));
        Assert.Equal(new object[] { true, DBNull.Value, DBNull.Value, DBNull.Value }, bd.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));
    }
}
