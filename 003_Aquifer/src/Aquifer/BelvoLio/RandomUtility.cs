/*
 * Manages independent seeded random streams behind opaque handles. Creating a handle makes a
 * System.Random and stores it in a static map keyed by that handle. Each Generate method looks up
 * the stream, draws a value, reports it to DebugRandomGenerated with the stream's call count, then
 * bumps the count. Reusing a seed rebuilds the same sequence of values for the same calls.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using Aquifer.Firebase;

namespace Aquifer.BelvoLio
{
    public static class RandomUtility
    {
        #region define
        /// <summary>
        /// Only the factory delegate set in Initialize can build a handle, because the constructor
        /// is private. Handles are compared by reference as map keys, so two handles with equal
        /// Seed stay separate streams.
        /// </summary>
        public class RandomHandle 
        {
            public int Seed;

            public static void Initialize()
            {
                // The enclosing class cannot reach this private constructor, so the nested class
                // hands it a factory through the outer private field instead.
                CreateRandomHandle_Internal = (int s) => new RandomHandle() { Seed = s };
            }

            private RandomHandle()
            {
            }
        }
        private class RandomObject
        {
            /// <summary>
            /// Counts Generate calls, not raw draws; a Vector3 call draws three doubles but adds
            /// one.
            /// </summary>
            public int GeneratedCount = 0;
            public System.Random Rand;
        }
        public class RandDebugValue
        {
            public enum ValType
            {
                Integer,
                Float,
                Vector2,
                Vector3
            }

            public ValType Type;
            public RandomHandle Handle;
            public int GeneratedCount;
            public int IntValue;
            public float FloatValue;
            public Vector2 Vec2Value;
            public Vector3 Vec3Value;
        }
        #endregion
        #region static
        /// <summary>
        /// Runs before any member is used, so CreateRandomHandle_Internal is set before the first
        /// CreateRandom.
        /// </summary>
        static RandomUtility()
        {
            RandomHandle.Initialize();
        }

        /// <summary>
        /// Entries are added by CreateRandom and are not removed by this class.
        /// </summary>
        static Dictionary<RandomHandle, RandomObject> randomObjects = new();

        public static Action<RandDebugValue> DebugRandomGenerated;    

        private static Func<int, RandomHandle> CreateRandomHandle_Internal;
        #endregion
        #region function
        public static RandomHandle CreateRandom()
        {
            // The cast keeps only the low 32 bits of the tick count, so the seed may be negative.
            // The seed is stored on the handle so the run can be repeated through
            // CreateRandom(seed).
            int seed = (int)DateTime.UtcNow.Ticks;

            RandomObject newRandObj = new RandomObject()
            {
                Rand = new System.Random(seed)
            };
            RandomHandle newHandle = CreateRandomHandle_Internal(seed);
            randomObjects.Add(newHandle, newRandObj);
            return newHandle;
        }

        public static RandomHandle CreateRandom(int seed)
        {
            RandomObject newRandObj = new RandomObject()
            {
                Rand = new System.Random(seed)
            };
            RandomHandle newHandle = CreateRandomHandle_Internal(seed);
            randomObjects.Add(newHandle, newRandObj);
            return newHandle;
        }

        public static int GenerateInt(RandomHandle handle, int min = int.MinValue, int max = int.MaxValue)
        {
            if(randomObjects.TryGetValue(handle, out RandomObject randObj))
            {
                // max is exclusive, so the default range never yields int.MaxValue; a min greater
                // than max makes Next throw.
                int rInt = randObj.Rand.Next(min, max);

                // The reported count is taken before the increment, so a stream's first value
                // reports 0.
                DebugRandomGenerated?.Invoke(new RandDebugValue()
                {
                    Type = RandDebugValue.ValType.Integer,
                    Handle = handle,
                    IntValue = rInt,
                    GeneratedCount = randObj.GeneratedCount
                });

                randObj.GeneratedCount += 1;
                return rInt;
            }
            else
            {
                // An unknown handle lands here; a null handle makes the dictionary lookup throw
                // first.
                throw new ArgumentException("Random handle invalid");
            }
            
        }
        public static float GenerateFloat(RandomHandle handle, float min = float.MinValue, float max = float.MaxValue)
        {
            if (randomObjects.TryGetValue(handle, out RandomObject randObj))
            {
                var t = randObj.Rand.NextDouble();
                // Linear blend with t in [0, 1): for min 2, max 6 and t 0.25, the result is 0.75*2
                // + 0.25*6 = 3. A min above max just reverses the range.
                var rFloat = (float)((1.0 - t) * min + t * max); //https://learn.microsoft.com/en-us/dotnet/api/system.random.nextdouble?view=net-9.0&devlangs=csharp&f1url=%3FappId%3DDev16IDEF1%26l%3DEN-US%26k%3Dk(System.Random.NextDouble)%3Bk(DevLang-csharp)%26rd%3Dtrue
                DebugRandomGenerated?.Invoke(new RandDebugValue()
                {
                    Type = RandDebugValue.ValType.Float,
                    Handle = handle,
                    FloatValue = rFloat,
                    GeneratedCount = randObj.GeneratedCount
                });

                randObj.GeneratedCount += 1;
                return rFloat;
            }
            else
            {
                throw new ArgumentException("Random handle invalid");
            }

        }
        public static Vector2 GenerateVector2(RandomHandle handle, Vector2 min, Vector2 max)
        {
            if (randomObjects.TryGetValue(handle, out RandomObject randObj))
            {
                // Each component gets its own draw, so x and y vary independently.
                var t = randObj.Rand.NextDouble();
                var rx = (float)((1.0 - t) * min.x + t * max.x);
                t = randObj.Rand.NextDouble();
                var ry = (float)((1.0 - t) * min.y + t * max.y);
                var rVec2 = new Vector2(rx, ry);
                DebugRandomGenerated?.Invoke(new RandDebugValue()
                {
                    Type = RandDebugValue.ValType.Vector2,
                    Handle = handle,
                    Vec2Value = rVec2,
                    GeneratedCount = randObj.GeneratedCount
                });

                randObj.GeneratedCount += 1;
                return rVec2;
            }
            else
            {
                throw new ArgumentException("Random handle invalid");
            }

        }

        public static Vector3 GenerateVector3(RandomHandle handle, Vector3 min, Vector3 max)
        {
            if (randomObjects.TryGetValue(handle, out RandomObject randObj))
            {
                var t = randObj.Rand.NextDouble();
                var rx = (float)((1.0 - t) * min.x + t * max.x);
                t = randObj.Rand.NextDouble();
                var ry = (float)((1.0 - t) * min.y + t * max.y);
                t = randObj.Rand.NextDouble();
                var rz = (float)((1.0 - t) * min.z + t * max.z);
                var rVec3 = new Vector3(rx, ry, rz);
                DebugRandomGenerated?.Invoke(new RandDebugValue()
                {
                    Type = RandDebugValue.ValType.Vector3,
                    Handle = handle,
                    Vec3Value = rVec3,
                    GeneratedCount = randObj.GeneratedCount
                });

                randObj.GeneratedCount += 1;
                return rVec3;
            }
            else
            {
                throw new ArgumentException("Random handle invalid");
            }

        }
        #endregion
    }
}
