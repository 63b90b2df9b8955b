/*
 * Provides shared interop types for the native SG_Com bindings: sample-format, rate, logging and
 * animation enums, a Cdecl logging callback, and a sequential animation-node struct. It also
 * provides two conversions between the rate enum and hertz. The class is abstract with a protected
 * constructor, so only its static members and nested types are meant to be used.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveTor
{
    public abstract class SG
    {
        /// <summary>
        /// The default branch is reached only by casting an out-of-range integer. For example,
        /// (SG_AudioSampleRate)7 returns 16000.
        /// </summary>
        public static uint get_audio_sample_rate(SG_AudioSampleRate audio_sample_rate)
        {
            switch (audio_sample_rate) 
            {
                case SG_AudioSampleRate.SG_AUDIO_8_KHZ:
                {
                    return 8000;
                }
                case SG_AudioSampleRate.SG_AUDIO_12_KHZ:
                {
                    return 12000;
                }
                case SG_AudioSampleRate.SG_AUDIO_16_KHZ:
                {
                    return 16000;
                }
                case SG_AudioSampleRate.SG_AUDIO_24_KHZ:
                {
                    return 24000;
                }
                case SG_AudioSampleRate.SG_AUDIO_32_KHZ:
                {
                    return 32000;
                }
                case SG_AudioSampleRate.SG_AUDIO_44_1_KHZ:
                {
                    return 44100;
                }
                case SG_AudioSampleRate.SG_AUDIO_48_KHZ:
                {
                    return 48000;
                }
                default:
                {
                    return 16000;
                }
            }
        }

        /// <summary>
        /// This picks the smallest supported rate that is not below the input. For example, 22050
        /// maps to 24 kHz, 0 or a negative value maps to 8 kHz, and 96000 is clamped to 48 kHz.
        /// Passing the result through get_audio_sample_rate gives back the input only for the seven
        /// listed rates.
        /// </summary>
        public static SG_AudioSampleRate getSampleRateEnum(int sampleRateHz)
        {
            if (sampleRateHz<=8000)
            {
                return SG_AudioSampleRate.SG_AUDIO_8_KHZ;
            }
            else if (sampleRateHz <= 12000)
            {
                return SG_AudioSampleRate.SG_AUDIO_12_KHZ;
            }
            else if (sampleRateHz <= 16000)
            {
                return SG_AudioSampleRate.SG_AUDIO_16_KHZ;
            }
            else if (sampleRateHz <= 24000)
            {
                return SG_AudioSampleRate.SG_AUDIO_24_KHZ;
            }
            else if (sampleRateHz<=32000)
            {
                return SG_AudioSampleRate.SG_AUDIO_32_KHZ;
            }
            else if (sampleRateHz <=44100)
            {
                return SG_AudioSampleRate.SG_AUDIO_44_1_KHZ;
            }
            else
            {
                return SG_AudioSampleRate.SG_AUDIO_48_KHZ;
            }
            
        }

		public enum SG_AudioSampleType
		{
			SG_AUDIO_INT_16,
			SG_AUDIO_INT_32,
			SG_AUDIO_FLOAT_32
		};

		/// <summary>
		/// The members take the ordinals 0 to 6 in this order, and SG_COM_EngineConfig passes that
		/// integer to native code. Reordering the members changes the value the library receives.
		/// </summary>
		public enum SG_AudioSampleRate
		{
			SG_AUDIO_8_KHZ,
			SG_AUDIO_12_KHZ,
			SG_AUDIO_16_KHZ,
			SG_AUDIO_24_KHZ,
			SG_AUDIO_32_KHZ,
			SG_AUDIO_44_1_KHZ,
			SG_AUDIO_48_KHZ
		};

		public enum SG_LoggingLevel
		{
			SG_LOGLEVEL_NONE,
			SG_LOGLEVEL_ERROR,
			SG_LOGLEVEL_DEBUG
		};

		public enum SG_AnimationType
        {
			SG_NORMAL_ANIMATION,
			SG_BAKED_ANIMATION
        };

		public enum SG_AnimationNodeType
		{
			SG_JOINT,
			SG_BLENDSHAPE,
			SG_OTHER_ANIMATION_NODE
		};

		/// <summary>
		/// The delegate is marshalled to a Cdecl function pointer, and the native string arrives
		/// converted from an ANSI C string. Keep a managed reference to any instance handed over,
		/// or the garbage collector may free it while native code can still call it.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void SG_LoggingCallback([MarshalAs(UnmanagedType.LPStr)] string message);
	

		// Do not create instance of this class
		protected SG() { }


		/// <summary>
		/// The sequential layout keeps the fields in native order. name, channel_names and
		/// channel_values are raw pointers that must be read with Marshal calls.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
        public struct SG_AnimationNode 
		{
			public IntPtr name;
			public SG_AnimationNodeType type;
			
			public uint num_channels;
			
			public IntPtr channel_names;
			public IntPtr channel_values;
		};
	}
}
