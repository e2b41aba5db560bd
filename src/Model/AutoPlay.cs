/*
 * Cancels Windows AutoPlay for chosen volumes: the constructor puts the instance into the running
 * object table, where the shell can reach it through IQueryCancelAutoPlay and call AllowAutoPlay
 * for a volume, and the answer depends on label fragments added with AddPreventAutoPlayLabel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Cyviria.MostraLog.Model
{
    /// <summary>
    /// Registers itself in the running object table to cancel AutoPlay for volumes 
    /// whose label contains one of the registered labels.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("331F1768-05A9-4ddd-B86E-DAE34DDC998A")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class AutoPlay : IQueryCancelAutoPlay, System.IDisposable
    {
        private List<string> preventAutoplayList;
        // http://msdn.microsoft.com/en-us/library/windows/desktop/aa376858%28v=VS.85%29.aspx
        private RunningObjectTableEntry rotEntry;

        public AutoPlay()
        {
            // Registering in the constructor makes the object reachable from creation on; Dispose
            // disposes this entry and nothing else.
            rotEntry = new RunningObjectTableEntry(this);

            preventAutoplayList = new List<string>();
        }

        public void Dispose()
        {
            rotEntry.Dispose();           
        }       

        public void AddPreventAutoPlayLabel(string label)
        {
            if (preventAutoplayList != null && !string.IsNullOrEmpty(label))
                preventAutoplayList.Add(label);
        }

        public int AllowAutoPlay(string pszPath, AutorunContent dwContentType, string pszLabel, int dwSerialNumber)
        {
            if (!string.IsNullOrEmpty(pszLabel) && preventAutoplayList != null && preventAutoplayList.Count > 0)
            {
                // Any registered fragment found anywhere in the label, ignoring case, cancels:
                // with "MOSTRA" registered, the label "mostra_01" returns 1 (S_FALSE, cancel),
                // while an empty label always returns 0 (S_OK, allow).
                var foundPreventString = 
                    preventAutoplayList.FirstOrDefault(x => pszLabel.IndexOf(x, System.StringComparison.OrdinalIgnoreCase) >= 0);

                if (foundPreventString != null)
                    return 1;
            }
            return 0;
        }
    }
}
