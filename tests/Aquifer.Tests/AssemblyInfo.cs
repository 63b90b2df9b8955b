using System.Reflection;
using System.Runtime.CompilerServices;
using Aquifer.DataSerialization;
using UnityEngine;
using Xunit;

// The stand-in engine keeps global state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class AppState
{
    // The engine's reset between tests leaves the app's statics alone: SaveLoad's (the loaded save, its name when
    // loaded, a rename's file list and copy flag) go back to a fresh start's with it, so no test's save reaches the next.
    [ModuleInitializer]
    internal static void ResetWithTheEngine() => StandInEngine.Resetting += () =>
    {
        foreach (FieldInfo field in typeof(SaveLoad).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            field.SetValue(null, null);
    };
}
