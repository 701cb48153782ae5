/*
 * Parses an in-memory compound file. The constructor reads the header, then collects FAT sector
 * numbers from the header and the DIF chain and builds the FAT. It then reads the directory
 * through that FAT and links the entries into a tree under Root. The mini-FAT and the mini stream
 * are loaded last, because MiniChain reads from them. Read chooses the regular chain or the mini
 * chain by the stream's size, and the chain walks stop early on broken links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MiriTor.Core.Formats
{
    // Reader for the OLE Compound File Binary container (MS-CFB): FAT chain,
    // mini-FAT, directory tree (name / type / child links).
    public sealed class Cfb
    {
        /// <summary>
        /// One 128-byte directory record. An unused link stored as 0xFFFFFFFF becomes -1 after the
        /// int cast, and the range checks in Build reject it.
        /// </summary>
        public sealed class Entry
        {
            public string Name;
            public int Type;
            public uint Start;
            public long Size;
            public int Left = -1, Right = -1, Child = -1;
            public readonly List<Entry> Children = new List<Entry>();
        }
        /// <summary>
        /// Values from 0xFFFFFFFB upward are reserved markers, and the chain loops treat them as
        /// the end of a chain.
        /// </summary>
        private const uint EndOfChain = 0xFFFFFFFE;
        /// <summary>
        /// U32 returns this for offsets past the data, and it also pads FAT entries that lie beyond
        /// the file.
        /// </summary>
        private const uint FreeSect = 0xFFFFFFFF;

        private readonly byte[] _d;
        private readonly int _sectorSize;
        private readonly int _miniSize;
        private readonly uint _miniCutoff;
        private readonly uint[] _fat;
        private readonly uint[] _miniFat;
        private readonly byte[] _ministream;
        public Entry Root { get; }
        private readonly List<Entry> _entries = new List<Entry>();

        public Cfb(byte[] data)
        {
            _d = data;
            if (data.Length < 512 || BitConverter.ToUInt64(data, 0) != 0xE11AB1A1E011CFD0UL)
                throw new InvalidDataException("not an OLE compound file");
            int shift = BitConverter.ToUInt16(data, 30);
            int miniShift = BitConverter.ToUInt16(data, 32);
            // Example: shifts 9 and 6 give 512-byte sectors and 64-byte mini sectors.
            if (shift < 7 || shift > 16 || miniShift < 2 || miniShift > shift)
                throw new InvalidDataException("bad sector size");
            _sectorSize = 1 << shift;
            _miniSize = 1 << miniShift;
            uint numFat = BitConverter.ToUInt32(data, 44);
            uint dirStart = BitConverter.ToUInt32(data, 48);
            _miniCutoff = BitConverter.ToUInt32(data, 56);
            if (_miniCutoff == 0 || _miniCutoff > 1 << 20) _miniCutoff = 4096;
            uint miniFatStart = BitConverter.ToUInt32(data, 60);
            uint difStart = BitConverter.ToUInt32(data, 68);
            uint numDif = BitConverter.ToUInt32(data, 72);

            // Upper bound on sector numbers, counting the header slot: a 2560-byte file with
            // 512-byte sectors gives 2048 / 512 + 1 = 5.
            long numSectors = (data.Length - _sectorSize) / _sectorSize + 1;
            var fatSectors = new List<uint>();
            for (int i = 0; i < 109; i++) fatSectors.Add(BitConverter.ToUInt32(data, 76 + 4 * i));
            uint ds = difStart;
            // Each DIF sector adds sectorSize / 4 - 1 FAT sector numbers (127 for 512-byte
            // sectors) and ends with the number of the next DIF sector; the bounds stop a looping
            // chain.
            for (uint k = 0; k < numDif && ds < numSectors && k < numSectors; k++)
            {
                long off = Offset(ds);
                int per = _sectorSize / 4 - 1;
                for (int i = 0; i < per; i++) fatSectors.Add(U32(off + 4 * i));
                ds = U32(off + 4 * per);
            }
            var fat = new List<uint>();
            int used = 0;
            foreach (uint s in fatSectors)
            {
                // Reserved markers, sectors past numFat and sectors outside the file are skipped;
                // each accepted sector adds sectorSize / 4 entries.
                if (s >= 0xFFFFFFFB || used >= numFat || s >= numSectors) continue;
                long off = Offset(s);
                for (int i = 0; i < _sectorSize / 4; i++) fat.Add(off + 4 * i + 4 <= data.Length ? U32(off + 4 * i) : FreeSect);
                used++;
            }
            _fat = fat.ToArray();

            // directory
            var dir = Chain(dirStart, -1);
            // The stored name length counts bytes including the two-byte terminator, so nameLen -
            // 2 UTF-16 bytes are decoded; lengths outside 2..64 give an empty name.
            for (int off = 0; off + 128 <= dir.Length; off += 128)
            {
                int nameLen = BitConverter.ToUInt16(dir, off + 64);
                var e = new Entry
                {
                    Name = nameLen >= 2 && nameLen <= 64 ? Encoding.Unicode.GetString(dir, off, nameLen - 2) : "",
                    Type = dir[off + 66],
                    Left = (int)BitConverter.ToUInt32(dir, off + 68),
                    Right = (int)BitConverter.ToUInt32(dir, off + 72),
                    Child = (int)BitConverter.ToUInt32(dir, off + 76),
                    Start = BitConverter.ToUInt32(dir, off + 116),
                    Size = (long)BitConverter.ToUInt64(dir, off + 120),
                };
                if (BitConverter.ToUInt16(data, 26) == 3) e.Size &= 0xFFFFFFFF; // v3 ignores high 32 bits
                _entries.Add(e);
            }
            if (_entries.Count == 0 || _entries[0].Type != 5) throw new InvalidDataException("no root entry");
            Root = _entries[0];
            // One seen set serves the whole recursive walk, so an entry reached twice or through a
            // cycle is attached only the first time.
            var seen = new HashSet<int>();
            Build(Root, seen);
            // mini fat + mini stream
            _miniFat = ToU32(Chain(miniFatStart, -1));
            // The mini stream is the root's data in regular sectors; if the root's start lies
            // outside the file it stays empty, and then every MiniChain read returns no bytes.
            _ministream = Root.Start < numSectors ? Chain(Root.Start, Root.Size) : new byte[0];
        }
        /// <summary>
        /// The header fills the first sector-sized slot, so with 512-byte sectors sector 0 starts
        /// at 512 and sector 3 at 2048.
        /// </summary>
        private long Offset(uint sector) { return (long)(sector + 1) * _sectorSize; }
        private uint U32(long off) { return off + 4 <= _d.Length ? BitConverter.ToUInt32(_d, (int)off) : FreeSect; }
        private static uint[] ToU32(byte[] b)
        {
            var r = new uint[b.Length / 4];
            for (int i = 0; i < r.Length; i++) r[i] = BitConverter.ToUInt32(b, i * 4);
            return r;
        }
        /// <summary>
        /// Moves the sibling tree under Child into Children in stack order, not name order; each
        /// storage (type 1) is expanded when it is reached.
        /// </summary>
        private void Build(Entry storage, HashSet<int> seen)
        {
            // siblings are walked with an explicit stack; 'seen' guards against cycles
            var stack = new Stack<int>();
            if (storage.Child >= 0 && storage.Child < _entries.Count) stack.Push(storage.Child);
            while (stack.Count > 0)
            {
                int id = stack.Pop();
                if (id < 0 || id >= _entries.Count || !seen.Add(id)) continue;
                var c = _entries[id];
                storage.Children.Add(c);
                if (c.Left >= 0 && c.Left < _entries.Count) stack.Push(c.Left);
                if (c.Right >= 0 && c.Right < _entries.Count) stack.Push(c.Right);
                if (c.Type == 1) Build(c, seen);
            }
        }
        /// <summary>
        /// Appends whole sectors (the last one clipped to the data) and stops at a terminator, a
        /// reserved marker, an out-of-range sector or after _fat.Length + 1 steps. Size -1 reads
        /// the whole chain; otherwise the result is cut to size.
        /// </summary>
        private byte[] Chain(uint start, long size)
        {
            using (var ms = new MemoryStream())
            {
                uint s = start;
                int guard = 0;
                while (s < _fat.Length + 1 && s != EndOfChain && s < 0xFFFFFFFB && guard++ <= _fat.Length)
                {
                    long off = Offset(s);
                    if (off >= _d.Length) break;
                    int len = (int)Math.Min(_sectorSize, _d.Length - off);
                    ms.Write(_d, (int)off, len);
                    if (size >= 0 && ms.Length >= size) break;
                    if (s >= (uint)_fat.Length) break;
                    s = _fat[s];
                }
                var b = ms.ToArray();
                if (size >= 0 && b.Length > size) Array.Resize(ref b, (int)size);
                return b;
            }
        }
        private byte[] MiniChain(uint start, long size)
        {
            using (var ms = new MemoryStream())
            {
                uint s = start;
                int guard = 0;
                while (s != EndOfChain && s < 0xFFFFFFFB && guard++ <= _miniFat.Length)
                {
                    // Mini sectors are indexed inside the mini stream: with 64-byte mini sectors,
                    // sector 3 begins at byte 192.
                    long off = (long)s * _miniSize;
                    if (off >= _ministream.Length) break;
                    int len = (int)Math.Min(_miniSize, _ministream.Length - off);
                    ms.Write(_ministream, (int)off, len);
                    if (ms.Length >= size || s >= (uint)_miniFat.Length) break;
                    s = _miniFat[s];
                }
                var b = ms.ToArray();
                if (b.Length > size) Array.Resize(ref b, (int)size);
                return b;
            }
        }
        /// <summary>
        /// With a 4096 cutoff, a 5000-byte stream comes from regular sectors and a 100-byte stream
        /// from the mini stream. Entries that are not streams give null.
        /// </summary>
        public byte[] Read(Entry e)
        {
            if (e.Type != 2) return null;
            if (e.Size > int.MaxValue) throw new InvalidDataException("stream too large");
            if (e.Size >= _miniCutoff) return Chain(e.Start, e.Size);
            return MiniChain(e.Start, e.Size);
        }
        /// <summary>
        /// Only direct children are searched, ignoring case; the first match is returned.
        /// </summary>
        public Entry Find(Entry storage, string name)
        {
            foreach (var c in storage.Children)
                if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }
    }
}
