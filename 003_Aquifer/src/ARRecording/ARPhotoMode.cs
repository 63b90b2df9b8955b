/*
 * Declares three enums for AR recording: placement configuration, the states of the recording
 * flow, and which audio sources to capture. Each starts with None at value zero, so a default
 * field reads as None.
 */
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using NatSuite.Recorders;
using NatSuite.Recorders.Internal;
using NatSuite.Devices.Outputs;
using Unity.XR.CoreUtils;
using NatSuite.Recorders.Inputs;
using UnityEngine.UI;
using Aquifer.Flow.UI;
using JetBrains.Annotations;

namespace ARRecording
{
    public enum ARPlacementConfig
    {
        None,
        Default,
        Sizing
    }

    public enum ARRecordState
    {
        None,
        StartMode,
        SizingMode,
        PlayRecordMode,
        DoneMode
    }

    public enum AudioType
    {
        None,
        AppOnly,
        MicOnly,
        Both
    }
}
