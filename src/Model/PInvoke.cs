/*
 * Interop for the Windows Shell AutoPlay hook: a flags enum of content kinds and phases, and the
 * COM interface whose AllowAutoPlay receives them with path, label and serial number.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyviria.MostraLog.Model
{
	[Flags]
	public enum AutorunContent
	{
		ARCONTENT_AUTORUNINF	= 0x00000002,
		ARCONTENT_AUDIOCD		= 0x00000004,
		ARCONTENT_DVDMOVIE		= 0x00000008,
		ARCONTENT_BLANKCD		= 0x00000010,
		ARCONTENT_BLANKDVD		= 0x00000020,
		ARCONTENT_UNKNOWNCONTENT = 0x00000040,
		ARCONTENT_AUTOPLAYPIX   = 0x00000080,
		ARCONTENT_AUTOPLAYMUSIC = 0x00000100,
		ARCONTENT_AUTOPLAYVIDEO = 0x00000200,
		ARCONTENT_VCD			= 0x00000400,
		ARCONTENT_SVCD			= 0x00000800,
		ARCONTENT_DVDAUDIO		= 0x00001000,
		ARCONTENT_BLANKBD		= 0x00002000,
		ARCONTENT_BLURAY		= 0x00004000,
		ARCONTENT_CAMERASTORAGE = 0x00008000,
		ARCONTENT_CUSTOMEVENT	= 0x00010000,

		ARCONTENT_NONE			= 0x00000000,
		/// <summary>
		/// Content flags occupy bits 1 to 16, which this mask covers.
		/// </summary>
		ARCONTENT_MASK			= 0x0001FFFE,

		/// <summary>
		/// Phases use bits 28 to 30, so a value can carry both kinds; UNKNOWN is zero, like NONE.
		/// </summary>
		ARCONTENT_PHASE_UNKNOWN = 0x00000000,
		ARCONTENT_PHASE_PRESNIFF= 0x10000000,
		ARCONTENT_PHASE_SNIFFING= 0x20000000,
		ARCONTENT_PHASE_FINAL   = 0x40000000,
		ARCONTENT_PHASE_MASK    = 0x70000000,
	}

	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("DDEFE873-6997-4e68-BE26-39B633ADBE12")]
	public interface IQueryCancelAutoPlay
    {
        /// <summary>
        /// PreserveSig returns the raw HRESULT as the int rather than throwing.
        /// </summary>
        [PreserveSig]
        int AllowAutoPlay([MarshalAs(UnmanagedType.LPWStr)] string pszPath, [MarshalAs(UnmanagedType.U4)] AutorunContent dwContentType, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel, [MarshalAs(UnmanagedType.U4)] int dwSerialNumber);
    };
}
