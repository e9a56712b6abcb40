// Stand-in for Unity's UnityEngine.ImageConversionModule: LoadImage reads a PNG's header and
// sizes the texture to it; bytes that are not a PNG are refused.
namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < Signature.Length; i++)
                if (data[i] != Signature[i]) return false;
            // The first chunk must be IHDR, whose data starts with the big-endian width and height.
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (width <= 0 || height <= 0) return false;
            return tex.Reinitialize(width, height);
        }
    }
}
