// Stand-in for the Jotunn library, which can't be had here: the GUI manager's fonts and sprites, and
// PNG loading into a texture, which hands the decoding to the BigGustave package.
using BigGustave;
using UnityEngine;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new();
        public Font AveriaSerif { get; } = new() { name = "AveriaSerif" };
        public Font AveriaSerifBold { get; } = new() { name = "AveriaSerifBold" };
        public Sprite GetSprite(string name) => new() { name = name };
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>
        /// Fills the texture with the PNG's pixels, bottom row first as textures keep them.
        /// </summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            Png png = Png.Open(data);
            Color32[] pixels = new Color32[png.Width * png.Height];
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    Pixel p = png.GetPixel(x, png.Height - 1 - y);
                    pixels[y * png.Width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            texture.Reinitialize(png.Width, png.Height);
            texture.SetPixels32(pixels);
            return true;
        }
    }
}
