using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    /// <summary>
    /// Blackboard options that are defined in the poser config directly
    /// </summary>
    [CreateAssetMenu(fileName = "BlackboardObjectSet", menuName = "Data/Poser/Blackboard Object Set", order = 1)]
    public class BlackboardObjectSet : BlackboardOptions
    {
        /// <summary>
        /// Order here is the order the options are listed in pickers.
        /// </summary>
        public List<Object> ObjectOptions = new List<Object>();
        
        /// <summary>
        /// Records which widget kind these options are meant for.
        /// </summary>
        public PoserBlackboard.ValueKind Kind;
        
        public override IEnumerator<Object> GetEnumerator() => ObjectOptions.GetEnumerator();
    }
}
