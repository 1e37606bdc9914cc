using System;
using System.Reflection;
using System.Reflection.Emit;

internal class FunctionDefinition
{	public string Name;
	public Type ReturnType;
	public Type[] ArgTypes;
	public string[] ArgNames;
	public MethodAttributes atts;

	public FunctionDefinition[] Append(FunctionDefinition[] all)
	{	int l=all.Length;
		FunctionDefinition[] z=new FunctionDefinition[l+1];
		int i;
		for(i=0;i<l;i++)
		{	z[i]=all[i];
		}	
		// i equals l here, so this goes last; the passed array stays unchanged.
		z[i]=this;
		return z;
	}
}
