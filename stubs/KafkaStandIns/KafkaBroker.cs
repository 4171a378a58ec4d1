// Stand-in for an Apache Kafka cluster of one broker, written for this project's tests and tries:
// it speaks Kafka's wire protocol on a loopback TCP port, well enough for Confluent.Kafka
// (librdkafka) admin clients, producers and consumers, and keeps every topic in memory. It
// advertises in ApiVersions only the one version of each API it implements. Record batches are
// kept as the producer sent them, with offsets assigned; a timestamp lookup reads the records'
// own timestamps in uncompressed and gzip batches, and a batch's largest timestamp in batches of
// other codecs. Not a broker: no replication, no groups, no transactions, no auto-create.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace KafkaStandIns;

public class KafkaBroker
{
    private const int NodeId = 1;
    private const string Host = "127.0.0.1";

    // api key -> the one version served
    private static readonly Dictionary<short, short> Versions = new()
    {
        [0] = 7,   // Produce
        [1] = 10,  // Fetch
        [2] = 2,   // ListOffsets
        [3] = 4,   // Metadata
        [9] = 1,   // OffsetFetch
        [10] = 1,  // FindCoordinator
        [18] = 3,  // ApiVersions (0..3)
        [19] = 1,  // CreateTopics
        [20] = 1,  // DeleteTopics
    };

    private readonly TcpListener _listener;
    private readonly object _lock = new();
    private readonly Dictionary<string, List<PartitionLog>> _topics = new();

    public KafkaBroker(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string BootstrapServers => $"{Host}:{Port}";

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    private void Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            var sizeBuf = new byte[4];
            while (true)
            {
                stream.ReadExactly(sizeBuf);
                var request = new byte[BinaryPrimitives.ReadInt32BigEndian(sizeBuf)];
                stream.ReadExactly(request);
                var response = Handle(new Reader(request));
                if (response == null) continue;
                var length = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(length, response.Length);
                stream.Write(length);
                stream.Write(response);
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or SocketException or ObjectDisposedException)
        {
        }
    }

    private byte[]? Handle(Reader r)
    {
        short apiKey = r.Int16(), version = r.Int16();
        int correlationId = r.Int32();
        r.String(); // client id
        var w = new Writer();
        w.Int32(correlationId);
        if (apiKey == 18)
        {
            if (version >= 3) r.SkipTags();
            ApiVersions(w, version);
            return w.ToArray();
        }
        if (!Versions.TryGetValue(apiKey, out var served) || served != version)
            throw new IOException($"API {apiKey} v{version} is not served");
        switch (apiKey)
        {
            case 0: if (!Produce(r, w)) return null; break;
            case 1: Fetch(r, w); break;
            case 2: ListOffsets(r, w); break;
            case 3: Metadata(r, w); break;
            case 9: OffsetFetch(r, w); break;
            case 10: FindCoordinator(w); break;
            case 19: CreateTopics(r, w); break;
            case 20: DeleteTopics(r, w); break;
        }
        return w.ToArray();
    }

    private static void ApiVersions(Writer w, short version)
    {
        // An unknown version gets UNSUPPORTED_VERSION in the v0 form, with the versions served.
        bool unsupported = version > 3;
        if (unsupported) version = 0;
        bool flexible = version >= 3;
        w.Int16((short)(unsupported ? 35 : 0));
        w.ArrayLength(Versions.Count, flexible);
        foreach (var (key, max) in Versions)
        {
            w.Int16(key);
            w.Int16(key == 18 ? (short)0 : max);
            w.Int16(max);
            if (flexible) w.UVarint(0);
        }
        if (version >= 1) w.Int32(0);
        if (flexible) w.UVarint(0);
    }

    private void Metadata(Reader r, Writer w)
    {
        int count = r.Int32();
        List<string>? names = count < 0 ? null : Enumerable.Range(0, count).Select(_ => r.String()!).ToList();
        w.Int32(0);
        w.Int32(1);
        w.Int32(NodeId); w.String(Host); w.Int32(Port); w.String(null);
        // The cluster id is always this fixed string, whereas a Kafka cluster reports the id it
        // generated for itself.
        w.String("kafka-stand-in");
        w.Int32(NodeId);
        lock (_lock)
        {
            names ??= _topics.Keys.OrderBy(n => n).ToList();
            w.Int32(names.Count);
            foreach (var name in names)
            {
                bool exists = _topics.TryGetValue(name, out var partitions);
                w.Int16((short)(exists ? 0 : 3));
                w.String(name);
                w.Bool(false);
                w.Int32(exists ? partitions!.Count : 0);
                for (int p = 0; exists && p < partitions!.Count; p++)
                {
                    w.Int16(0); w.Int32(p); w.Int32(NodeId);
                    w.Int32(1); w.Int32(NodeId);
                    w.Int32(1); w.Int32(NodeId);
                }
            }
        }
    }

