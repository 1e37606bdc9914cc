using System;
using TelsalinHost;
using Xunit;

// Jobs 18 and 19: the ASP.NET parts answer in Mono's ASP.NET runtime, whose AppDomain reaches
// the running interpreter through the web.config's appSettings. A request sets the process's
// current folder to the site's, as xsp4 does, so these tests run alone.
[CollectionDefinition("Web", DisableParallelization = true), Collection("Web")]
public class WebTests
{
    [Fact]
    public void TheWebServiceAddsInApl()
    {
        Interpreter.Start();
        // 2 plus 3 comes back as an XML int in the service's default namespace.
        Assert.Contains("<int xmlns=\"http://tempuri.org/\">5</int>", Site.Make("006_src", "eg2").Serve("Example.asmx/Add", "arg1=2&arg2=3"));
    }

    [Fact]
    public void TheTutorialControlRendersThroughAplWithThePagesProperties()
    {
        Interpreter.Start();
        string page = Site.Make("005_UC", "tutorial").Serve("index.aspx", "");
        Assert.Contains("<body bgcolor=\"#eeeeee\"><h1>Tutorial</h1>", page);
        Assert.Contains("<p>Render writes this page through the bridge.</p>", page);
        Assert.Contains("<a href=\"default.aspx\">Back</a></body>", page);

        // True makes GetType throw if the page class can't be found.
        Type t = Type.GetType("Tutorial.index, tutorial", true);
        dynamic index = Activator.CreateInstance(t), other = Activator.CreateInstance(t);
        // Each instance keeps its own bgcolor.
        index.bgcolor = "#123456";
        other.bgcolor = "#654321";
        Assert.Equal("#123456", index.bgcolor);
        // Reading PageBack on this instance raises APL error 6 as a TelsalinException.
        Assert.Equal(6, Assert.Throws<TelsalinException>(() => other.PageBack).error);
    }
}
