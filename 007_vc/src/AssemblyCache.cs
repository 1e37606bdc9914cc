using System;
using System.Reflection;
using System.Collections.Generic;
using System.Reflection.Emit;

/// <summary>
/// A set of assemblies with per-assembly metadata caches. A value stays null until
/// InitMetaDataCache fills it, so every search method calls that first.
/// </summary>
public class AssemblyCache
{
    protected bool metaDataCacheInitialised;
    protected Dictionary<Assembly, AssemblyMetaDataCache> assemblyDict;

    protected void InitMetaDataCache()
    {
        // Builds all caches at most once. It fills a new dictionary because assigning values while
        // enumerating Keys would throw.
        if (!this.metaDataCacheInitialised)
        {
            Dictionary<Assembly, AssemblyMetaDataCache> dictionary = new Dictionary<Assembly, AssemblyMetaDataCache>();
            foreach (Assembly key in this.assemblyDict.Keys)
            {
                dictionary.Add(key, Globals.GetMetaDataCache(key));
            }
            this.metaDataCacheInitialised = true;
            this.assemblyDict = dictionary;
        }
    }

    public AssemblyCache(Assembly[] assemblies, bool supressMetaDataCaching)
    {
        // With caching suppressed the flag starts false, so the first search builds the caches.
        this.metaDataCacheInitialised = !supressMetaDataCaching;
        this.assemblyDict = new Dictionary<Assembly, AssemblyMetaDataCache>();
        for (int i = 0; i < assemblies.Length; i++)
        {
            Assembly key = assemblies[i];
            // Null entries are skipped. A duplicate assembly is skipped too, since Add would throw
            // on it.
            if ((key != null) && !this.assemblyDict.ContainsKey(key))
            {
                if (supressMetaDataCaching)
                {
                    this.assemblyDict.Add(key, null);
                }
                else
                {
                    this.assemblyDict.Add(key, Globals.GetMetaDataCache(key));
                }
            }
        }
    }

    /// <summary>
    /// Always lazy: every value stays null until the first search.
    /// </summary>
    public AssemblyCache(Assembly[] assemblies)
    {
        this.metaDataCacheInitialised = false;
        this.assemblyDict = new Dictionary<Assembly, AssemblyMetaDataCache>();
        for (int i = 0; i < assemblies.Length; i++)
        {
            Assembly key = assemblies[i];
            if ((key != null) && !this.assemblyDict.ContainsKey(key))
            {
                this.assemblyDict.Add(key, null);
            }
        }
    }

    public bool ContainsNamespace(string nsName)
    {
        this.InitMetaDataCache();
        // After InitMetaDataCache no value is null, so cache can be dereferenced.
        foreach (AssemblyMetaDataCache cache in this.assemblyDict.Values)
        {
            if (cache.ContainsNamespace(nsName))
            {
                return true;
            }
        }
        return false;
    }

    public Type GetType(string typeName)
    {
        // Needs no metadata cache. The first assembly, in dictionary order, that knows the name
        // wins.
        foreach (Assembly assembly in this.assemblyDict.Keys)
        {
            Type c = assembly.GetType(typeName);
            if (null != c)
            {
                return c;
            }
        }
        return null;
    }

    public void SearchExactMatch(string searchPattern, List<string> result)
    {
        this.InitMetaDataCache();
        foreach (AssemblyMetaDataCache cache in this.assemblyDict.Values)
        {
            cache.SearchExactMatch(searchPattern, result);
        }
    }

    public void SearchPartialMatch(string searchPattern, List<string> result)
    {
        this.InitMetaDataCache();
        foreach (AssemblyMetaDataCache cache in this.assemblyDict.Values)
        {
            cache.SearchPartialMatch(searchPattern, result);
        }
    }

    public void GetMembers(Type t, MemberTypes mTypes, BindingFlags bFlags, string sPattern, List<string> sRetn)
    {
        AssemblyMetaDataCache cache = null;
        this.InitMetaDataCache();
        // A type from an assembly outside this set yields no members.
        if (this.assemblyDict.TryGetValue(t.Assembly, out cache))
        {
            AssemblyMetaDataCache.GetMembers(t, mTypes, bFlags, sPattern, sRetn);
        }
    }

