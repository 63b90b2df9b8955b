/*
 * Declares P/Invoke bindings for the native SG_Com library, all using the Cdecl convention. Two
 * kinds of handle are created through out parameters: an engine built from an SG_COM_EngineConfig
 * that takes audio input and processes ticks, and a player built from an SG_COM_PlayerConfig that
 * receives packets and yields animation nodes and times. Each handle is passed back to the
 * matching Destroy function. Most calls return SG_COM_Error, where 0 means OK. Strings come back
 * as IntPtr and must be converted with a Marshal PtrToString call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenveTor
{
	public abstract class SG_COM
	{
		/// <summary>
		/// The name has no extension; P/Invoke resolves the platform-specific file name at runtime.
		/// </summary>
		private const string dllName = "SG_Com";

		/// <summary>
		/// The values run consecutively from 0 and are compared against the integer the native side
		/// returns, so the order must not change.
		/// </summary>
		public enum SG_COM_Error
		{
			SG_COM_ERROR_OK = 0,
			SG_COM_ERROR_LOW_MEMORY,
			SG_COM_ERROR_INVALID_LICENSE,
			SG_COM_ERROR_INVALID_HANDLE,
			SG_COM_ERROR_INVALID_PACKET,
			SG_COM_ERROR_INVALID_PARAM,
			SG_COM_ERROR_TICK_IN_PROGRESS,
			SG_COM_ERROR_OUT_OF_ORDER_PACKET_DISCARDED,
			SG_COM_ERROR_INPUT_OVERRUN,
			SG_COM_ERROR_INPUT_UNDERRUN,
			SG_COM_ERROR_EXCEPTION,
			SG_COM_ERROR_NOT_IMPLEMENTED,
			SG_COM_ERROR_UNDEFINED
		};

		

		/// <summary>
		/// This returns a native pointer, not a managed string.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr SG_COM_GetExceptionText();


		/// <summary>
		/// license_data, unique_id and custom_data must point to unmanaged memory, for example from
		/// Marshal.AllocHGlobal. The callback delegate must stay referenced for as long as native
		/// logging may call it.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SG_COM_Error SG_COM_Initialize(SG.SG_LoggingLevel logging_level, 
                                                           SG.SG_LoggingCallback logging_callback,
                                                           IntPtr license_data,
                                                           IntPtr unique_id,
                                                           IntPtr custom_data);


		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_Shutdown();


		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr SG_COM_GetVersionString();


		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern uint SG_COM_GetVersionNumber();


		/// <summary>
		/// The configuration is passed as a raw pointer, so an SG_COM_EngineConfig has to be
		/// written to unmanaged memory first, for example with Marshal.StructureToPtr. The new
		/// handle is returned in engine_handle.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_CreateEngine(IntPtr engine_config,
															  out IntPtr engine_handle);


		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_DestroyEngine(IntPtr engine_handle);


		/// <summary>
		/// data_bytes counts bytes, not samples. For example, 160 samples of SG_AUDIO_INT_16 take
		/// 320 bytes.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_InputAudio(IntPtr engine_handle,
															IntPtr data,
															uint   data_bytes );


		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_InputAuxData(IntPtr engine_handle,
															  IntPtr data,
															  uint   data_bytes);


		/// <summary>
		/// Both out parameters receive frame counts reported by the native side for this tick.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_ProcessTick(IntPtr engine_handle,
															 out int processed_frames,
															 out int remaining_frames);


		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_Reset(IntPtr engine_handle);


		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_SetMood(IntPtr engine_handle,
															  StringBuilder mood);


		/// <summary>
		/// The StringBuilder acts as an output buffer. buffersize should not exceed its capacity;
		/// for example, create new StringBuilder(256) and pass 256.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_GetMood(IntPtr engine_handle,
														 StringBuilder mood,
														 uint buffersize );


		/// <summary>
		/// This uses the same buffer rules as SG_COM_GetMood.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_GetMoodList(IntPtr engine_handle, 
															 StringBuilder mood_list, 
															 uint buffersize);


		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_GetEngineControl(IntPtr engine_handle,
																 SG_COM_EngineControl engine_control,
																 out float value);


		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_SetEngineControl(IntPtr engine_handle,
																 SG_COM_EngineControl engine_control,
																 float value);




		/// <summary>
		/// As with engine creation, an SG_COM_PlayerConfig must be marshalled to unmanaged memory
		/// and passed by pointer.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_CreatePlayer(IntPtr player_config,
															  out IntPtr player_handle);


		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_DestroyPlayer(IntPtr player_handle);


		/// <summary>
		/// The packet pointer and byte count match the first data parameters of
		/// SG_COM_EngineBroadcastCallback, so a broadcast packet can be passed straight here.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_ReceivePacket(IntPtr player_handle,
															   IntPtr packet,
															   uint packet_bytes);


		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_GetAnimationNodes(IntPtr player_handle,
																   out IntPtr animation_nodes, 
																   out uint num_animation_nodes);


		/// <summary>
		/// Times are in milliseconds as doubles, and the native side reports its resulting time in
		/// current_time_ms.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_UpdateAnimation(IntPtr player_handle, 
														         double time_ms, 
														         out double current_time_ms);


		/// <summary>
		/// Both bounds are in milliseconds, the same unit UpdateAnimation takes.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern SG_COM_Error SG_COM_GetPlayableRange(IntPtr player_handle,
															      out double min_time_ms, 
															      out double max_time_ms);


		/// <summary>
		/// This is the only status value, and it is delivered through SG_COM_EngineStatusCallback.
		/// </summary>
		public enum SG_COM_Status
		{
			SG_COM_STATUS_MOOD_CHANGED
		}


		/// <summary>
		/// The field order and types must match the native struct. When it is marshalled, the two
		/// delegate fields become function pointers, so those delegates must stay referenced while
		/// the engine exists.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
        public struct SG_COM_EngineConfig
        {
            public IntPtr character_file_in_memory;
            public uint  character_file_bytes;
			public SG.SG_AudioSampleType audio_sample_type;
			public SG.SG_AudioSampleRate audio_sample_rate;
            public IntPtr local_player;
            public SG_COM_EngineBroadcastCallback engine_broadcast_callback;
            public SG_COM_EngineStatusCallback    engine_status_callback;
            public float buffer_sec;
			public SG_COM_EngineConfigFlag flag;
			public IntPtr custom_engine_data;
        }


		/// <summary>
		/// The values can be combined bitwise; for example, ENABLE_IDLE | FIXED_RANDOM_SEED gives
		/// 0x03.
		/// </summary>
		[Flags]
		public enum SG_COM_EngineConfigFlag
        {
            SG_COM_ENGINE_CONFIG_NONE = 0,
            SG_COM_ENGINE_CONFIG_ENABLE_IDLE = 0x01,
            SG_COM_ENGINE_CONFIG_FIXED_RANDOM_SEED = 0x02
        }



		/// <summary>
		/// This enum has no [Flags] attribute; each value names a single control for the get and
		/// set calls.
		/// </summary>
		public enum SG_COM_EngineControl
		{
			SG_COM_CTRL_SCALE = 0,
			SG_COM_CTRL_SPEED = 0x01,
			SG_COM_CTRL_EXPRESSION_FREQ = 0x02
		}


		/// <summary>
		/// The sequential layout must match the native player configuration struct field for field.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
        public struct SG_COM_PlayerConfig
        {
            public IntPtr character_file_in_memory;
            public uint   character_file_bytes;
            public SG.SG_AnimationType animation_type;
            public float buffer_sec;
        }


		/// <summary>
		/// The packet arrives as a raw pointer with its length in packet_bytes; Marshal.Copy can
		/// move it into a byte array for managed use.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void SG_COM_EngineBroadcastCallback(IntPtr engine_handle,
											   IntPtr packet,
											   uint packet_bytes,
											   IntPtr custom_engine_data);

		/// <summary>
		/// The message is marshalled from an ANSI C string into a managed string before the
		/// delegate runs.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void SG_COM_EngineStatusCallback(IntPtr engine_handle,
												 SG_COM_Status status,
												 [MarshalAs(UnmanagedType.LPStr)] string message,
												 IntPtr custom_engine_data);
	}
}
