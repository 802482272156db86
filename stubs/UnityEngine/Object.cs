// Stand-in for the Unity engine (UnityEngine): only the types and members the project uses.
namespace UnityEngine
{
    public class Object
    {
        public string name;
        public static implicit operator bool(Object o) => o is not null;
    }
}
namespace TMPro { public class TMP_Text : UnityEngine.Object { } }
