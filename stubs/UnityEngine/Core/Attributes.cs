// Stand-in for UnityEngine's SerializeField attribute (a field Instantiate copies; see ObjectCopier).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