    private void CreateTopics(Reader r, Writer w)
    {
        var requests = new List<(string Name, int Partitions, short Replication)>();
        int count = r.Int32();
        for (int i = 0; i < count; i++)
        {
            string name = r.String()!;
            int partitions = r.Int32();
            short replication = r.Int16();
            // Replica assignments and topic configs are read past and dropped, so a created topic
            // never carries them, whereas Kafka applies both.
            for (int a = r.Int32(); a > 0; a--) { r.Int32(); r.Skip(4 * Math.Max(0, r.Int32())); }
            for (int c = r.Int32(); c > 0; c--) { r.String(); r.String(); }
            requests.Add((name, partitions, replication));
        }
        r.Int32(); // timeout
        bool validateOnly = r.Bool();
        w.Int32(requests.Count);
        lock (_lock)
        {
            foreach (var (name, partitions, replication) in requests)
            {
                (short code, string? message) = (0, null);
                if (name.Length == 0 || name.Length > 249 || name is "." or ".." || name.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-')))
                    (code, message) = (17, $"Topic name \"{name}\" is illegal, it contains a character other than ASCII alphanumerics, '.', '_' and '-'");
                else if (_topics.ContainsKey(name))
                    (code, message) = (36, $"Topic '{name}' already exists.");
                else if (partitions == 0 || partitions < -1)
                    (code, message) = (37, "Number of partitions must be larger than 0.");
                else if (replication == 0 || replication < -1)
                    (code, message) = (38, "Replication factor must be larger than 0.");
                else if (replication > 1)
                    (code, message) = (38, $"Replication factor: {replication} larger than available brokers: 1.");
                else if (!validateOnly)
                    _topics[name] = Enumerable.Range(0, partitions == -1 ? 1 : partitions).Select(_ => new PartitionLog()).ToList();
                w.String(name); w.Int16(code); w.String(message);
            }
        }
    }

    private void DeleteTopics(Reader r, Writer w)
    {
        var names = Enumerable.Range(0, r.Int32()).Select(_ => r.String()!).ToList();
        w.Int32(0);
        w.Int32(names.Count);
        lock (_lock)
        {
            foreach (var name in names)
            {
                w.String(name);
                w.Int16((short)(_topics.Remove(name) ? 0 : 3));
            }
        }
    }

    private bool Produce(Reader r, Writer w)
    {
        r.String(); // transactional id
        short acks = r.Int16();
        r.Int32(); // timeout
        var results = new List<(string Topic, List<(int Partition, short Error, long BaseOffset)> Partitions)>();
        for (int t = r.Int32(); t > 0; t--)
        {
            string topic = r.String()!;
            var partitions = new List<(int, short, long)>();
            for (int p = r.Int32(); p > 0; p--)
            {
                int partition = r.Int32();
                byte[] records = r.Bytes() ?? Array.Empty<byte>();
                var log = Log(topic, partition);
                partitions.Add(log == null ? (partition, (short)3, -1L) : (partition, (short)0, log.Append(records)));
            }
            results.Add((topic, partitions));
        }
        if (acks == 0) return false;
        w.Int32(results.Count);
        foreach (var (topic, partitions) in results)
        {
            w.String(topic);
            w.Int32(partitions.Count);
            foreach (var (partition, error, baseOffset) in partitions)
            {
                w.Int32(partition); w.Int16(error); w.Int64(baseOffset); w.Int64(-1); w.Int64(0);
            }
        }
        w.Int32(0);
        return true;
    }

    private void Fetch(Reader r, Writer w)
    {
        r.Int32(); // replica id
        int maxWaitMs = r.Int32();
        r.Int32(); r.Int32(); // min bytes, max bytes
        r.Int8(); // isolation level
        r.Int32(); r.Int32(); // session id, epoch
        var requests = new List<(string Topic, List<(int Partition, long Offset, int MaxBytes)> Partitions)>();
        for (int t = r.Int32(); t > 0; t--)
        {
            string topic = r.String()!;
            var partitions = new List<(int, long, int)>();
            for (int p = r.Int32(); p > 0; p--)
            {
                int partition = r.Int32();
                r.Int32(); // current leader epoch
                long offset = r.Int64();
                r.Int64(); // log start offset
                partitions.Add((partition, offset, r.Int32()));
            }
            requests.Add((topic, partitions));
        }

        // Long poll: wait up to max wait until any asked partition has data at the asked offset.
        var deadline = DateTime.UtcNow.AddMilliseconds(maxWaitMs);
        // Min bytes is ignored, so the wait ends once any asked partition holds one record past
        // its offset, as if min bytes were 1. The request's total max bytes is not applied either;
        // only each partition's own limit counts, in Read.
        while (DateTime.UtcNow < deadline && !requests.Any(t => t.Partitions.Any(p => Log(t.Topic, p.Partition)?.HighWatermark > p.Offset)))
            Thread.Sleep(10);

        w.Int32(0); w.Int16(0); w.Int32(0);
        w.Int32(requests.Count);
        foreach (var (topic, partitions) in requests)
        {
            w.String(topic);
            w.Int32(partitions.Count);
            foreach (var (partition, offset, maxBytes) in partitions)
            {
                var log = Log(topic, partition);
                w.Int32(partition);
                if (log == null)
                {
                    w.Int16(3); w.Int64(-1); w.Int64(-1); w.Int64(-1); w.Int32(-1); w.Bytes(null);
                    continue;
                }
                var (records, high) = log.Read(offset, maxBytes);
                w.Int16((short)(records == null ? 1 : 0));
                w.Int64(high); w.Int64(high); w.Int64(0);
                w.Int32(-1);
                w.Bytes(records);
            }
        }
    }

    private void ListOffsets(Reader r, Writer w)
    {
        r.Int32(); r.Int8(); // replica id, isolation level
        w.Int32(0);
        int topics = r.Int32();
        w.Int32(topics);
        for (int t = 0; t < topics; t++)
        {
            string topic = r.String()!;
            w.String(topic);
            int partitions = r.Int32();
            w.Int32(partitions);
            for (int p = 0; p < partitions; p++)
            {
                int partition = r.Int32();
                long timestamp = r.Int64();
                var log = Log(topic, partition);
                w.Int32(partition);
                if (log == null) { w.Int16(3); w.Int64(-1); w.Int64(-1); continue; }
                w.Int16(0);
                if (timestamp == -1) { w.Int64(-1); w.Int64(log.HighWatermark); }
                else if (timestamp == -2) { w.Int64(-1); w.Int64(0); }
                else
                {
                    var (offset, found) = log.OffsetForTime(timestamp);
                    w.Int64(found); w.Int64(offset);
                }
            }
        }
    }

    /// <summary>
    /// Nothing is ever committed here, so every partition asked gets offset -1 and no error,
    /// whereas Kafka returns the group's committed offsets.
    /// </summary>
    private static void OffsetFetch(Reader r, Writer w)
    {
        r.String(); // group
        int topics = r.Int32();
        w.Int32(Math.Max(topics, 0));
        for (int t = 0; t < topics; t++)
        {
            w.String(r.String());
            int partitions = r.Int32();
            w.Int32(partitions);
            for (int p = 0; p < partitions; p++)
            {
                w.Int32(r.Int32()); w.Int64(-1); w.String(""); w.Int16(0);
            }
        }
    }

    private void FindCoordinator(Writer w)
    {
        w.Int32(0); w.Int16(0); w.String(null);
        w.Int32(NodeId); w.String(Host); w.Int32(Port);
    }

    private PartitionLog? Log(string topic, int partition)
    {
        lock (_lock)
            return _topics.TryGetValue(topic, out var partitions) && partition >= 0 && partition < partitions.Count ? partitions[partition] : null;
    }

    /// <summary>
    /// One partition's record batches, each with its base offset patched in.
    /// </summary>
    private class PartitionLog
    {
        private readonly List<(long BaseOffset, int Count, byte[] Batch, long[] Timestamps)> _batches = new();

        public long HighWatermark { get { lock (_batches) return _batches.Count == 0 ? 0 : _batches[^1].BaseOffset + _batches[^1].Count; } }

        public long Append(byte[] records)
        {
            lock (_batches)
            {
                long first = HighWatermark;
                // Batches are split by their length field and stored without a CRC or magic check,
                // whereas a Kafka broker rejects a corrupt batch.
                for (int pos = 0; pos + 61 <= records.Length;)
                {
                    int length = BinaryPrimitives.ReadInt32BigEndian(records.AsSpan(pos + 8)) + 12;
                    var batch = records.AsSpan(pos, length).ToArray();
                    int count = BinaryPrimitives.ReadInt32BigEndian(batch.AsSpan(23)) + 1;
                    long next = HighWatermark;
                    BinaryPrimitives.WriteInt64BigEndian(batch, next);
                    _batches.Add((next, count, batch, RecordTimestamps(batch, count)));
                    pos += length;
                }
                return first;
            }
        }

        /// <summary>
        /// Batches from the one holding the offset on, at least one, up to maxBytes; null records
        /// mean the offset is out of range.
        /// </summary>
        public (byte[]? Records, long High) Read(long offset, int maxBytes)
        {
            lock (_batches)
            {
                long high = HighWatermark;
                if (offset < 0 || offset > high) return (null, high);
                using var output = new MemoryStream();
                foreach (var b in _batches.Where(b => b.BaseOffset + b.Count > offset))
                {
                    if (output.Length > 0 && output.Length + b.Batch.Length > maxBytes) break;
                    output.Write(b.Batch);
                }
                return (output.ToArray(), high);
            }
        }

        /// <summary>
        /// The first offset whose timestamp is at or after the one asked, with that timestamp;
        /// -1 for both when there is none.
        /// </summary>
        public (long Offset, long Timestamp) OffsetForTime(long timestamp)
        {
            lock (_batches)
            {
                foreach (var b in _batches)
                    for (int i = 0; i < b.Timestamps.Length; i++)
                        if (b.Timestamps[i] >= timestamp)
                            return (b.Timestamps.Length == b.Count ? b.BaseOffset + i : b.BaseOffset, b.Timestamps[i]);
                return (-1, -1);
            }
        }

        private static long[] RecordTimestamps(byte[] batch, int count)
        {
            long baseTimestamp = BinaryPrimitives.ReadInt64BigEndian(batch.AsSpan(27));
            long maxTimestamp = BinaryPrimitives.ReadInt64BigEndian(batch.AsSpan(35));
            int codec = BinaryPrimitives.ReadInt16BigEndian(batch.AsSpan(21)) & 7;
            byte[] records = batch[61..];
            if (codec == 1)
            {
                using var gzip = new GZipStream(new MemoryStream(records), CompressionMode.Decompress);
                using var plain = new MemoryStream();
                gzip.CopyTo(plain);
                records = plain.ToArray();
            }
            else if (codec != 0) return new[] { maxTimestamp };

            var r = new Reader(records);
            var result = new long[count];
            for (int i = 0; i < count; i++)
            {
                long length = r.Varint();
                int start = r.Position;
                r.Int8();
                result[i] = baseTimestamp + r.Varint();
                r.Skip((int)length - (r.Position - start));
            }
            return result;
        }
    }

    private class Reader
    {
        private readonly byte[] _data;
        public int Position { get; private set; }
        public Reader(byte[] data) => _data = data;

        public sbyte Int8() => (sbyte)_data[Position++];
        public bool Bool() => _data[Position++] != 0;
        public short Int16() { var v = BinaryPrimitives.ReadInt16BigEndian(_data.AsSpan(Position)); Position += 2; return v; }
        public int Int32() { var v = BinaryPrimitives.ReadInt32BigEndian(_data.AsSpan(Position)); Position += 4; return v; }
        public long Int64() { var v = BinaryPrimitives.ReadInt64BigEndian(_data.AsSpan(Position)); Position += 8; return v; }
        public void Skip(int count) => Position += count;

        public string? String()
        {
            short length = Int16();
            if (length < 0) return null;
            var s = Encoding.UTF8.GetString(_data, Position, length);
            Position += length;
            return s;
        }

        public byte[]? Bytes()
        {
            int length = Int32();
            if (length < 0) return null;
            var b = _data.AsSpan(Position, length).ToArray();
            Position += length;
            return b;
        }

        public ulong UVarint()
        {
            ulong value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = _data[Position++];
                value |= (ulong)(b & 0x7f) << shift;
                if (b < 0x80) return value;
            }
        }

        public long Varint() { ulong v = UVarint(); return (long)(v >> 1) ^ -(long)(v & 1); }

        public void SkipTags()
        {
            for (ulong n = UVarint(); n > 0; n--) { UVarint(); Skip((int)UVarint()); }
        }
    }

