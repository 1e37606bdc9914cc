using System.Web.UI;

namespace Tutorial
{
    public class index : System.Web.UI.Control
    {
        private static ToTelsalin telsalin;
        private int instanceId;

        private int __nb4e08a37812e71d5a920cacb()
        {
            return instanceId;
        }
        private void __I__()
        {
        }
        private static void __SI__()
        {
        }

        protected override void Render(System.Web.UI.HtmlTextWriter output)
        {
            telsalin.Call("Render", null, instanceId, output, null);
        }

        public virtual void __na36643f550c126d906f87486(System.Web.UI.HtmlTextWriter writer)
        {
            base.Render(writer);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string get_Directory()
        {
            return (string)telsalin.Call("get_Directory", "Directory", instanceId, null, typeof(string));
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void set_Directory(object value)
        {
            telsalin.Call("set_Directory", "Directory", instanceId, value, null);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string get_ExplanationFile()
        {
            return (string)telsalin.Call("get_ExplanationFile", "ExplanationFile", instanceId, null, typeof(string));
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void set_ExplanationFile(object value)
        {
            telsalin.Call("set_ExplanationFile", "ExplanationFile", instanceId, value, null);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string get_PageBack()
        {
            return (string)telsalin.Call("get_PageBack", "PageBack", instanceId, null, typeof(string));
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void set_PageBack(object value)
        {
            telsalin.Call("set_PageBack", "PageBack", instanceId, value, null);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string get_PageFile()
        {
            return (string)telsalin.Call("get_PageFile", "PageFile", instanceId, null, typeof(string));
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void set_PageFile(object value)
        {
            telsalin.Call("set_PageFile", "PageFile", instanceId, value, null);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string get_bgcolor()
        {
            return (string)telsalin.Call("get_bgcolor", "bgcolor", instanceId, null, typeof(string));
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void set_bgcolor(object value)
        {
            telsalin.Call("set_bgcolor", "bgcolor", instanceId, value, null);
        }

        static index()
        {
            telsalin = new ToTelsalin(System.Reflection.Assembly.GetExecutingAssembly(), "tutorial", "Tutorial.index", 1, typeof(index), null, null);
            __SI__();
        }
    }
}
