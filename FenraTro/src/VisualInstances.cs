/*
 * Gives each subclass its own static set of enabled instances, because the self-referencing T
 * makes Active distinct per subclass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FenraTro
{
    internal abstract class VisualInstances<T> : MonoBehaviour where T : VisualInstances<T>
    {
        internal static readonly HashSet<T> Active = new HashSet<T>();
        protected void OnEnable() { Active.Add((T)(object)this); }
        protected void OnDisable() { Active.Remove((T)(object)this); }
    }
}
