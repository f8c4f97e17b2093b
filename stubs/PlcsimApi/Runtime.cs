// Stand-in for PLCSIM Advanced's runtime API (Siemens.Simatic.Simulation.Runtime.Api.x64.dll),
// with only the members plcsim-bridge.exe calls. PLCSIM Advanced itself is not rebuilt: each
// instance is a pair of files in the folder PLCSIM_INSTANCES (default: <temp>/plcsim-instances),
// shared by every process:
//   N.plc    the input, output and marker areas back to back, each a third of the file
//   N.state  the name of the operating state (Run, Stop, Off, ...)
// An instance is registered while N.plc exists. Reads and writes go straight to the files.
using System;
using System.Collections.Generic;
using System.IO;

namespace Siemens.Simatic.Simulation.Runtime
{
    public enum EArea { Input, Output, Marker }

    public enum EOperatingState { InvalidOperatingState, Off, Stop, Run, ShuttingDown }

    public struct InstanceInfo
    {
        public string Name;
    }

    public interface IIOArea
    {
        uint AreaSize { get; }
        bool ReadBit(uint offset, byte bit);
        void WriteBit(uint offset, byte bit, bool value);
        byte[] ReadBytes(uint offset, uint count);
        void WriteBytes(uint offset, byte[] data);
    }

    public interface IInstance
    {
        string Name { get; }
        EOperatingState OperatingState { get; }
        IIOArea InputArea { get; }
        IIOArea OutputArea { get; }
        IIOArea MarkerArea { get; }
    }

    public static class SimulationRuntimeManager
    {
        internal static string Folder
        {
            get
            {
                string d = Environment.GetEnvironmentVariable("PLCSIM_INSTANCES");
                return string.IsNullOrEmpty(d) ? Path.Combine(Path.GetTempPath(), "plcsim-instances") : d;
            }
        }

        public static InstanceInfo[] RegisteredInstanceInfo
        {
            get
            {
                var list = new List<InstanceInfo>();
                if (Directory.Exists(Folder))
                {
                    var files = Directory.GetFiles(Folder, "*.plc");
                    Array.Sort(files, StringComparer.Ordinal);
                    foreach (string f in files) list.Add(new InstanceInfo { Name = Path.GetFileNameWithoutExtension(f) });
                }
                return list.ToArray();
            }
        }

        public static IInstance CreateInterface(string name)
        {
            var inst = new FileInstance(name);
            if (!File.Exists(inst.PlcFile)) throw new InvalidOperationException("Instanz " + name + " ist nicht registriert");
            return inst;
        }
    }

    class FileInstance : IInstance
    {
        public string Name { get; private set; }
        internal readonly string PlcFile;
        readonly string stateFile;

        public FileInstance(string name)
        {
            Name = name;
            PlcFile = Path.Combine(SimulationRuntimeManager.Folder, name + ".plc");
            stateFile = Path.Combine(SimulationRuntimeManager.Folder, name + ".state");
        }

        public EOperatingState OperatingState
        {
            get
            {
                if (!File.Exists(stateFile)) return EOperatingState.Off;
                EOperatingState st;
                return Enum.TryParse(File.ReadAllText(stateFile).Trim(), true, out st) ? st : EOperatingState.InvalidOperatingState;
            }
        }

        public IIOArea InputArea { get { return new FileArea(PlcFile, 0); } }
        public IIOArea OutputArea { get { return new FileArea(PlcFile, 1); } }
        public IIOArea MarkerArea { get { return new FileArea(PlcFile, 2); } }
    }

    class FileArea : IIOArea
    {
        readonly string file;
        readonly int index;

        public FileArea(string file, int index) { this.file = file; this.index = index; }

        public uint AreaSize { get { return (uint)(new FileInfo(file).Length / 3); } }

        FileStream Open(uint offset, long count)
        {
            var fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            long size = fs.Length / 3;
            if (offset + count > size) { fs.Dispose(); throw new ArgumentOutOfRangeException("offset", "Adresse außerhalb des Bereichs"); }
            fs.Position = index * size + offset;
            return fs;
        }

        public byte[] ReadBytes(uint offset, uint count)
        {
            var b = new byte[count];
            using (var fs = Open(offset, count))
                for (int got = 0, r; got < b.Length; got += r)
                    if ((r = fs.Read(b, got, b.Length - got)) <= 0) break;
            return b;
        }

        public void WriteBytes(uint offset, byte[] data)
        {
            using (var fs = Open(offset, data.Length)) fs.Write(data, 0, data.Length);
        }

        public bool ReadBit(uint offset, byte bit)
        {
            return (ReadBytes(offset, 1)[0] & (1 << bit)) != 0;
        }

        public void WriteBit(uint offset, byte bit, bool value)
        {
            using (var fs = Open(offset, 1))
            {
                int b = fs.ReadByte();
                b = value ? b | (1 << bit) : b & ~(1 << bit);
                fs.Position--;
                fs.WriteByte((byte)b);
            }
        }
    }
}
