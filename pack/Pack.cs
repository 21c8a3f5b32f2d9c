using System.IO;

// يحزم مجلد الملفات في payload.lzms: Pack <المجلد/> <الملف الناتج>
static class Pack
{
    /// <summary>
    /// The folder is bundled before packing, so one compressed stream holds every file.
    /// </summary>
    static void Main(string[] a) { File.WriteAllBytes(a[1], Lzms.Pack(Lzms.Bundle(a[0]))); }
}
