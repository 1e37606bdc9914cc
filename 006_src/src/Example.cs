/*
 * Serves an Add web method that hands its two integers to one shared bridge object, built in the
 * static constructor, and converts the bridge's reply to an int.
 */
using System;
using System.Reflection;
using System.Web.Services;

namespace APLServices
{
    public class Example : System.Web.Services.WebService
    {
        private static ToTelsalin aplBridge;
        private int aplInstance;
        private int GetInstanceId()
        {
            return aplInstance;
        }
        private void InitializeInstance()
        {
        }
        static Example()
        {
            // Runs once, before the first Add call, so every service instance shares this bridge.
            aplBridge = new ToTelsalin(Assembly.GetExecutingAssembly(), "eg2", "APLServices.Example", 1, typeof(Example), default(string), default(string));
            InitializeStatic();
        }
        private static void InitializeStatic()
        {
        }
        [WebMethod]
        public int Add(Int32 arg1, Int32 arg2)
        {
            // The bridge is given the method name as a string and the arguments boxed in an object
            // array.
            return (int)System.Convert.ChangeType(aplBridge.Call("Add", default(string), aplInstance, new object[] { arg1, arg2 }, typeof(Int32)), typeof(Int32));
        }
    }
}
