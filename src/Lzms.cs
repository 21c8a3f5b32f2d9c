/*
 * Compresses byte arrays with the compressor and decompressor in cabinet.dll, and puts the
 * original length in front of the compressed bytes so Unpack knows how large a buffer to allocate.
 * It also flattens a directory tree into one length-prefixed byte array and reads that format back
 * into name and content pairs. Each call opens its own native handle and closes it in a finally
 * block, so no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// ضغط LZMS عبر واجهة الضغط في النظام، مع طول البيانات الأصلية في أول أربعة بايتات.
public static class Lzms
{
    /// <summary>
    /// Passed as the algorithm id to both CreateCompressor and CreateDecompressor, so packing and
    /// unpacking always agree on the format.
    /// </summary>
    const uint LZMS = 5;

    [DllImport("cabinet.dll", SetLastError=true)]
    static extern bool CreateCompressor(uint alg, IntPtr ar, out IntPtr h);
    [DllImport("cabinet.dll", SetLastError=true)]
    static extern bool Compress(IntPtr h, byte[] src, UIntPtr srcLen, byte[] dst, UIntPtr dstLen, out UIntPtr outLen);
    [DllImport("cabinet.dll")]
    static extern bool CloseCompressor(IntPtr h);
    [DllImport("cabinet.dll", SetLastError=true)]
    static extern bool CreateDecompressor(uint alg, IntPtr ar, out IntPtr h);
    [DllImport("cabinet.dll", SetLastError=true)]
    static extern bool Decompress(IntPtr h, byte[] src, UIntPtr srcLen, byte[] dst, UIntPtr dstLen, out UIntPtr outLen);
    [DllImport("cabinet.dll")]
    static extern bool CloseDecompressor(IntPtr h);

    public static byte[] Pack(byte[] data)
    {
        IntPtr h;
        if (!CreateCompressor(LZMS, IntPtr.Zero, out h)) throw new Exception("compressor " + Marshal.GetLastWin32Error());
        try
        {
            // The output buffer gets 64 KiB of headroom beyond the input, because data that does
            // not compress can come out larger than it went in.
            byte[] o = new byte[data.Length + 65536];
            UIntPtr len;
            if (!Compress(h, data, (UIntPtr)data.Length, o, (UIntPtr)o.Length, out len)) throw new Exception("compress " + Marshal.GetLastWin32Error());
            byte[] outp = new byte[(int)(uint)len + 4];
            // The header is the original length in BitConverter's machine byte order, followed by
            // exactly len compressed bytes. For example, 1000 bytes compressing to 300 gives a
            // 304-byte result.
            Buffer.BlockCopy(BitConverter.GetBytes(data.Length), 0, outp, 0, 4);
            Buffer.BlockCopy(o, 0, outp, 4, (int)(uint)len);
            return outp;
        }
        finally { CloseCompressor(h); }
    }

    public static byte[] Unpack(byte[] packed)
    {
        // Reads the four-byte header that Pack wrote, and treats everything after it as the
        // compressed body.
        int n = BitConverter.ToInt32(packed, 0);
        byte[] body = new byte[packed.Length - 4];
        Buffer.BlockCopy(packed, 4, body, 0, body.Length);
        IntPtr h;
        if (!CreateDecompressor(LZMS, IntPtr.Zero, out h)) throw new Exception("decompressor " + Marshal.GetLastWin32Error());
        try
        {
            // The buffer is sized exactly from the header, so the decompressed output must fit in
            // n bytes.
            byte[] o = new byte[n];
            UIntPtr len;
            if (!Decompress(h, body, (UIntPtr)body.Length, o, (UIntPtr)n, out len)) throw new Exception("decompress " + Marshal.GetLastWin32Error());
            return o;
        }
        finally { CloseDecompressor(h); }
    }

    // مجموعة ملفات: عدد ملفات + اسم نسبي + طول + بيانات.
    public static byte[] Bundle(string root)
    {
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        bw.Write(files.Length);
        foreach (var f in files)
        {
            // Names are stored relative to root, with leading backslashes trimmed. For example,
            // root C:\mod and file C:\mod\data\a.txt give data\a.txt.
            byte[] rel = Encoding.UTF8.GetBytes(f.Substring(root.Length).TrimStart('\\'));
            // Each record is a UInt16 name byte count, the UTF-8 name bytes, an Int32 content
            // length, then the content. All of it follows one leading Int32 file count.
            bw.Write((ushort)rel.Length); bw.Write(rel);
            byte[] b = File.ReadAllBytes(f); bw.Write(b.Length); bw.Write(b);
        }
        return ms.ToArray();
    }

    public static List<KeyValuePair<string, byte[]>> Unbundle(byte[] d)
    {
        var list = new List<KeyValuePair<string, byte[]>>();
        var br = new BinaryReader(new MemoryStream(d));
        // Reads the fields in the same order Bundle writes them, so the two methods must change
        // together.
        int count = br.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            string name = Encoding.UTF8.GetString(br.ReadBytes(br.ReadUInt16()));
            byte[] content = br.ReadBytes(br.ReadInt32());
            list.Add(new KeyValuePair<string, byte[]>(name, content));
        }
        return list;
    }
}
