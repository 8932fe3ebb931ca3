// Part of the stand-in for the ECU server: programming a bench port with an image, and merging
// values into an image.
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace RALVENIX.COM
{
    class ServerProgrammer : IECUServerProgrammer, IECUServerProgrammerModuleDefnDataMerge
    {
        string location;
        IProgrammerStatus sink;
        uint user_data;
        volatile bool cancelled;

        internal ServerProgrammer(string location)
        {
            this.location = location;
        }

        public void Advise(IProgrammerStatus sink, uint user_data, out object cookie)
        {
            this.sink = sink;
            this.user_data = user_data;
            cookie = 1u;
        }

        public void Start(IStream stream, uint options)
        {
            byte[] image = Bench.ReadAll(stream);
            Ecu ecu = Ecu.Read(image);
            cancelled = false;
            new Thread(() => Run(ecu, image.Length)) { IsBackground = true }.Start();
        }

        public void Cancel()
        {
            cancelled = true;
        }

        // Kinds as the SDK's StatusSink decodes them: 1 Start, 2 Range, 3 StepIt, 6 SetStep,
        // 7 Message (0 RemainTime, 1 SpeedInfo, 2 TitleInfo, 4 DescriptionInfo), 8 Finish.
        void Run(Ecu ecu, double size)
        {
            Stopwatch watch = Stopwatch.StartNew();
            int count = ecu.Parameters.Count;
            Report(new Record(1), new Record(7, 2, text: "Programming " + location), new Record(7, 4, text: ecu.SoftwareID),
                new Record(2, 0, count), new Record(6, 1));
            for (int i = 0; i < count && !cancelled; i++)
            {
                Thread.Sleep(50);
                double seconds = watch.Elapsed.TotalSeconds;
                double done = size * (i + 1) / count;
                Report(new Record(3),
                    new Record(7, 1, text: (done * 8 / 1000 / seconds).ToString("F1", CultureInfo.InvariantCulture) + " kbps"),
                    new Record(7, 0, text: ((size - done) * seconds / done).ToString("F1", CultureInfo.InvariantCulture)));
            }
            bool saved = !cancelled;
            if (saved)
            {
                Bench.Save(location, ecu);
            }
            Report(new Record(8, saved ? 0 : 1));
        }

        void Report(params Record[] records)
        {
            if (sink != null)
            {
                Record.Report(sink.OnReport, user_data, records);
            }
        }

        public void ModuleDefnDataMerge(IStream stream, uint options, out IECUServerMerger merger)
        {
            merger = new ServerMerger(Bench.Read(stream));
        }
    }

    class ServerMerger : IECUServerMerger
    {
        Ecu ecu;

        internal ServerMerger(Ecu ecu)
        {
            this.ecu = ecu;
        }

        // results[i] is 0 when the item's value is set, 1 when the image has no such parameter.
        public void MergeItem(S_MERGEITEM[] items, int[] results, uint count)
        {
            for (int i = 0; i < count; i++)
            {
                Parameter parameter = ecu.Parameters.Find(p => p.Name == Ecu.Text(items[i].Param));
                results[i] = parameter == null ? 1 : 0;
                if (parameter != null)
                {
                    parameter.Write(0, uint.MaxValue, items[i].Value);
                }
            }
        }

        public void Retrieve(out IStream stream)
        {
            stream = new ServerStream(ecu.Write());
        }
    }
}
