/*
 * Decodes an in-memory RIFF/WAVE file into a Unity AudioClip. It walks the chunks to read the fmt
 * fields and locate the data chunk, then converts each sample of the supported encodings to a
 * float near -1..1. The interleaved samples go to AudioClip.Create and SetData, and malformed or
 * unsupported input throws rather than returning null.
 */
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace JalvoRia
{
    internal static class WavLoader
    {
        public static AudioClip Load(string clipName, byte[] bytes)
        {
            // 44 bytes is the smallest canonical header: a 12-byte RIFF header, a 24-byte fmt
            // chunk and an 8-byte data chunk header.
            if (bytes == null || bytes.Length < 44)
                throw new InvalidDataException("WAV too short.");
            if (!Matches(bytes, 0, "RIFF") || !Matches(bytes, 8, "WAVE"))
                throw new InvalidDataException("Invalid RIFF/WAVE header.");

            int channels = 0;
            int sampleRate = 0;
            int bits = 0;
            int format = 0;
            int dataStart = -1;
            int dataLength = 0;

            // Chunks begin after the 12 bytes holding "RIFF", the file size and "WAVE".
            int pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                string chunk = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
                int size = BitConverter.ToInt32(bytes, pos + 4);
                int body = pos + 8;
                // A size whose top bit is set reads as negative and stops the walk, so the
                // validity check below throws.
                if (size < 0) break;
                // Inside fmt, format sits at offset 0, channels at 2, sample rate at 4 and bits
                // per sample at 14.
                if (chunk == "fmt " && body + 16 <= bytes.Length)
                {
                    format = BitConverter.ToInt16(bytes, body);
                    channels = BitConverter.ToInt16(bytes, body + 2);
                    sampleRate = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToInt16(bytes, body + 14);
                }
                else if (chunk == "data")
                {
                    dataStart = body;
                    // Clamps a data size that claims more bytes than the buffer holds, so a
                    // truncated file still decodes what is present.
                    dataLength = Math.Min(size, bytes.Length - body);
                    break;
                }
                // Chunk bodies are padded to an even length, so a 13-byte chunk advances 8 + 13 +
                // 1 = 22 bytes.
                pos = body + size + (size % 2);
            }

            if (channels <= 0 || sampleRate <= 0 || bits <= 0 || dataStart < 0 || dataLength <= 0)
                throw new InvalidDataException("WAV without a valid fmt/data chunk.");

            int bytesPerSample = bits / 8;
            if (bytesPerSample <= 0) throw new InvalidDataException($"Unsupported bits per sample: {bits}.");
            // For example, 16-bit stereo uses 4 bytes per frame, so 1000 data bytes give 250
            // frames and 500 samples; leftover bytes are dropped.
            int sampleFrames = dataLength / (bytesPerSample * channels);
            if (sampleFrames <= 0) throw new InvalidDataException("WAV without samples.");

            float[] samples = new float[sampleFrames * channels];
            int i, j;
            if (format == 3 && bits == 32) // IEEE float
            {
                for (i = 0; i < samples.Length; i++)
                    samples[i] = BitConverter.ToSingle(bytes, dataStart + i * 4);
            }
            else if (format == 1 && bits == 16) // PCM int16
            {
                for (i = 0; i < samples.Length; i++)
                    samples[i] = BitConverter.ToInt16(bytes, dataStart + i * 2) / 32768f;
            }
            else if (format == 1 && bits == 24) // PCM int24 (little-endian)
            {
                for (i = 0; i < samples.Length; i++)
                {
                    j = dataStart + i * 3;
                    // Shifting the three bytes into the top 24 bits sign-extends the value, and
                    // dividing by 2^31 scales it to -1..1.
                    int v = (bytes[j] << 8) | (bytes[j + 1] << 16) | (bytes[j + 2] << 24);
                    samples[i] = v / 2147483648f;
                }
            }
            else if (format == 1 && bits == 32) // PCM int32
            {
                for (i = 0; i < samples.Length; i++)
                    samples[i] = BitConverter.ToInt32(bytes, dataStart + i * 4) / 2147483648f;
            }
            else if (format == 1 && bits == 8) // PCM uint8
            {
                // 8-bit PCM is unsigned with 128 as silence, so 0 maps to -1 and 255 to about
                // 0.99.
                for (i = 0; i < samples.Length; i++)
                    samples[i] = (bytes[dataStart + i] - 128) / 128f;
            }
            else
            {
                throw new InvalidDataException($"Unsupported WAV format (format={format}, bits={bits}).");
            }

            // The length is given in frames, not samples, and with stream false the whole buffer
            // is stored in the clip.
            AudioClip clip = AudioClip.Create(clipName, sampleFrames, channels, sampleRate, stream: false);
            if (!clip.SetData(samples, 0))
                throw new InvalidOperationException("AudioClip.SetData returned false.");
            return clip;
        }

        private static bool Matches(byte[] bytes, int offset, string ascii)
        {
            if (offset + ascii.Length > bytes.Length) return false;
            for (int i = 0; i < ascii.Length; i++)
                if (bytes[offset + i] != ascii[i]) return false;
            return true;
        }
    }
}
