// Stand-in for UnityEngine.Resources: FindObjectsOfTypeAll returns the live objects of a type,
// inactive ones too.
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOfType<T>(true).ToArray();
    }
}
