/*
 * Opens a .zip archive, finds its end-of-central-directory record near the end of the file, and
 * reads every central-directory record into Entries; zip64 archives and declared totals over 4 GB
 * are rejected there. Extract then jumps to one entry's local header, skips its name and extra
 * field, and copies exactly its compressed bytes through SubStream, inflating deflate entries,
 * into the caller's stream. One FileStream and BinaryReader serve all of this, and each Extract
 * seeks that shared position, so extractions must run one at a time and before Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace NomadModManager
{
    /// <summary>
    /// Reads .zip files ourselves so we don't need System.IO.Compression.FileSystem
    /// (Unity ships an old .NET that doesn't have it).
    /// </summary>
    internal sealed class MiniZip : IDisposable
    {
        /// <summary>
        /// Sizes and offsets come from the central directory and are trusted by Extract as the
        /// limits for reading and checking.
        /// </summary>
        internal sealed class Entry
        {
            public string Name = "";
            public int Method;          // 0 store, 8 deflate
            public int Flags;           // bit 0: encrypted
            public long Compressed;
            public long Size;
            public long HeaderOffset;   // offset of this entry's local header
        }

        private readonly FileStream _fs;
        private readonly BinaryReader _r;
        public readonly List<Entry> Entries = new List<Entry>();

        /// <summary>
        /// Checked against the sum of declared uncompressed sizes, not against bytes actually
        /// written.
        /// </summary>
        private const long MaxTotal = 4L << 30;   // refuse archives that unpack to more than 4 GB

        public MiniZip(string path)
        {
            _fs = File.OpenRead(path);
            _r = new BinaryReader(_fs);

            // find the "end of central directory" record (it can be followed by a comment)
            long size = _fs.Length;
            // The end record is 22 bytes and its trailing comment is at most 65535, so 65557 bytes
            // always reach it; a 1000-byte file is simply read whole from position 0.
            int tail = (int)Math.Min(size, 65557);
            _fs.Position = size - tail;
            byte[] buf = _r.ReadBytes(tail);
            int eocd = -1;
            // Scans backwards so the last signature wins; starting at Length-22 guarantees the
            // fixed fields after a match lie inside buf.
            for (int i = buf.Length - 22; i >= 0; i--)
                if (buf[i] == 0x50 && buf[i + 1] == 0x4B && buf[i + 2] == 5 && buf[i + 3] == 6) { eocd = i; break; }
            if (eocd < 0) throw new InvalidDataException("This isn't a valid .zip file.");

            // Offset 10 holds the total entry count and offset 16 the central directory's start;
            // all-ones values there mean the real numbers live in a zip64 record.
            ushort count = BitConverter.ToUInt16(buf, eocd + 10);
            uint cdOffset = BitConverter.ToUInt32(buf, eocd + 16);
            if (count == 0xFFFF || cdOffset == 0xFFFFFFFF)
                throw new InvalidDataException("This .zip uses the zip64 format, which isn't supported here.");

            _fs.Position = cdOffset;
            long total = 0;
            for (int i = 0; i < count; i++)
            {
                // Every record must start with the central-directory signature; a mismatch means
                // cdOffset or a length field was wrong.
                if (_r.ReadUInt32() != 0x02014B50) throw new InvalidDataException("The .zip file is damaged.");
                _r.ReadUInt16();                         // version made by
                _r.ReadUInt16();                         // version needed
                ushort flags = _r.ReadUInt16();
                ushort method = _r.ReadUInt16();
                _r.ReadUInt32(); _r.ReadUInt32();        // dos time/date, crc32
                uint csize = _r.ReadUInt32();
                uint usize = _r.ReadUInt32();
                ushort nameLen = _r.ReadUInt16();
                ushort extraLen = _r.ReadUInt16();
                ushort commentLen = _r.ReadUInt16();
                _r.ReadUInt16(); _r.ReadUInt16();        // disk number, internal attrs
                _r.ReadUInt32();                         // external attrs
                uint localHeader = _r.ReadUInt32();
                string name = Encoding.UTF8.GetString(_r.ReadBytes(nameLen)).Replace('\\', '/');
                // Skips the variable fields so the position lands on the next record.
                _fs.Position += extraLen + commentLen;

                total += usize;
                if (total > MaxTotal) throw new InvalidDataException("The .zip unpacks to more than 4 GB.");

                Entries.Add(new Entry { Name = name, Method = method, Flags = flags, Compressed = csize, Size = usize, HeaderOffset = localHeader });
            }
        }

        /// <summary>Unpacks one entry into the given stream.</summary>
        public void Extract(Entry e, Stream to)
        {
            if ((e.Flags & 1) != 0) throw new InvalidDataException(e.Name + " is password-protected.");
            if (e.Method != 0 && e.Method != 8) throw new InvalidDataException(e.Name + " uses a compression the game can't unpack (only standard .zip is supported).");

            // The local header's name and extra lengths can differ from the central copy, so they
            // are re-read at offsets 26 and 28 before computing where data starts.
            _fs.Position = e.HeaderOffset;
            if (_r.ReadUInt32() != 0x04034B50) throw new InvalidDataException("The .zip file is damaged.");
            _fs.Position = e.HeaderOffset + 26;
            ushort nameLen = _r.ReadUInt16();
            ushort extraLen = _r.ReadUInt16();
            _fs.Position = e.HeaderOffset + 30 + nameLen + extraLen;

            // Bounds reading to the compressed length so the inflater cannot run into the next
            // entry's header.
            var limited = new SubStream(_fs, e.Compressed);
            Stream src = e.Method == 8 ? (Stream)new DeflateStream(limited, CompressionMode.Decompress) : limited;

            byte[] buf = new byte[81920];
            long written = 0;
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                written += n;
                // Allows 1024 bytes of slack while streaming; the exact comparison follows the
                // loop.
                if (written > e.Size + 1024) throw new InvalidDataException(e.Name + " is bigger than the .zip says.");
                to.Write(buf, 0, n);
            }
            if (written != e.Size) throw new InvalidDataException(e.Name + " couldn't be unpacked completely.");
            // Disposing the DeflateStream also disposes SubStream, whose base disposal leaves _fs
            // open; the plain SubStream needs none.
            if (!ReferenceEquals(src, limited)) src.Dispose();
        }

        /// <summary>A view onto a region of the underlying file (keeps our FileStream position intact).</summary>
        private sealed class SubStream : Stream
        {
            private readonly Stream _s;
            /// <summary>
            /// Reads advance the shared _fs position, which is why Extract seeks before creating
            /// one.
            /// </summary>
            private long _left;
            public SubStream(Stream s, long length) { _s = s; _left = length; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_left <= 0) return 0;
                int read = _s.Read(buffer, offset, (int)Math.Min(count, _left));
                _left -= read;
                return read;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin so) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        }

        public void Dispose()
        {
            _r.Close();
            _fs.Dispose();
        }
    }
}
