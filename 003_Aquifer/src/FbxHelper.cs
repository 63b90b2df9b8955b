/*
 * Converts a frame index at a given frame rate into an FBX time value, returned as a decimal
 * string.
 */
using UnityEngine;


using Newtonsoft.Json;

using ScottGarland;

public static class FbxHelper
{
    public static string getFbxSeconds(int frameIndex, int frameRate)
    {
        // Multiplying before dividing means integer truncation happens only once.
        BigInteger result = BigInteger.Divide( BigInteger.Multiply(new BigInteger("46186158000"), (BigInteger)frameIndex), (BigInteger)frameRate);
        return result.ToString();
    }
}
