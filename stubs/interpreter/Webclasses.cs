// Stand-in for the APL workspaces eg2 and tutorial, whose classes APLServices.Example (a web
// service) and Tutorial.index (an ASP.NET control) the assemblies of the same names export.
// Tutorial.index's properties Directory, ExplanationFile, PageBack, PageFile and bgcolor are
// kept in its instance's state, as the interpreter's Call keeps any property.
using System;
using System.Collections;
using System.IO;
using Telsalin;

namespace TelsalinHost
{
    static unsafe class Webclasses
    {
        // arg1+arg2
        [Apl("eg2", "APLServices.Example")]
        static Pocket* Add(Interpreter apl, Hashtable state, Pocket* arg)
        {
            Array a = (Array)Pockets.Read(arg);
            return Pockets.Scalar(Pockets.APLLONG, Convert.ToInt32(a.GetValue(0)) + Convert.ToInt32(a.GetValue(1)));
        }

        // output.Write on the HtmlTextWriter handed: PageFile's and ExplanationFile's text (from
        // Directory), a link to PageBack, all on bgcolor.
        [Apl("tutorial", "Tutorial.index")]
        static Pocket* Render(Interpreter apl, Hashtable state, Pocket* arg)
        {
            Func<string, string> p = n => state.Contains(n) ? (string)Pockets.Read((Pocket*)(IntPtr)state[n]) : throw new TelsalinException(6, "VALUE ERROR: " + n, "", "Render");
            string dir = p("Directory");
            apl.Call((void*)(IntPtr)Pockets.Read(arg), null, "Write", Pockets.Chars("<body bgcolor=\"" + p("bgcolor") + "\">" +
                File.ReadAllText(Path.Combine(dir, p("PageFile"))) + File.ReadAllText(Path.Combine(dir, p("ExplanationFile"))) +
                "<a href=\"" + p("PageBack") + "\">Back</a></body>"));
            if (apl.Errno != 0) throw new TelsalinException(apl.Errno, "EXCEPTION", "", "Render");
            return null;
        }
    }
}
