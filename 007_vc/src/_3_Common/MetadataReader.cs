using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Policy;

unsafe class MetadataReader:IDisposable
{    public sTelsalinInterfaces*sdyalog;

	public MetadataReader(sTelsalinInterfaces* _sdyalog)
	{	throw new NotImplementedException();
	}

	public int ReadAssembly(Assembly Ass)
	{	throw new NotImplementedException();
	}

	private void wt()
	{	if(sdyalog!=(void*)0)
			Module1.HeapFree(Module1.GetProcessHeap(),0,sdyalog);
	}

	public string GetAssemblyName(Assembly Ass)
	{   string nam;
		AssemblyName an;
		an=Ass.GetName(false);
		nam=an.Name;
		if(((string)null) == nam)
			nam=an.ToString();
		return nam;
	}

	protected virtual void Dispose(bool a)
	{	if (a)
        {
			if (sdyalog != (void*)0)
             Module1.HeapFree(Module1.GetProcessHeap(), 0, sdyalog);
        }
	}
              

	public void Dispose()
	{	Dispose(true);
		GC.SuppressFinalize(this);
	}
}
