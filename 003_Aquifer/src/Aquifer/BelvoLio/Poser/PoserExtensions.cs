/*
 * Array helpers that find or replace a subpose by its part id with a linear scan. Both act on the
 * first match only, and a replacement whose part is absent leaves the array unchanged.
 */
using Aquifer.BelvoLio.Poser;
using Aquifer.BelvoLio.Util;
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    public static class PoserExtensions
    {
        public static Subpose GetSubposeForPart(this Subpose[] subposes, int part)
        {
            foreach (var subpose in subposes)
            {
                if (subpose.Part == part)
                {
                    return subpose;
                }
            }

            return null;
        }

        public static void ReplaceSubposeByPart(this Subpose[] subposes, Subpose newSubpose)
        {
            for (int i = 0; i < subposes.Length; i++)
            {
                if (subposes[i].Part == newSubpose.Part)
                {
                    subposes[i] = newSubpose;
                    return;
                }
            }
        }
    }
}
