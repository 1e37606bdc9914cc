// Stand-in for the Telsalin APL interpreter's metadata interface (IDYALOGMETADATA): it keeps
// the types and members the bridge hands it (MetadataReader.ReadAssembly), for the session.
using System.Collections.Generic;

namespace TelsalinHost
{
    public unsafe partial class Interpreter
    {
        // "assembly type" for each type received, "type.member kind" for each member.
        public static readonly List<string> MetaTypes = new List<string>(), MetaMembers = new List<string>();

        delegate void AddTypeFn(char* assembly, char* type);
        delegate void AddMemberFn(char* type, char* member, int kind);

        static void AddType(char* assembly, char* type)
        {
            lock (MetaTypes) MetaTypes.Add(new string(assembly) + " " + new string(type));
        }

        static void AddMember(char* type, char* member, int kind)
        {
            lock (MetaMembers) MetaMembers.Add(new string(type) + "." + new string(member) + " " + kind);
        }
    }
}
