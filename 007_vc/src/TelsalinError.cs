using System;

class TelsalinErrorException:Exception
{   public TelsalinErrorException(string msg)
		:base(msg)
	{
	}
}

// An APL error raised as a .NET exception: its error number, message, APL stack and source.
public class TelsalinException:Exception
{   public int error;
	public string message;
	public string stack;
	public string source;
	/// <summary>
	/// message repeats the text passed to the base, so Message and message hold the same string.
	/// </summary>
	public TelsalinException(int _error, string _message, string _stack, string _source)
		:base(_message)
	{	error=_error;
		message=_message;
		stack=_stack;
		source=_source;
	}
}
