using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    /// <summary>
    /// Base for all blackboard options, implements an enumerable so that we always need to implement a way
    /// to produce a flattened list of options
    /// </summary>
    public class BlackboardOptions : ScriptableObject, System.Collections.Generic.IEnumerable<Object>
    {
        /// <summary>
        /// Subclasses must override this; the base returns null, which makes foreach over a plain
        /// BlackboardOptions throw.
        /// </summary>
        public virtual IEnumerator<Object> GetEnumerator()
        {
            return null;
        }

        /// <summary>
        /// Non-generic enumeration routes to the overridable generic one.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
