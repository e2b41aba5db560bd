/*
 * Sends a mail with file attachments through Simple MAPI's MAPISendMail. Callers first collect
 * recipients with AddRecipient and existing files with Attach, then call Send. Send copies both
 * lists into unmanaged arrays of the ANSI structures MAPI expects, points a MapiMessage at them
 * and frees them again whether or not the call succeeds. It returns 0 on success or 1 when the
 * user cancelled, and throws an ExternalException carrying the MAPI code for any other result. The
 * lists are never cleared, so a second Send repeats the same recipients and attachments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Cyviria.DataLogger.Services
{
    /// <summary>
    /// Mail through Win32's Simple MAPI.
    /// </summary>
    internal static class Win32Mapi
    {
        /// <summary>
        /// Sends a mail with attachments through the default mail client (Simple MAPI, MAPISendMail).
        /// </summary>
        internal sealed class SimpleMapi
        {
            /// <summary>
            /// Recipient classes and send flags of Simple MAPI: MAPI_LOGON_UI lets MAPI show a
            /// logon dialog, and MAPI_DIALOG shows the message to the user before it is sent.
            /// </summary>
            private const int MAPI_TO = 1;
            private const int MAPI_CC = 2;
            private const int MAPI_LOGON_UI = 0x1;
            private const int MAPI_DIALOG = 0x8;
            /// <summary>
            /// Result codes: 0 is success and 1 means the user cancelled; Send passes either back
            /// instead of throwing.
            /// </summary>
            private const int SUCCESS_SUCCESS = 0;
            private const int MAPI_USER_ABORT = 1;

            private readonly List<MapiRecipDesc> recipients = new List<MapiRecipDesc>();
            private readonly List<string> attachments = new List<string>();

            /// <summary>
            /// Adds a recipient; a "mailto:" address is taken as an SMTP address.
            /// </summary>
            public bool AddRecipient(string name, string address, bool carbonCopy)
            {
                if (string.IsNullOrEmpty(address))
                    return false;
                // Example: "mailto:x" becomes "SMTP:x", the address type prefix MAPI takes for a
                // plain internet address; the prefix test ignores case.
                if (address.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                    address = "SMTP:" + address.Substring("mailto:".Length);
                recipients.Add(new MapiRecipDesc { recipClass = carbonCopy ? MAPI_CC : MAPI_TO, name = name, address = address });
                return true;
            }

            public bool Attach(string path)
            {
                // A path that does not exist is refused, and the caller sees false instead of a
                // failing Send later.
                if (!File.Exists(path))
                    return false;
                attachments.Add(path);
                return true;
            }

            /// <summary>
            /// Sends the mail; with <paramref name="useOutlook"/> the mail client shows it to the user first.
            /// Throws when MAPI fails, so the caller can fall back to another way.
            /// </summary>
            public int Send(string subject, string body, bool useOutlook)
            {
                int recipSize = Marshal.SizeOf(typeof(MapiRecipDesc));
                int fileSize = Marshal.SizeOf(typeof(MapiFileDesc));
                // At least one element is allocated so both buffers are valid even for empty
                // lists, whose counts then pass IntPtr.Zero; for example, three recipients of size
                // s take 3*s bytes, laid out back to back.
                IntPtr recipArray = Marshal.AllocHGlobal(recipSize * Math.Max(1, recipients.Count));
                IntPtr fileArray = Marshal.AllocHGlobal(fileSize * Math.Max(1, attachments.Count));
                try
                {
                    // False because the memory is fresh and holds no earlier structure to free;
                    // each string field becomes an unmanaged ANSI copy that the finally block
                    // releases.
                    for (int i = 0; i < recipients.Count; i++)
                        Marshal.StructureToPtr(recipients[i], recipArray + i * recipSize, false);
                    for (int i = 0; i < attachments.Count; i++)
                        Marshal.StructureToPtr(new MapiFileDesc { position = -1, path = attachments[i], name = Path.GetFileName(attachments[i]) }, fileArray + i * fileSize, false);

                    var message = new MapiMessage
                    {
                        subject = subject,
                        noteText = body,
                        recipCount = recipients.Count,
                        recips = recipients.Count > 0 ? recipArray : IntPtr.Zero,
                        fileCount = attachments.Count,
                        files = attachments.Count > 0 ? fileArray : IntPtr.Zero
                    };
                    // With useOutlook false the flags are 0, so MAPI sends without showing
                    // anything; with true the client shows the message for editing and may ask the
                    // user to log on.
                    int result = MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, useOutlook ? MAPI_LOGON_UI | MAPI_DIALOG : 0, 0);
                    // A user who cancels the mail dialog is not an error here: the 1 is returned
                    // to the caller.
                    if (result != SUCCESS_SUCCESS && result != MAPI_USER_ABORT)
                        throw new ExternalException("MAPISendMail failed", result);
                    return result;
                }
                finally
                {
                    // The ANSI strings that StructureToPtr allocated are released element by
                    // element before the two blocks themselves are freed.
                    for (int i = 0; i < recipients.Count; i++)
                        Marshal.DestroyStructure(recipArray + i * recipSize, typeof(MapiRecipDesc));
                    for (int i = 0; i < attachments.Count; i++)
                        Marshal.DestroyStructure(fileArray + i * fileSize, typeof(MapiFileDesc));
                    Marshal.FreeHGlobal(recipArray);
                    Marshal.FreeHGlobal(fileArray);
                }
            }

            /// <summary>
            /// CharSet.Ansi marshals every string as an ANSI char*; MapiMessage is a class, so it
            /// reaches MAPISendMail as a pointer to the structure.
            /// </summary>
            [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
            private static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

            /// <summary>
            /// Field order and types follow Simple MAPI's MapiMessage; fields left unset marshal as
            /// zero or null pointers.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
            private sealed class MapiMessage
            {
                public int reserved;
                public string subject;
                public string noteText;
                public string messageType;
                public string dateReceived;
                public string conversationID;
                public int flags;
                public IntPtr originator;
                public int recipCount;
                public IntPtr recips;
                public int fileCount;
                public IntPtr files;
            }

            /// <summary>
            /// A struct, so StructureToPtr can copy each element straight into the array;
            /// recipClass holds MAPI_TO or MAPI_CC.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
            private struct MapiRecipDesc
            {
                public int reserved;
                public int recipClass;
                public string name;
                public string address;
                public int eIDSize;
                public IntPtr entryID;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
            private struct MapiFileDesc
            {
                public int reserved;
                public int flags;
                public int position;
                public string path;
                public string name;
                /// <summary>
                /// Left zero, so no MIME type descriptor is passed for the file.
                /// </summary>
                public IntPtr type;
            }
        }
    }
}
