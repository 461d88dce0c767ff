/*
 * Wraps a native stack library through P/Invoke so that managed code can send packets to devices
 * addressed by a phi, read pages from them and get signatures for packets. Connect must run first.
 * It creates the application context, starts it, creates the object handle and performs an
 * exchange with method code 5. Both handles are kept in fields that every later call passes back
 * to the library. Write, Read and GetEas move data through fixed 150-byte marshalled buffers and
 * turn any nonzero return code into a WavenetException. Dispose undoes Connect's steps in reverse
 * order and is also reached from the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BraraTo.VNServer.Utilities.Helpers;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;

namespace BraraTo.VNServer.CNServerConnector.Connector
{
	/// <summary>
	/// Wavenet connector class for accessing the VN stack DLL.
	/// </summary>
	public class WavenetConnector : IWavenetConnector, IDisposable
	{
		/// <summary>
		/// Length of the inline byte array in both marshalled structs. It must equal their
		/// SizeConst so the native side sees the expected layout, and Write and Read reject longer
		/// data before calling the library.
		/// </summary>
		private const int DataBufferSize = 150;
		/// <summary>
		/// Native application handle from WNAppCreate; zero means it was never created or has
		/// already been destroyed.
		/// </summary>
		private IntPtr _wavenetContext;
		/// <summary>
		/// Set only after WNAppStart succeeds, so Dispose calls WNAppStop only for a started
		/// application, even when a later step of Connect failed.
		/// </summary>
		private bool _applicationStarted;
		/// <summary>
		/// Native object handle from VNCreateObj; zero before Connect succeeds and after Dispose
		/// destroys it.
		/// </summary>
		private IntPtr _vnObject;

        [DllImport("WNStack.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr WNAppCreate();
        [DllImport("WNStack.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int WNAppStart(IntPtr context);
        [DllImport("WNStack.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int WNAppStop(IntPtr context);
        [DllImport("WNStack.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int WNAppDestroy(IntPtr context);
        [DllImport("WNStack.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VNCreateObj(IntPtr context);
        [DllImport("WNStack.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int VNDestroyObj(IntPtr context, IntPtr obj);
        [DllImport("WNStack.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int VNSendPacket(IntPtr context, IntPtr obj, ref SendPacketData sendData);
        [DllImport("WNStack.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int VNReadPacket(IntPtr context, IntPtr obj, ref ReadPacketData readData);
        [DllImport("WNStack.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int VNExchangePacket(IntPtr context, IntPtr obj, int method, ref ReadPacketData exchangeData);
        /// <summary>
        /// The signed reply comes back as a native pointer with its length in rplSize; the managed
        /// overload below copies the reply and frees the pointer.
        /// </summary>
        [DllImport("WNStack.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int VNSignPacket(IntPtr context, IntPtr obj, int phi, int dataSet, int hdrSize, byte[] hdrData, int pldSize, byte[] pldData, out int rplSize, out IntPtr rplData);

        /// <summary>
        /// Calls the stack's sign function and copies the reply into a managed array.
        /// </summary>
        private static int VNSignPacket(IntPtr context, IntPtr obj, int phi, int dataSet, byte[] hdrData, byte[] pldData, out byte[] rplData)
        {
            // Starts at zero so that the finally block frees nothing if the native call throws
            // before a buffer is returned.
            var rplPointer = IntPtr.Zero;
            try
            {
                int rplSize;
                // Both sizes are taken from the managed array lengths, so a null header or payload
                // throws before the library is called.
                var returnValue = VNSignPacket(context, obj, phi, dataSet, hdrData.Length, hdrData, pldData.Length, pldData, out rplSize, out rplPointer);
                // The reply is copied whatever the return code is; for example, an rplSize of 8
                // gives an 8-byte managed array filled from rplPointer.
                rplData = new byte[rplSize];
                Marshal.Copy(rplPointer, rplData, 0, rplSize);
                return returnValue;
            }
            finally
            {
                // Releases the native reply buffer in every case, including when the copy throws.
                Marshal.FreeHGlobal(rplPointer);
            }
        }
		
		/* Connects to Wavenet.
		*/
		public void Connect()
		{
			var logger = Infrastructure.Logger.DefaultContextLogger;
			logger.Write(MessageType.TraceVerbose, "Connecting to Wavenet...");
			// create application
			_wavenetContext = WNAppCreate();
			if(_wavenetContext == IntPtr.Zero)
				throw new WavenetException("Wavenet application could not be created.");
			// start application
			var returnValue = WNAppStart(_wavenetContext);
			// A nonzero start result aborts Connect with that code; the context stays set so
			// Dispose can still destroy it.
			if(returnValue != 0)
				throw new WavenetException(string.Format("Wavenet application could not be started (Wavenet error code {0}).", returnValue));
			_applicationStarted = true;
			// create VN object
			_vnObject = VNCreateObj(_wavenetContext);
			if(_vnObject == IntPtr.Zero)
				throw new WavenetException("VN object could not be created.");
			// Empty request: phi, slot and size are zero, and the buffer is sized to match the
			// marshalled layout.
			var data = new ReadPacketData
			           	{
			           		Phi = 0,
			           		Slot = 0,
			           		Size = 0,
			           		Data = new byte[DataBufferSize]
			           	};
			// Exchange with method code 5, whose failure is reported as a failed registration;
			// Dispose makes the matching exchange with code 6.
			returnValue = VNExchangePacket(_wavenetContext, _vnObject, 5, ref data);
			if(returnValue != 0)
				throw new WavenetException(string.Format("Could not register with CN server (Wavenet error code 0x{0:X}).", returnValue));
		}

        /// <summary>
        /// Sends data to a AP.
        /// </summary>
        /// <param name="phi">AP address.</param>
        /// <param name="data">Data to send.</param>
		public void Write(int phi, byte[] data)
		{
		    Infrastructure.Logger.GetLogger();
        
			// Data exactly 150 bytes long is accepted; anything longer could not fit in the fixed
			// buffer.
			if(data.Length > DataBufferSize)
				throw new WavenetException("Data length exceeds buffer size.");
			var sendData = new SendPacketData
			               	{
			               		Phi = (uint) phi,
			               		Size = (uint) data.Length,
			               		Data = new byte[DataBufferSize]
			               	};
			// The data goes to the front of the buffer and Size tells the stack how much of it
			// counts; for example, 20 bytes leave the other 130 bytes zero.
			data.CopyTo(sendData.Data, 0);
			var returnValue = VNSendPacket(_wavenetContext, _vnObject, ref sendData);
			if(returnValue != 0)
				throw new WavenetException(string.Format("Data could not be written (Wavenet error code 0x{0:X}).", returnValue));
		}

        /// <summary>
        /// Reads data from a AP.
        /// </summary>
        /// <param name="phi">AP address.</param>
        /// <param name="index">Index of AP (page).</param>
        /// <param name="responseLength">Expected response length (= number of bytes to read).</param>
		public byte[] Read(int phi, int index, int responseLength)
		{
			var logger = Infrastructure.Logger.GetLogger();
			if(responseLength > DataBufferSize)
				throw new WavenetException("Response length specified exceeds buffer size.");
			var data = new ReadPacketData
			           	{
			           		Phi = (uint) phi,
			           		Slot = (uint) index,
			           		Size = (uint) responseLength,
			           		Data = new byte[DataBufferSize]
			           	};
			// The stack fills Data in place through the ref struct; only the first responseLength
			// bytes are returned.
			var returnValue = VNReadPacket(_wavenetContext, _vnObject, ref data);
			if(returnValue != 0)
				throw new WavenetException(string.Format("Data could not be read (Wavenet error code 0x{0:X}).", returnValue));
			// For example, a responseLength of 32 returns the first 32 of the 150 buffer bytes.
			var result = new byte[responseLength];
			Array.Copy(data.Data, result, responseLength);
			logger.Write(MessageType.TraceVerbose, "Have read {0} bytes from device {1}: \"{2}\"", result.Length, phi, BytesStringConverter.BytesToString(result));
			return result;
		}

        /// <summary>
        /// Sends a SignPacket to a AP.
        /// </summary>
        /// <param name="phi">AP address.</param>
        /// <param name="dataSet">Data set number.</param>
        /// <param name="hdrData">Header data.</param>
        /// <param name="pldData">Payload data.</param>
		public byte[] GetEas(int phi, int dataSet, byte[] hdrData, byte[] pldData)
		{
            var logger = Infrastructure.Logger.GetLogger();
			var rplData = default(byte[]);
			// rplData is filled even when the return code is nonzero, but it is returned only on
			// success.
			var returnValue = VNSignPacket(_wavenetContext, _vnObject, phi, dataSet, hdrData, pldData, out rplData);
			if (returnValue != 0)
				throw new WavenetException(string.Format("Could get EAS (Wavenet error code 0x{0:X}).", returnValue));
            logger.Write(MessageType.TraceVerbose, "Get EAS {0} bytes from device {1}: \"{2}\"", rplData.Length, phi, BytesStringConverter.BytesToString(rplData));
			return rplData;
		}

        /// <summary>
        /// Releases the Wavenet resources on finalization.
        /// </summary>
        ~WavenetConnector()
        {
            // The finalizer passes false, but Dispose(bool) ignores the flag and releases the
            // native handles either way.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization after an explicit Dispose keeps the release from running
            // again on the finalizer thread.
            GC.SuppressFinalize(this);
        }

		/// <summary>
		/// Destroys VN object, ends Wavenet application and destroys Wavenet application.
		/// </summary>
        protected virtual void Dispose(bool disposing)
		{
			try
			{
			    Infrastructure.Logger.GetLogger();
				// The closing exchange needs both handles; if VNCreateObj failed, _vnObject is
				// still zero and this block is skipped.
				if(_wavenetContext != IntPtr.Zero && _vnObject != IntPtr.Zero)
				{
					var data = new ReadPacketData
					           	{
					           		Phi = 0,
					           		Slot = 0,
					           		Size = 0,
					           		Data = new byte[DataBufferSize]
					           	};
					// Exchange with method code 6 mirrors the code 5 exchange in Connect and must
					// come before the object is destroyed; its return code is not checked.
					VNExchangePacket(_wavenetContext, _vnObject, 6, ref data);
					VNDestroyObj(_wavenetContext, _vnObject);
					// Zeroing each handle after release makes a repeated Dispose skip work that is
					// already done.
					_vnObject = IntPtr.Zero;
				}
				// The application is stopped only after the object is gone and is destroyed only
				// after it has been stopped, which is the reverse of Connect.
				if(_applicationStarted)
				{
					WNAppStop(_wavenetContext);
					_applicationStarted = false;
				}
				if(_wavenetContext != IntPtr.Zero)
				{
					WNAppDestroy(_wavenetContext);
					_wavenetContext = IntPtr.Zero;
				}
			}
			catch
			{
				// ignore possible exceptions
			}
		}

		/// <summary>
		/// Structure to exchange read data with stack.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct ReadPacketData
		{
			/// <summary>
			/// Field order matters for the sequential layout: Phi, Slot and Size as 32-bit values,
			/// followed by the 150 inline bytes.
			/// </summary>
			public uint Phi;
			public uint Slot;
			public uint Size;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=DataBufferSize)]public byte[] Data;
		}

		/// <summary>
		/// Structure to exchange send data with stack.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct SendPacketData
		{
			/// <summary>
			/// Same layout as ReadPacketData but without Slot, so the two structs are not
			/// interchangeable.
			/// </summary>
			public uint Phi;
			public uint Size;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=DataBufferSize)]public byte[] Data;
		}
	}
}
