// Stand-in for Windows' media session service, off Windows: the stream types that read a session's
// thumbnail (Windows.Storage.Streams), over the image file that the sessions file names. Only the
// members that Program.cs calls are here.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Storage.Streams;

public sealed class RandomAccessStreamReference
{
    readonly string path;

    internal RandomAccessStreamReference(string path) => this.path = path;

    public Task<RandomAccessStream> OpenReadAsync() => Task.FromResult(new RandomAccessStream(File.OpenRead(path)));
}

public sealed class RandomAccessStream : IDisposable
{
    internal readonly Stream Stream;

    internal RandomAccessStream(Stream stream) => Stream = stream;

    public ulong Size => (ulong)Stream.Length;

    public void Dispose() => Stream.Dispose();
}

public sealed class DataReader
{
    RandomAccessStream? stream;
    byte[] buffer = [];
    int read;

    public DataReader(RandomAccessStream stream) => this.stream = stream;

    public async Task<uint> LoadAsync(uint count)
    {
        buffer = new byte[count];
        read = 0;
        var loaded = await stream!.Stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false);
        Array.Resize(ref buffer, loaded);
        return (uint)loaded;
    }

    public void ReadBytes(byte[] value)
    {
        Array.Copy(buffer, read, value, 0, value.Length);
        read += value.Length;
    }

    public RandomAccessStream? DetachStream()
    {
        var detached = stream;
        stream = null;
        return detached;
    }
}
