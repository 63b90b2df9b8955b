// Stand-in for two engine namespaces that project files import: UnityEngine.Scripting (PoserSkeleton)
// and UnityEngine.Windows (MultipleChoiceBox). Nothing in them is called.
namespace UnityEngine.Scripting
{
    [System.AttributeUsage(System.AttributeTargets.All, Inherited = false)]
    public class PreserveAttribute : System.Attribute { }
}

namespace UnityEngine.Windows
{
    public static class CrashReporting { }
}
