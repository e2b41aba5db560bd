/*
 * Talks to a USB device through SCSI pass-through requests on an opened volume handle, reading its
 * configuration and state and writing settings and the clock. Every public call goes through
 * ExecuteOperation, which packs a fixed command byte, an operation code and up to 14 input bytes
 * into a 16-byte CDB, sends it with DeviceIoControl while holding a semaphore, and returns the
 * 512-byte data buffer. Reads turn that buffer into packed structs by pinning and marshaling;
 * writes turn values or structs into bytes first. The public calls report failure as null or
 * false, while the constructor throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Cyviria.MostraLog.Model
{
    public sealed class ScsiDevice : IDisposable
    {
        private SafeFileHandle deviceHandle;
        /// <summary>
        /// Admits one DeviceIoControl call at a time per instance; ExecuteOperation waits at most
        /// one second for it.
        /// </summary>
        private readonly SemaphoreSlim scsiSemaphore;

        private const byte ScsiCommandConfig = 0x55;
        /// <summary>
        /// Upper limit for input bytes per command, because the 16-byte CDB loses two bytes to
        /// command and operation (2 + 14 = 16); it is also the chunk size StoreConfig uses for the
        /// device name.
        /// </summary>
        private const int CommandStringBufferSize = 14;

        /// <summary>
        /// Throws if the volume cannot be opened, so a constructed instance holds a valid handle.
        /// </summary>
        public ScsiDevice(string driveLetter)
        {
            this.scsiSemaphore = new SemaphoreSlim(1, 1);
            this.deviceHandle = OpenVolume(driveLetter);
        }

        /// <summary>
        /// Errors from closing the handle or disposing the semaphore are swallowed, and the handle
        /// field is set to null in every case.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.deviceHandle?.Close();
                scsiSemaphore.Dispose();
            }
            catch
            {
                // Deliberately swallow all exceptions.
            }
            finally
            {
                this.deviceHandle = null;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// The 512 reply bytes are marshaled into the packed ConfigResponse (138 bytes), whose
        /// first byte is the error code ExecuteOperation already required to be 0. ExecuteOperation
        /// never returns null, so null here comes only from a caught exception.
        /// </summary>
        public ConfigResponse? GetCurrentConfig()
        {
            try
            {
                var res = ExecuteOperation(Operation.GetCurrentConfig);
                return (res != null) ? StructFromBytesArray<ConfigResponse>(res) : (ConfigResponse?)null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same path as GetCurrentConfig; StateResponse is 12 packed bytes: error code, a 4-byte
        /// battery value and the 7-byte Clock.
        /// </summary>
        public StateResponse? GetCurrentState()
        {
            try
            {
                var res = ExecuteOperation(Operation.GetCurrentState);
                return (res != null) ? StructFromBytesArray<StateResponse>(res) : (StateResponse?)null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends one operation per setting and WriteToEeprom last. The first failure skips the
        /// rest, so the final write is not issued, settings already sent are not undone here, and
        /// the method returns false.
        /// </summary>
        public bool StoreConfig(ConfigResponse config)
        {
            var configBuffer = new byte[CommandStringBufferSize];
            try
            {
                // The name goes in two 14-byte chunks, bytes 0–13 as head and 14–27 as tail,
                // reusing one buffer, so only the first 28 of DeviceName's 32 bytes are sent; a
                // shorter or null array makes Array.Copy throw and the method returns false.
                Array.Copy(config.DeviceName, configBuffer, CommandStringBufferSize);
                ExecuteOperation(Operation.SetDeviceNameHead, configBuffer);
                Array.Copy(config.DeviceName, CommandStringBufferSize, configBuffer, 0, CommandStringBufferSize);
                ExecuteOperation(Operation.SetDeviceNameTail, configBuffer);
                // Each Int32 or UInt32 becomes 4 bytes in machine byte order; on a little-endian
                // machine an interval of 60 is sent as CDB bytes 0x55 0x04 0x3C 0x00 0x00 0x00.
                ExecuteOperation(Operation.SetMeasurementInterval, BitConverter.GetBytes(config.MeasurementInterval));
                ExecuteOperation(Operation.SetIrSampleInterval, BitConverter.GetBytes(config.IrSampleInterval));
                ExecuteOperation(Operation.SetLcdContrast, BitConverter.GetBytes(config.LcdContrast));
                ExecuteOperation(Operation.SetTemperatureUnit, BitConverter.GetBytes(config.TemperatureUnit));
                ExecuteOperation(Operation.SetAlarmDelay, BitConverter.GetBytes(config.AlarmDelay));
                ExecuteOperation(Operation.SetAlarmInsensitiveDelay, BitConverter.GetBytes(config.AlarmInsensitiveDelay));
                ExecuteOperation(Operation.SetAlarmTemperatureMax, BitConverter.GetBytes(config.AlarmTemperatureMax));
                ExecuteOperation(Operation.SetAlarmTemperatureMin, BitConverter.GetBytes(config.AlarmTemperatureMin));
                ExecuteOperation(Operation.SetAlarmHumidityMax, BitConverter.GetBytes(config.AlarmHumidityMax));
                ExecuteOperation(Operation.SetAlarmHumidityMin, BitConverter.GetBytes(config.AlarmHumidityMin));
                ExecuteOperation(Operation.WriteToEeprom);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool StoreClock(Clock clock)
        {
            try
            {
                // Clock packs to 7 bytes (2-byte year plus five single bytes), within the 14-byte
                // input limit.
                ExecuteOperation(Operation.SetClock, StructToBytesArray(clock));
                return true;
            }
            catch
            {
                return false;
            }
        }

        #region Wrapper Methods
        /// <summary>
        /// Prefixes the name with \\.\ so a drive letter such as "E:" opens \\.\E:; read and write
        /// access with shared read/write and FileMode.Open (open existing only) are requested, and
        /// a failed open throws the exception mapped from the last Win32 error.
        /// </summary>
        private static SafeFileHandle OpenVolume(string driveLetter)
        {
            NativeMethods.Win32FileAccess desiredAccess = NativeMethods.Win32FileAccess.GenericRead | NativeMethods.Win32FileAccess.GenericWrite;
            driveLetter = @"\\.\" + driveLetter;
            var volumeHandle = NativeMethods.CreateFile(driveLetter, desiredAccess, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);
            if (volumeHandle.IsInvalid)
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
            return volumeHandle;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Pinning keeps the array from moving while StructureToPtr writes into it; the length is
        /// Marshal.SizeOf of the struct, e.g. 7 for Clock.
        /// </summary>
        private static byte[] StructToBytesArray<T>(T str) where T : struct
        {
            var size = Marshal.SizeOf(str);
            var ret = new byte[size];

            var handle = GCHandle.Alloc(ret, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(str, handle.AddrOfPinnedObject(), true);
            }
            finally
            {
                handle.Free();
            }
            return ret;
        }

        /// <summary>
        /// The input must be at least Marshal.SizeOf(T) bytes; the 512-byte reply buffer covers
        /// both reply structs.
        /// </summary>
        private static T StructFromBytesArray<T>(byte[] input) where T : struct
        {
            var handle = GCHandle.Alloc(input, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Input, status and reply travel in one unmanaged buffer that is used for both input and
        /// output. Throws a TimeoutException if another call holds the device for more than one second.
        /// </summary>
        private byte[] ExecuteOperation(Operation operation, byte[] input = null)
        {
            // Builds the request with Cdb[0] = command, Cdb[1] = operation and the input from
            // Cdb[2]; input longer than 14 bytes throws here, before the semaphore is taken.
            var spt = new NativeMethods.ScsiPassThroughWithBuffers(ScsiCommandConfig, (byte)operation, input);
            #pragma warning disable CS0618
            var length = Marshal.SizeOf(typeof(NativeMethods.ScsiPassThroughWithBuffers));
            #pragma warning restore CS0618
            // One unmanaged block serves as both input and output buffer of DeviceIoControl; the
            // sense and data offsets stored in the request are relative to its start, and the
            // finally block frees it on every path.
            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                Marshal.StructureToPtr(spt, buffer, false);

                // Waits up to 1000 ms; the semaphore is held only around the DeviceIoControl call,
                // not while marshaling.
                if (scsiSemaphore.Wait(1000))
                {
                    try
                    {
                        int bytesReturned;
                        if (NativeMethods.DeviceIoControl(this.deviceHandle, NativeMethods.IOCTL_SCSI_PASS_THROUGH, buffer, length, buffer, length, out bytesReturned, IntPtr.Zero) == 0)
                        {
                            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                        }
                    }
                    finally
                    {
                        scsiSemaphore.Release();
                    }
                }
                else
                {
                    throw new TimeoutException("The device is busy"); // timeout expired
                }

                // Marshal to struct and return data
                #pragma warning disable CS0618
                spt = (NativeMethods.ScsiPassThroughWithBuffers)Marshal.PtrToStructure(buffer, typeof(NativeMethods.ScsiPassThroughWithBuffers));
                #pragma warning restore CS0618
                // Only status 0 (Good) passes, and since the request starts with 0xff a reply that
                // never set it fails too; the first data byte must also be 0.
                if (spt.Spt.ScsiStatus != 0)
                    throw new Exception("SCSI device returned unexpected status " + spt.Spt.ScsiStatus);
                if (spt.Data[0] != 0)
                    throw new Exception("Device returns failure code " + spt.Data[0]);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            // Returns the whole 512-byte data array read back from the unmanaged buffer, starting
            // with the zero byte just checked.
            return spt.Data;
        }
        #endregion

        #region Native Methods
        /// <summary>
        /// P/Invoke declarations and layouts that mirror the Windows SCSI_PASS_THROUGH request;
        /// field order and sizes must match it for the driver to read the request.
        /// </summary>
        static class NativeMethods
        {
            public const int IOCTL_SCSI_BASE = 0x00000004;
            /// <summary>
            /// With this buffered pass-through code, DataBuffer and SenseInfoOffset hold offsets
            /// from the start of the buffer rather than pointers.
            /// </summary>
            public const int IOCTL_SCSI_PASS_THROUGH = 0x0004D004;

            [Flags]
            public enum Win32FileAccess : uint
            {
                None = 0x00000000,       
                GenericWrite = 0x40000000,
                GenericRead = 0x80000000
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct ScsiPassThrough
            {
                public ushort Length;
                public ScsiStatus ScsiStatus;
                public byte PathId;
                public byte TargetId;
                public byte Lun;
                public byte CdbLength;
                public byte SenseInfoLength;
                public DataTransferDirection DataIn;
                public uint DataTransferLength;
                public uint TimeOutValue;
                public IntPtr DataBuffer;
                public uint SenseInfoOffset;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = CdbSize)]
                public byte[] Cdb;

                private const byte CdbSize = 16;
                private const uint DefaultTimeOut = 5000;

                public ScsiPassThrough(byte scsiCommand, byte operation, byte[] input)
                {
                    if (input != null && input.Length > CommandStringBufferSize)
                        throw new ArgumentException("The input data buffer cannot be larger than " + CommandStringBufferSize + " bytes");
                    Cdb = new byte[CdbSize];
                    this.DataTransferLength = 0;
                    this.Lun = 0;
                    this.TargetId = 0;
                    this.PathId = 0;
                    // Preset to a value that is not Good, so ExecuteOperation rejects a reply in
                    // which the status was never filled in.
                    this.ScsiStatus = (ScsiStatus)0xff;
                    this.SenseInfoOffset = 0;
                    this.SenseInfoLength = 0;
                    this.DataBuffer = IntPtr.Zero;
                    #pragma warning disable CS0618
                    this.Length = (ushort)Marshal.SizeOf(typeof(ScsiPassThrough));
                    #pragma warning restore CS0618
                    this.CdbLength = CdbSize;
                    this.TimeOutValue = DefaultTimeOut;
                    // Sent as the byte value 1, which Windows defines as SCSI_IOCTL_DATA_IN, so
                    // the driver fills Data from the device, where ExecuteOperation reads the
                    // reply.
                    this.DataIn = DataTransferDirection.DataOut;
                    Cdb[0] = scsiCommand;
                    Cdb[1] = operation;
                    if (input != null)
                    {
                        Array.Copy(input, 0, this.Cdb, 2, input.Length);
                    }
                }
            }

            /// <summary>
            /// Request followed by 32 sense bytes and 512 data bytes in one sequential block, so
            /// one buffer can be passed and the offsets from Marshal.OffsetOf point inside it.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct ScsiPassThroughWithBuffers
            {
                public ScsiPassThrough Spt;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = SenseSize)]
                public byte[] Sense;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = DataSize)]
                public byte[] Data;

                private const byte SenseSize = 32;
                private const int DataSize = 512;
   
                public ScsiPassThroughWithBuffers(byte scsiCommand, byte operation, byte[] input)
                {
                    this.Spt = new ScsiPassThrough(scsiCommand, operation, input);
                    this.Sense = new byte[SenseSize];
                    this.Data = new byte[DataSize];
                    #pragma warning disable CS0618
                    this.Spt.SenseInfoOffset = (uint)Marshal.OffsetOf(typeof(ScsiPassThroughWithBuffers), "Sense");
                    #pragma warning restore CS0618
                    this.Spt.SenseInfoLength = SenseSize;
                    #pragma warning disable CS0618
                    this.Spt.DataBuffer = Marshal.OffsetOf(typeof(ScsiPassThroughWithBuffers), "Data");
                    #pragma warning restore CS0618
                    this.Spt.DataTransferLength = DataSize;
                }
            }

            public enum DataTransferDirection : byte
            {
                DataIn = 0,
                DataOut = 1,
                Unspecified = 2
            }

            public enum ScsiStatus : byte
            {
                Good = 0x00,
                CheckCondition = 0x02,
                ConditionMet = 0x04,
                Busy = 0x08,
                ReservationConflict = 0x18,
                TaskSetFull = 0x28,
                ACAActive = 0x30,
                TaskAborted = 0x40
            }

            [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern SafeFileHandle CreateFile(string lpFileName, Win32FileAccess dwDesiredAccess, System.IO.FileShare dwShareMode, IntPtr securityAttrs, System.IO.FileMode dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern int
            DeviceIoControl(SafeFileHandle hDevice, int dwIoControlCode,
            [In] IntPtr lpInBuffer, int nInBufferSize,
            [Out] IntPtr lpOutBuffer, [In] int nOutBufferSize,
            out int lpBytesReturned, [In] IntPtr lpOverlapped);
        }
        #endregion

        #region Native Structs and Helpers
        /// <summary>
        /// Operation codes sent in Cdb[1]; GetCurrentConfig and GetCurrentState replies are read
        /// from Data, while the Set codes carry their value as input bytes.
        /// </summary>
        enum Operation : byte
        {
            SetDeviceNameHead = 0x01,
            SetSerialNumber = 0x02,
            SetBatteryUpdateInterval = 0x03,
            SetMeasurementInterval = 0x04,
            SetMenuTimeout = 0x05,
            SetAlarmInsensitiveDelay = 0x06,
            SetAlarmDelay = 0x07,
            SetIrSampleInterval = 0x08,
            SetAlarmTemperatureMin = 0x09,
            SetAlarmTemperatureMax = 0x0a,
            SetAlarmHumidityMin = 0x0b,
            SetAlarmHumidityMax = 0x0c,
            SetLcdContrast = 0x0d,
            SetTemperatureUnit = 0x0e,
            SetClock = 0x0f,
            SetDeviceNameTail = 0x10,

            WriteToEeprom = 0x80,
            GetCurrentConfig = 0xc0,
            GetCurrentState = 0xc1,
        }
        
        /// <summary>
        /// Pack = 1 removes padding, giving 7 bytes: year in 2 bytes, then month, day, hour,
        /// minutes and seconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Clock
        {
            public ushort Year;
            public byte Month;
            public byte Day;
            public byte Hour;
            public byte Minutes;
            public byte Seconds;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ConfigResponse
        {
            public byte ErrorCode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] DeviceName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public byte[] SerialNumber;
            public uint FirmwareVersionMajor;
            public uint FirmwareVersionMinor;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] FirmwareVersionSvnRevision;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
            public byte[] BuildDateTime;
            public Int32 BatteryUpdateInterval;
            public Int32 MeasurementInterval;
            public Int32 MenuInactivityTimeout;
            public Int32 AlarmDelay;
            public Int32 AlarmInsensitiveDelay;
            public Int32 IrSampleInterval;
            public Int32 AlarmTemperatureMin;
            public Int32 AlarmTemperatureMax;
            public Int32 AlarmHumidityMin;
            public Int32 AlarmHumidityMax;
            public Int32 LcdContrast;
            public UInt32 TemperatureUnit;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct StateResponse
        {
            public byte ErrorCode;
            public UInt32 BatteryState;
            public Clock Clock;
        }
        #endregion
    }
}
