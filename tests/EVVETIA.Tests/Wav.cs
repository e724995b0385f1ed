/*
 * Writes a PCM WAV file with a 44-byte header and returns the path it was given.
 */
using System.IO;

namespace EVVETIA.Tests
{
    static class Wav
    {
        // A short 8 kHz, 16-bit mono square wave.
        public static string Make(string path)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                int n = 800;
                // 36 covers the 4 format bytes, the 24-byte fmt chunk and the 8-byte data header,
                // plus 2 bytes per sample.
                w.Write(0x46464952); w.Write(36 + 2 * n); w.Write(0x45564157);
                w.Write(0x20746D66); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                w.Write(0x61746164); w.Write(2 * n);
                // The sign flips every 10 samples, giving 400 Hz.
                for (int i = 0; i < n; i++) w.Write((short)((i / 10) % 2 == 0 ? -1000 : 1000));
            }
            return path;
        }
    }
}
