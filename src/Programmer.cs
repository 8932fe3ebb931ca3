/*
 * Wraps a native programmer object with managed streams and status listeners. The same COM object
 * is also cast to a module-definition merge interface. Close releases both references and is also
 * called by the finalizer.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using RALVENIX.COM;

namespace RALVENIX
{
    public class Programmer
    {
        private StatusSink ssink;
        private IECUServerProgrammer programmer;
        private IECUServerProgrammerModuleDefnDataMerge moduledefn;

        internal Programmer(IECUServerProgrammer programmer)
        {
            this.programmer = programmer;
            this.moduledefn = (IECUServerProgrammerModuleDefnDataMerge)programmer;
        }

        ~Programmer()
        {
            Close();
        }

        public void Start(System.IO.Stream stream, uint options)
        {
            programmer.Start(new Stream(stream), options);
        }

        public void Advise(IProgrammerStatus sink)
        {
            // The sink is kept in a field, so it stays reachable as long as this Programmer; the
            // cookie returned by the native advise is stored on the sink.
            ssink = new StatusSink(sink);
            object cookie;

            programmer.Advise(ssink, 0, out cookie);

            ssink.SetCookie(cookie);

        }

        public void Cancel()
        {
            programmer.Cancel();
        }

        /// <summary>
        /// Both references are nulled after release, so a second Close does nothing, but Start,
        /// Advise, Cancel and merges afterwards dereference null.
        /// </summary>
        public void Close()
        {
            if (moduledefn != null)
                Marshal.ReleaseComObject(moduledefn);
            moduledefn = null;
            if (programmer != null)
                Marshal.ReleaseComObject(programmer);
            programmer = null;
        }

        public void ModuleDefnDataMerge(System.IO.Stream stream, uint options, out Merger merger)
        {
            IStream native_stream = new Stream(stream);
            IECUServerMerger native_merger;

            // The merge reads module-definition data from the wrapped stream and returns a native
            // merger, which is wrapped in a managed Merger.
            moduledefn.ModuleDefnDataMerge(native_stream, options, out native_merger);

            merger = new Merger(native_merger);
        }
    }
}
