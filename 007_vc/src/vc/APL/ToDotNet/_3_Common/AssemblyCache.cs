using System;
using System.Reflection;
using System.Collections.Generic;
using System.Reflection.Emit;

public class AssemblyCache
{
    protected bool metaDataCacheInitialised;
    protected Dictionary<Assembly, AssemblyMetaDataCache> assemblyDict;

    protected void InitMetaDataCache()
    {
        if (!this.metaDataCacheInitialised)
        {
            Dictionary<Assembly, AssemblyMetaDataCache> dictionary = new Dictionary<Assembly, AssemblyMetaDataCache>();
            foreach (Assembly key in this.assemblyDict.Keys)
            {
                dictionary.Add(key, Globals.CCCheck(key));
            }
            this.metaDataCacheInitialised = true;
            this.assemblyDict = dictionary;
        }
    }

    public AssemblyCache(Assembly[] assemblies, bool supressMetaDataCaching)
    {
        this.metaDataCacheInitialised = !supressMetaDataCaching;
        this.assemblyDict = new Dictionary<Assembly, AssemblyMetaDataCache>();
        for (int i = 0; i < assemblies.Length; i++)
        {
            Assembly key = assemblies[i];
            if ((key != null) && !this.assemblyDict.ContainsKey(key))
            {
                if (supressMetaDataCaching)
                {
                    this.assemblyDict.Add(key, null);
                }
                else
                {
                    this.assemblyDict.Add(key, Globals.CCCheck(key));
                }
            }
        }
    }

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
        if (this.assemblyDict.TryGetValue(t.Assembly, out cache))
        {
            AssemblyMetaDataCache.GetMembers(t, mTypes, bFlags, sPattern, sRetn);
        }
    }

    public void FilterDynamicAssemblies(AssemblyBuilder assemblyBuilder, uint keep_dynamic)
    {
        if (keep_dynamic == 0)
        {
            List<Assembly> list = new List<Assembly>();
            foreach (Assembly assembly2 in this.assemblyDict.Keys)
            {
                if (null == assembly2.CodeBase)
                {
                    list.Add(assembly2);
                }
            }
            foreach (Assembly assembly in list)
            {
                this.assemblyDict.Remove(assembly);
            }
        }
        if (null != assemblyBuilder)
        {
            this.assemblyDict.Add((Assembly) assemblyBuilder, null);
        }
    }
}

// The namespaces, types and members of one assembly, for lookups and completion.
public class AssemblyMetaDataCache
{
    public AssemblyMetaDataCache(Assembly assembly)
    {
        throw new NotImplementedException();
    }

    public bool ContainsNamespace(string nsName)
    {
        throw new NotImplementedException();
    }

    public void SearchPartialMatch(string searchPattern, List<string> result)
    {
        throw new NotImplementedException();
    }

    public static void GetMembers(Type t, MemberTypes mTypes, BindingFlags bFlags, string sPattern, List<string> sRetn)
    {
        throw new NotImplementedException();
    }
}
