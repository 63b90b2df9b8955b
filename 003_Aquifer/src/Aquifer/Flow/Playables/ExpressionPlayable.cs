/*
 * Holds the character and expression track entries for an expression track; Initialize sets both
 * and no playable callbacks are overridden here.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

namespace Aquifer.Flow.Playables
{
    public class ExpressionPlayable : AquiferTrackPlayable
    {
        Character curCharacter;
        ExpressionData data;

        public void Initialize(Character character, List<FlowTrackData> expressionData)
        {
            curCharacter = character;
            trackData = expressionData;
        }
    }
}