    private class Writer
    {
        private readonly MemoryStream _stream = new();
        private readonly byte[] _buffer = new byte[8];

        public byte[] ToArray() => _stream.ToArray();
        public void Bool(bool v) => _stream.WriteByte(v ? (byte)1 : (byte)0);
        public void Int16(short v) { BinaryPrimitives.WriteInt16BigEndian(_buffer, v); _stream.Write(_buffer, 0, 2); }
        public void Int32(int v) { BinaryPrimitives.WriteInt32BigEndian(_buffer, v); _stream.Write(_buffer, 0, 4); }
        public void Int64(long v) { BinaryPrimitives.WriteInt64BigEndian(_buffer, v); _stream.Write(_buffer, 0, 8); }

        public void String(string? s)
        {
            if (s == null) { Int16(-1); return; }
            var b = Encoding.UTF8.GetBytes(s);
            Int16((short)b.Length);
            _stream.Write(b);
        }

        public void Bytes(byte[]? b)
        {
            if (b == null) { Int32(-1); return; }
            Int32(b.Length);
            _stream.Write(b);
        }

        public void UVarint(ulong v)
        {
            while (v >= 0x80) { _stream.WriteByte((byte)(v | 0x80)); v >>= 7; }
            _stream.WriteByte((byte)v);
        }

        public void ArrayLength(int count, bool compact)
        {
            if (compact) UVarint((ulong)count + 1); else Int32(count);
        }
    }
}
