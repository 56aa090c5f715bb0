// Stand-in for UnityEngine's SerializeField (a field Instantiate copies; see ObjectCopier) and
// RequireComponent (AddComponent adds the required components first; a required RectTransform
// turns the object's Transform into one, as for a Canvas or a UI graphic).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
