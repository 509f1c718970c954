/*
 * Defines feature switches as an enum with explicit values 0 to 4, plus a sequential struct that
 * wraps a single FeaturesEnum value for marshalling.
 */
using System;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.ProcMgmt
{
    [Serializable()]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct FeatureControl
    {
        public FeaturesEnum feature;
    }

    [Serializable]
    internal enum FeaturesEnum
    {
        DISABLE_ALL = 0,
        ENABLE_PROCESS_LAUNCH_CONTROL = 1,
        DISABLE_PROCESS_LAUNCH_CONTROL = 2,
        ENABLE_PROCESS_MONITORING = 3,
        DISABLE_PROCESS_MONITORING = 4,
    }
}