    public void FilterDynamicAssemblies(AssemblyBuilder assemblyBuilder, uint keep_dynamic)
    {
        // With keep_dynamic 0, dynamic assemblies and those without a CodeBase are dropped.
        if (keep_dynamic == 0)
        {
            List<Assembly> list = new List<Assembly>();
            foreach (Assembly assembly2 in this.assemblyDict.Keys)
            {
                if (assembly2.IsDynamic || null == assembly2.CodeBase)
                {
                    list.Add(assembly2);
                }
            }
            // Removal waits until enumeration ends, because changing the dictionary mid-loop would
            // throw.
            foreach (Assembly assembly in list)
            {
                this.assemblyDict.Remove(assembly);
            }
        }
        if (null != assemblyBuilder)
        {
            // The builder gets its cache now only if the others already have theirs. Otherwise the
            // lazy pass builds it. Adding a builder already in the set throws.
            this.assemblyDict.Add(assemblyBuilder, this.metaDataCacheInitialised ? Globals.GetMetaDataCache(assemblyBuilder) : null);
        }
    }
}

// The namespaces, types and members of one assembly, for lookups and completion.
public class AssemblyMetaDataCache
{
    // The assembly's namespaces (with the namespaces that hold them) and its public types, by full name
    protected HashSet<string> namespaces = new HashSet<string>();
    /// <summary>
    /// Also holds every namespace, so searches find namespaces as well as types.
    /// </summary>
    protected HashSet<string> names = new HashSet<string>();

    public AssemblyMetaDataCache(Assembly assembly)
    {
        foreach (Module m in assembly.GetModules())    // a module being built gives its types so far
        {
            foreach (Type t in m.GetTypes())
            {
                if (t.IsPublic)
                {
                    this.names.Add(t.FullName);
                    // Walks up the namespace chain: "A.B.C" adds A.B.C, then A.B, then A. With no
                    // dot left, Substring(0, 0) gives "" and ends the loop. It also stops at the
                    // first namespace already recorded, whose parents are then already in.
                    for (string ns = t.Namespace; !string.IsNullOrEmpty(ns) && this.namespaces.Add(ns); ns = ns.Substring(0, Math.Max(0, ns.LastIndexOf('.'))))
                    {
                        this.names.Add(ns);
                    }
                }
            }
        }
    }

    public bool ContainsNamespace(string nsName)
    {
        return this.namespaces.Contains(nsName);
    }

    public void SearchExactMatch(string searchPattern, List<string> result)
    {
        // result may be shared by several caches, so a name is added only once.
        if (this.names.Contains(searchPattern) && !result.Contains(searchPattern))
        {
            result.Add(searchPattern);
        }
    }

    // The names that start with the pattern and go no deeper than its last part
    public void SearchPartialMatch(string searchPattern, List<string> result)
    {
        // last is the index just past the final dot, or 0 when there is none. For "System.Co" it
        // is 7: "System.Collections" matches, but "System.Collections.Generic" has a dot at or
        // beyond 7 and is left out.
        int last = searchPattern.LastIndexOf('.') + 1;
        foreach (string name in this.names)
        {
            if (name.StartsWith(searchPattern, StringComparison.Ordinal) && name.IndexOf('.', last) < 0 && !result.Contains(name))
            {
                result.Add(name);
            }
        }
    }

    // The names of the members of t that start with the pattern (all when it is empty), without accessors and operators
    public static void GetMembers(Type t, MemberTypes mTypes, BindingFlags bFlags, string sPattern, List<string> sRetn)
    {
        // FilterName with a trailing "*" matches by prefix, so an empty pattern becomes "*" and
        // matches every name.
        foreach (MemberInfo m in t.FindMembers(mTypes, bFlags, Type.FilterName, sPattern + "*"))
        {
            MethodBase mb = m as MethodBase;
            if ((mb == null || !mb.IsSpecialName) && !sRetn.Contains(m.Name))
            {
                sRetn.Add(m.Name);
            }
        }
    }
}
