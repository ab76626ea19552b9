using System.IO;
using System.Text;

namespace JalvoRia.Tests
{
    // Builds RIFF/WAVE files for the tests: the fmt chunk, an optional chunk before the data, then
    // the data chunk, whose declared size may exceed the bytes present.
    internal static class Wav
    {
        public static byte[] Build(short format, short bits, byte[] data, string riff = "RIFF",
                                   byte[] before = null, int? declaredSize = null, bool withData = true, int rate = 4)
        {
            var fmt = new MemoryStream();
            var f = new BinaryWriter(fmt);
            const short channels = 1;
            f.Write(format);
            f.Write(channels);
            f.Write(rate);
            f.Write(rate * channels * bits / 8);
            f.Write((short)(channels * bits / 8));
            f.Write(bits);

            var chunks = new MemoryStream();
            var w = new BinaryWriter(chunks);
            w.Write(Encoding.ASCII.GetBytes("WAVE"));
            Chunk(w, "fmt ", fmt.ToArray(), null);
            if (before != null) Chunk(w, "LIST", before, null);
            if (withData) Chunk(w, "data", data, declaredSize);

            var file = new MemoryStream();
            var r = new BinaryWriter(file);
            r.Write(Encoding.ASCII.GetBytes(riff));
            r.Write((int)chunks.Length);
            r.Write(chunks.ToArray());
            return file.ToArray();
        }

        // A silent 16-bit clip of the given length at 8 kHz.
        public static byte[] Silence(float seconds) => Build(1, 16, new byte[(int)(seconds * 8000) * 2], rate: 8000);

        private static void Chunk(BinaryWriter w, string id, byte[] body, int? size)
        {
            w.Write(Encoding.ASCII.GetBytes(id));
            w.Write(size ?? body.Length);
            w.Write(body);
            if (body.Length % 2 == 1) w.Write((byte)0);
        }
    }
}
