/*
 * An ASP.NET server control whose rendering and five string properties are not implemented here
 * but forwarded, by member name, to one ToTelsalin object shared by every instance. The static
 * constructor creates that object before any instance exists. Each constructor then registers the
 * new control with it and keeps the returned id, which every forwarded call passes so the shared
 * object can tell instances apart.
 */
using System.Web.UI;

namespace Tutorial
{
    public class index : System.Web.UI.Control
    {
        /// <summary>
        /// Set once in the static constructor, so it already exists by the time any constructor or
        /// member runs.
        /// </summary>
        private static ToTelsalin telsalin;
        private int instanceId;

        private int GetInstanceId()
        {
            return instanceId;
        }
        private void InitializeInstance()
        {
        }
        private static void InitializeStatic()
        {
        }

        protected override void Render(System.Web.UI.HtmlTextWriter output)
        {
            // No base rendering happens here; the stock Control output is reached only through
            // BaseRender.
            telsalin.Call("Render", null, instanceId, output, null);
        }

        public virtual void BaseRender(System.Web.UI.HtmlTextWriter writer)
        {
            base.Render(writer);
        }

        public string Directory
        {
            get
            {
                // Getters pass the expected result type and cast what comes back; setters pass the
                // value and a null type.
                return (string)telsalin.Call("get_Directory", "Directory", instanceId, null, typeof(string));
            }
            set
            {
                telsalin.Call("set_Directory", "Directory", instanceId, value, null);
            }
        }

        public string ExplanationFile
        {
            get
            {
                return (string)telsalin.Call("get_ExplanationFile", "ExplanationFile", instanceId, null, typeof(string));
            }
            set
            {
                telsalin.Call("set_ExplanationFile", "ExplanationFile", instanceId, value, null);
            }
        }

        public string PageBack
        {
            get
            {
                return (string)telsalin.Call("get_PageBack", "PageBack", instanceId, null, typeof(string));
            }
            set
            {
                telsalin.Call("set_PageBack", "PageBack", instanceId, value, null);
            }
        }

        public string PageFile
        {
            get
            {
                return (string)telsalin.Call("get_PageFile", "PageFile", instanceId, null, typeof(string));
            }
            set
            {
                telsalin.Call("set_PageFile", "PageFile", instanceId, value, null);
            }
        }

        public string bgcolor
        {
            get
            {
                return (string)telsalin.Call("get_bgcolor", "bgcolor", instanceId, null, typeof(string));
            }
            set
            {
                telsalin.Call("set_bgcolor", "bgcolor", instanceId, value, null);
            }
        }

        public index()
        {
            InitializeInstance();
            // The id stored here links every later property or Render call on this control to its
            // registration.
            instanceId = telsalin.InstanceCreate(this, null);
        }

        static index()
        {
            telsalin = new ToTelsalin(System.Reflection.Assembly.GetExecutingAssembly(), "tutorial", "Tutorial.index", 1, typeof(index), null, null);
            InitializeStatic();
        }
    }
}
