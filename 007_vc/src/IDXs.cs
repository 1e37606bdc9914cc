using System;
using System.Collections;

public class IDXs
{
    static Hashtable table = new Hashtable();
	
	public static int get(Object key)
	{	int idx=0;
		object o=table[key];
		if(o!=null)
			idx=Convert.ToInt32(o);
		return idx;
	}
	
	public static void set(Object key, int idx)
	{	System.Diagnostics.Debug.Assert(get(key)==0);
		table.Add(key,idx);
	}
	
	public static void remove(Object key)
	{	table.Remove(key);
	}
}
