using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    /// <summary>
    /// Blackboard option that's a copy of an existing blackboard options set, but
    /// with some options removed based on character config
    /// </summary>
    public class BlackboardObjectSetOverride : BlackboardOptions
    {
        public BlackboardObjectSet blackboardObjectSet;
        public List<Object> ExcludedOptions = new List<Object>();
        
        public override IEnumerator<Object> GetEnumerator()
        {
            // Keeps the base set's order and skips excluded entries; throws if blackboardObjectSet
            // is unassigned.
            foreach (var o in blackboardObjectSet.ObjectOptions)
            {
                // List.Contains is a linear scan per option, so the cost grows with both lists.
                if(ExcludedOptions.Contains(o)) continue;
                yield return o;
            }
        }
    }
}
