// The ASP.NET host of the web parts (Debian's xsp4 does not start here): a site folder with a
// part's view (its web/ folder: pages, web.config), bin/ with the built assemblies, served by
// Mono's ASP.NET runtime in-process, from the site folder as xsp4 serves its current folder.
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

public class Site : MarshalByRefObject
{
    // The site of part (its folder) whose class is in the assembly named, made anew in the temp folder.
    public static Site Make(string part, string assembly)
    {
        string from = AppDomain.CurrentDomain.BaseDirectory, src = Path.GetFullPath(Path.Combine(from, "../../../..", part, "web"));
        string dir = Path.Combine(Path.GetTempPath(), "telsalin-site-" + assembly);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(dir, f.Substring(src.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        Directory.CreateDirectory(Path.Combine(dir, "bin"));
        foreach (string f in new[] { "bridge132.dll", "TelsalinHost.dll", assembly + ".dll", Path.GetFileName(typeof(Site).Assembly.Location) })
            File.Copy(Path.Combine(from, f), Path.Combine(dir, "bin", f));
        return (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", dir);
    }

    // One request: the response's text.
    public string Serve(string page, string query)
    {
        StringWriter w = new StringWriter();
        string cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = HttpRuntime.AppDomainAppPath;
        try { HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, query, w)); }
        finally { Environment.CurrentDirectory = cwd; }
        return w.ToString();
    }
}
