// Stand-in for the namespaces UnityEngine.UI and UnityEngine.Advertisements: BoardController.cs names
// them in its using lines but uses none of their types, so each is only declared.
namespace UnityEngine.UI
{
    internal class Declared
    {
    }
}

namespace UnityEngine.Advertisements
{
    internal class Declared
    {
    }
}
