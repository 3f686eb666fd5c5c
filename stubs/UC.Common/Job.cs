// Stand-in for UC.Common's Job, a Windows job object, which these machines lack: it only keeps the processes added to it.
// The Integrator ends by itself when the driver closes its pipe.
using System;
using System.Collections.Generic;

namespace UC.Common.Windows.Misc {
    public class Job : IDisposable {
        private readonly List<IntPtr> _processes = new List<IntPtr>();

        public void AddProcess(IntPtr processHandle) {
            _processes.Add(processHandle);
        }

        public void Dispose() {
            _processes.Clear();
        }
    }
}
