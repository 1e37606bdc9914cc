using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Policy;

/// <summary>
/// Owns a separately allocated copy of the interfaces.
/// </summary>
unsafe class MetadataReader:IDisposable
{    public sTelsalinInterfaces*sdyalog;

	// Keeps its own copy of the interfaces (freed by Dispose or the finalizer)
	public MetadataReader(sTelsalinInterfaces* _sdyalog)
	{	sdyalog=(sTelsalinInterfaces*)Module1.malloc((uint)sizeof(sTelsalinInterfaces));
		*sdyalog=*_sdyalog;
	}

	~MetadataReader()
	{	FreeInterfaces();
	}

	// Hands the interpreter each public type of the assembly and the members the type declares;
	// returns how many types it handed over
	public int ReadAssembly(Assembly Ass)
	{	int n=0;
		// GetExportedTypes is not supported on dynamic assemblies, so they report zero types.
		if(Ass.IsDynamic)
			return 0;
		// fixed pins each string only while the native callbacks run. The pointers are not valid
		// after the call.
		fixed(char* an=GetAssemblyName(Ass))
		foreach(Type t in Ass.GetExportedTypes())
		{	fixed(char* tn=t.FullName)
			{	((delegate* unmanaged[Cdecl]<char*,char*,void>)sdyalog->meta->AddType)(an,tn);
				// DeclaredOnly: an inherited member is reported once, under its declaring type.
				foreach(MemberInfo m in t.GetMembers(BindingFlags.Public|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly))
					fixed(char* mn=m.Name)
						((delegate* unmanaged[Cdecl]<char*,char*,int,void>)sdyalog->meta->AddMember)(tn,mn,(int)m.MemberType);
			}
			n++;
		}
		return n;
	}

	private void FreeInterfaces()
	{	if(sdyalog!=(void*)0)
			Module1.HeapFree(Module1.GetProcessHeap(),0,sdyalog);
	}

	public string GetAssemblyName(Assembly Ass)
	{   string nam;
		AssemblyName an;
		an=Ass.GetName(false);
		nam=an.Name;
		// Falls back to the display name when the simple name is null.
		if(null == nam)
			nam=an.ToString();
		return nam;
	}

	protected virtual void Dispose(bool a)
	{	if (a)
        {
			if (sdyalog != (void*)0)
             Module1.HeapFree(Module1.GetProcessHeap(), 0, sdyalog);
			// Cleared so FreeInterfaces, which checks for null, cannot free the copy a second
			// time.
			sdyalog = null;
        }
	}
              

	public void Dispose()
	{	Dispose(true);
		GC.SuppressFinalize(this);
	}
}
