using System;
using System.IO;
using System.Reflection;
using TelsalinHost;
using Xunit;

// Jobs 17 and 20: .NET programs call APL through ToTelsalin, as the exported classes do.
public unsafe class ToTelsalinTests
{
    const string P = "APLClasses.Primitives";

    // An exported class, from its assembly built beside the tests (<part>/bin/<config>/net48).
    static dynamic New(string part, string name)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/", "/" + part + "/");
        return Activator.CreateInstance(Assembly.LoadFrom(Path.Combine(dir, name + ".dll")).GetType(P));
    }

    [Fact]
    public void AnAplErrorOrAMissingClassIsAnException()
    {
        ToTelsalin ws = new ToTelsalin(GetType().Assembly, "aplclasses3", P, 1, GetType(), null, null);
        TelsalinException e = Assert.Throws<TelsalinException>(() => ws.Call("Nope", null, 0, null, null));
        Assert.Equal(6, e.error);
        Assert.Equal("VALUE ERROR: Nope", e.Message);
        Assert.Throws<TelsalinLoadException>(() => new ToTelsalin(GetType().Assembly, "aplclasses3", "Nope", 1, GetType(), null, null));
    }

    static void LoadPrimitives() { New("001_part", "aplclasses3"); }

    [Fact]
    public void UnloadingTheDomainOfAnExportedClassTellsTheInterpreter()
    {
        Interpreter.Start();
        AppDomain d = AppDomain.CreateDomain("Job20", null, AppDomain.CurrentDomain.SetupInformation);
        d.DoCallBack(LoadPrimitives);
        AppDomain.Unload(d);
        Assert.Contains("AppDomain Job20 unloads aplclasses3", Interpreter.Output);
    }
}
