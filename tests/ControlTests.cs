using System;
using Telsalin;
using TelsalinHost;
using Xunit;

// Job 14: a Windows Forms control loads inside a TelsalinControlContainer in the bridge's
// AppDomain and gives the APL GUI its window handle and its IUnknown (under Xvfb).
public unsafe class ControlTests
{
    [Fact]
    public void ButtonLoadsInAContainerWithAHandle()
    {
        Interpreter apl = Interpreter.Start("Job14");
        apl.WinFormsInit();
        apl.Using("System.Windows.Forms.dll");
        // h is the container and inner the Button inside it; both must give a window handle.
        void* inner, h = apl.NetControl("System.Windows.Forms.Button", out inner);
        Assert.True(h != null && inner != null);
        var handle = apl.Thunk<del_GetControlHandle>("GetControlHandle");
        Assert.True(handle(apl.sdyalog, h) != null);
        Assert.True(handle(apl.sdyalog, inner) != null);
        IUnknown* unk;
        // The call gives 0 and fills in a non-null IUnknown pointer.
        Assert.Equal(0, apl.Thunk<del_NetControlGetIUnknown>("NetControlGetIUnknown")(apl.sdyalog, h, &unk));
        Assert.True(unk != null);

        // An unknown type gives null for both the container and the inner control.
        Assert.True(apl.NetControl("System.Windows.Forms.Nope", out inner) == null && inner == null);
    }
}
