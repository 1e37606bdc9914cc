using System;

class TelsalinErrorException:Exception
{   public TelsalinErrorException(string msg)
		:base(msg)
	{
	}
}
