/*
 * Wraps a native object record so that C# subclasses can define object state and callable methods.
 * The constructor builds a Native struct with managed callbacks, copies it into unmanaged memory
 * and passes that block to DX_Object_init along with the path, a null-terminated ANSI type list
 * and a save type. The managed copy m_DX_native and the unmanaged block are kept in step by
 * read(), which pulls native to managed, and write(), which pushes managed to native. Native code
 * calls back through onDeserialize, onDestroy, onCommit and onSerialize, which lead to the
 * abstract serialize and deserialize and to commit and destroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Zendara
{
	public abstract class Object : ObjWrapper
	{
		/// <summary>
		/// Sequential layout means field order and types set the byte offsets used by
		/// StructureToPtr and PtrToStructure, so reordering or inserting a field shifts every later
		/// offset seen by the native side.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
		internal struct Native
		{
			internal Uuid m_uuid;

			internal int m_isProxy;
			internal IntPtr m_userData;

			internal DeserializeCallback m_deserialize;
			internal ObjectCallback m_destroy;
			internal ObjectCallback m_commit;
			internal ObjectCallback m_serialize;

			internal int m_gotUuid;
			internal uint m_numSubscribers;
			[MarshalAs(UnmanagedType.LPTStr)]
			internal string m_path;
			internal uint m_pathLength;
			internal IntPtr m_typeData;
			internal uint m_typeLength;
			internal int m_saveType;

			internal int m_errorState;

			internal uint m_objectIndex;
			internal uint m_sendIndex;

			internal DX_ObjectHandler m_errorHandler;
			internal DX_ObjectHandler m_subscriptionChangeHandler;
			internal DX_ObjectHandler m_savedStateHandler;
			/// <summary>
			/// These int flags are set to 1 or 0 by ignoreSavedState and refuseAdoption.
			/// </summary>
			internal int m_ignoreSavedState;
			internal int m_refuseAdoption;

			internal IntPtr m_metadata;
			internal uint m_metadataLength;
			internal int m_freeMetadata;

			internal IntPtr m_extras;
			
			/// <summary>
			/// Cdecl function-pointer delegates let native code call these managed methods.
			/// </summary>
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			internal delegate void DeserializeCallback(IntPtr p_object, IntPtr p_data, int p_size);

			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			internal delegate void ObjectCallback(IntPtr p_object);
		}

		public delegate void ObjectCallback(Object p_object);
		/// <summary>
		/// The bool result is turned into 1 or 0 before it reaches native code.
		/// </summary>
		public delegate bool MethodWrapper(BinaryReader p_params);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int DX_MethodWrapper(IntPtr p_obj, IntPtr p_call, IntPtr p_data);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void DX_ObjectHandler(IntPtr p_obj);

		/// <summary>
		/// Managed mirror of the unmanaged block; it is only current after read().
		/// </summary>
		internal Native m_DX_native;
		/// <summary>
		/// Allocated in the constructor and freed in the finalizer.
		/// </summary>
		internal IntPtr m_DX_nativePtr;
		internal bool m_DX_destroyed;
		/// <summary>
		/// Keeps every method delegate handed to native code reachable, so the garbage collector
		/// does not collect a delegate whose function pointer is still registered.
		/// </summary>
		private List<DX_MethodWrapper> m_DX_methods = new List<DX_MethodWrapper>();

		[DllImport("zendara_mt.dll", CallingConvention=CallingConvention.Cdecl)] internal static extern void DX_Object_init(IntPtr p_object, string p_path, IntPtr p_type, int p_saveType);
		[DllImport("zendara_mt.dll", CallingConvention=CallingConvention.Cdecl)] internal static extern void DX_Object_destroy(IntPtr p_object);
		[DllImport("zendara_mt.dll", CallingConvention=CallingConvention.Cdecl)] internal static extern void DX_Object_lock(IntPtr p_object);
		[DllImport("zendara_mt.dll", CallingConvention=CallingConvention.Cdecl)] internal static extern void DX_Object_unlock(IntPtr p_object);
		[DllImport("zendara_mt.dll", CallingConvention=CallingConvention.Cdecl)] internal static extern int DX_Object_isLocked(IntPtr p_object);
		[DllImport("zendara_mt.dll", CallingConvention=CallingConvention.Cdecl)] internal static extern void DX_Object_destroyOnUnlock(IntPtr p_object);
		[DllImport("zendara_mt.dll", CallingConvention=CallingConvention.Cdecl)] internal static extern void DX_Object_abandon(IntPtr p_object);
		[DllImport("zendara_mt.dll", CallingConvention=CallingConvention.Cdecl)] internal static extern IntPtr DX_Object_getBuffer(IntPtr p_object, int p_size);
		[DllImport("zendara_mt.dll", CallingConvention=CallingConvention.Cdecl)] internal static extern int DX_Object_commitSerialized(IntPtr p_object);
		[DllImport("zendara_mt.dll", CallingConvention=CallingConvention.Cdecl)] internal static extern void DX_Object_addMethod(IntPtr p_object, int p_index, DX_MethodWrapper p_method, IntPtr p_data);
		[DllImport("zendara_mt.dll", CallingConvention=CallingConvention.Cdecl)] internal static extern IntPtr DX_Object_getMethodBuffer(IntPtr p_object, int p_size);
		[DllImport("zendara_mt.dll", CallingConvention=CallingConvention.Cdecl)] internal static extern void DX_Object_clearContained(IntPtr p_this);
		[DllImport("zendara_mt.dll", CallingConvention=CallingConvention.Cdecl)] internal static extern void DX_Object_getContainedUuid(IntPtr p_this, IntPtr p_contained, IntPtr p_dest);

		protected abstract void serialize();
		protected abstract void deserialize(BinaryReader p_data);

		public static int unsaved = Definitions.Objects.e_DX_Obj_SaveType_unsaved;
		public static int cached = Definitions.Objects.e_DX_Obj_SaveType_cached;
		public static int session = Definitions.Objects.e_DX_Obj_SaveType_session;
		public static int persistent = Definitions.Objects.e_DX_Obj_SaveType_persistent;
		public static int nondeletable = Definitions.Objects.e_DX_Obj_SaveType_nondeletable;

		public static byte dontencrypt = 16;

		/// <summary>
		/// Order matters: callbacks and zeroed metadata are written into the block before init, and
		/// read() afterwards copies back whatever init set, such as the uuid.
		/// </summary>
		public Object(string p_path, string[] p_type, int p_saveType)
		{
			m_DX_native = new Native();

			m_DX_native.m_deserialize = onDeserialize;
			m_DX_native.m_destroy = onDestroy;
			m_DX_native.m_commit = onCommit;
			m_DX_native.m_serialize = onSerialize;

			m_DX_native.m_metadata = IntPtr.Zero;
			m_DX_native.m_metadataLength = 0;
			m_DX_native.m_freeMetadata = 0;

			m_DX_nativePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(m_DX_native));

			// One extra slot holds the terminating null pointer. For {"a","b"} there are 3 slots,
			// which is 24 bytes when IntPtr.Size is 8.
			IntPtr[] typePointers = new IntPtr[p_type.Length + 1];
			IntPtr nativeTypes = Marshal.AllocCoTaskMem(IntPtr.Size * (p_type.Length + 1));

			for(int i = 0; i < p_type.Length; ++i)
				typePointers[i] = Marshal.StringToCoTaskMemAnsi(p_type[i]);
			typePointers[p_type.Length] = IntPtr.Zero;

			Marshal.Copy(typePointers, 0, nativeTypes, p_type.Length + 1);

			write();
			// The type strings and pointer array are freed right after this call, so they only
			// live for the duration of init.
			DX_Object_init(m_DX_nativePtr, p_path, nativeTypes, p_saveType);
			read();

			// cleanup
			foreach(IntPtr currPointer in typePointers)
				Marshal.FreeCoTaskMem(currPointer);
			Marshal.FreeCoTaskMem(nativeTypes);
		}

		/// <summary>
		/// Runs destroy() first; the flag makes this a no-op if destroy already ran.
		/// </summary>
		~Object()
		{
			destroy();
			Marshal.FreeCoTaskMem(m_DX_nativePtr);
		}

		public IntPtr getPtr()
		{
			return m_DX_nativePtr;
		}

		private void write()
		{
			Marshal.StructureToPtr(m_DX_native, m_DX_nativePtr, false);
		}

		private void read()
		{
			m_DX_native = (Native) Marshal.PtrToStructure(m_DX_nativePtr, typeof(Native));
		}

		/// <summary>
		/// Unlike commitSerialized(), this ignores the native result.
		/// </summary>
		public void commit()
		{
			serialize();
			DX_Object_commitSerialized(m_DX_nativePtr);
		}

		public void Lock()
		{
			DX_Object_lock(m_DX_nativePtr);
		}

		public void Unlock()
		{
			DX_Object_unlock(m_DX_nativePtr);
		}

		public bool isLocked()
		{
			return DX_Object_isLocked(m_DX_nativePtr) != 0;
		}

		public void destroyOnUnlock()
		{
			DX_Object_destroyOnUnlock(m_DX_nativePtr);
		}

		public void abandon()
		{
			DX_Object_abandon(m_DX_nativePtr);
		}

		/// <summary>
		/// The flag makes repeated calls, including the one from onDestroy and the finalizer, reach
		/// native destroy once. Metadata is freed through the managed copy's pointer, which
		/// setMetadata keeps in step.
		/// </summary>
		public void destroy()
		{
			if(!m_DX_destroyed)
			{
				DX_Object_destroy(m_DX_nativePtr);

				// cleanup
				Marshal.FreeCoTaskMem(m_DX_native.m_metadata);

				m_DX_destroyed = true;
			}
		}

		/// <summary>
		/// Writes through the returned writer go directly into the native buffer of p_size bytes.
		/// </summary>
		protected BinaryWriter getSerializeBuffer(int p_size)
		{
			IntPtr data = DX_Object_getBuffer(m_DX_nativePtr, p_size);
			return new BinaryWriter(new IntPtrStream(data, p_size));
		}

		protected bool commitSerialized()
		{
			return DX_Object_commitSerialized(m_DX_nativePtr) != 0;
		}

		protected void clearContained()
		{
			DX_Object_clearContained(m_DX_nativePtr);
		}

		/// <summary>
		/// p_dest must sit on an IntPtrStream or the cast throws. The uuid is written at the
		/// stream's current position and the stream then moves on by Uuid.sizeBytes. A null
		/// contained object passes IntPtr.Zero and still advances, so the byte layout stays fixed.
		/// </summary>
		protected void getContainedUuid<T>(T p_contained, BinaryWriter p_dest) where T:ObjWrapper
		{
			IntPtrStream stream = (IntPtrStream) p_dest.BaseStream;
			IntPtr uuidPtr = stream.CurrentPointer;
			if(p_contained != null)
			{
				DX_Object_getContainedUuid(m_DX_nativePtr, p_contained.getPtr(), uuidPtr);
				stream.Seek(Uuid.sizeBytes, SeekOrigin.Current);
			}
			else
			{
				DX_Object_getContainedUuid(m_DX_nativePtr, IntPtr.Zero, uuidPtr);
				stream.Seek(Uuid.sizeBytes, SeekOrigin.Current);
			}
		}
		
		/// <summary>
		/// The native call record starts with a 32-bit total size, and parameters are read from
		/// byte 56 onward. For a size of 72 the reader covers 16 bytes.
		/// </summary>
		protected void addMethod(int p_index, MethodWrapper p_method)
		{
			DX_MethodWrapper wrapper = (p_obj, p_call, p_data) => {
				int size = Marshal.ReadInt32(p_call);
				int offset = 56;
				IntPtr paramPtr = new IntPtr(p_call.ToInt64() + offset);
				BinaryReader reader = new BinaryReader(new IntPtrStream(paramPtr, size - offset));
				return p_method(reader) ? 1 : 0;
			};
			// Storing the wrapper here is what keeps its function pointer valid after
			// registration.
			m_DX_methods.Add(wrapper);
			DX_Object_addMethod(m_DX_nativePtr, p_index, wrapper, IntPtr.Zero);
		}

		protected BinaryWriter getMethodBuffer(int p_size)
		{
			IntPtr data = DX_Object_getMethodBuffer(m_DX_nativePtr, p_size);
			return new BinaryWriter(new IntPtrStream(data, p_size));
		}

		/// <summary>
		/// Each getter calls read() first so that it returns the value the native side currently
		/// holds rather than a stale copy.
		/// </summary>
		public Uuid getUuid()
		{
			read();
			return m_DX_native.m_uuid;
		}

		public uint getNumSubscribers()
		{
			read();
			return m_DX_native.m_numSubscribers;
		}

		public int getErrorState()
		{
			read();
			return m_DX_native.m_errorState;
		}

		/// <summary>
		/// The wrapper ignores the native pointer and passes this managed Object to the handler.
		/// Read-modify-write keeps the other fields from being overwritten with stale values.
		/// </summary>
		public void setErrorHandler(ObjectCallback p_handler)
		{
			read();
			m_DX_native.m_errorHandler = (obj) => {
				p_handler(this);
			};
			write();
		}

		public void setSubscriptionChangeHandler(ObjectCallback p_handler)
		{
			read();
			m_DX_native.m_subscriptionChangeHandler = (obj) => {
				p_handler(this);
			};
			write();
		}

		public void setSavedStateHandler(ObjectCallback p_handler)
		{
			read();
			m_DX_native.m_savedStateHandler = (obj) => {
				p_handler(this);
			};
			write();
		}

		public void ignoreSavedState(bool p_ignore)
		{
			read();
			m_DX_native.m_ignoreSavedState = p_ignore ? 1 : 0;
			write();
		}

		public void refuseAdoption(bool p_refuse)
		{
			read();
			m_DX_native.m_refuseAdoption = p_refuse ? 1 : 0;
			write();
		}

		/// <summary>
		/// read() first fetches the current pointer so that the right block is freed. On the first
		/// call the pointer is IntPtr.Zero, and freeing it does nothing.
		/// </summary>
		public void setMetadata(byte[] p_data)
		{
			read();
			// The metadata is copied into unmanaged memory that this object owns. A new block
			// replaces and frees the earlier one, and destroy() frees the last.
			Marshal.FreeCoTaskMem(m_DX_native.m_metadata);
			m_DX_native.m_metadata = Marshal.AllocCoTaskMem(p_data.Length);
			Marshal.Copy(p_data, 0, m_DX_native.m_metadata, p_data.Length);
			m_DX_native.m_metadataLength = (uint) p_data.Length;
			write();
		}

		/// <summary>
		/// Gives the subclass a reader over exactly p_size bytes of the native data.
		/// </summary>
		private void onDeserialize(IntPtr p_obj, IntPtr p_data, int p_size)
		{
			deserialize(new BinaryReader(new IntPtrStream(p_data, p_size)));
		}

		/// <summary>
		/// Native-initiated destruction goes through the same guarded path as a managed call.
		/// </summary>
		private void onDestroy(IntPtr p_obj)
		{
			destroy();
		}

		private void onCommit(IntPtr p_obj)
		{
			commit();
		}

		/// <summary>
		/// Lets native code ask for fresh serialized state without committing it.
		/// </summary>
		private void onSerialize(IntPtr p_obj)
		{
			serialize();
		}
	}
}
