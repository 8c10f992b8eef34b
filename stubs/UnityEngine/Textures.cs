// Stand-in for the Unity engine's textures and GPU copies, which these machines lack. Pixels are
// real: textures hold them, Blit resamples them, and a readback hands them over on the next frame.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal Color[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }

        // Samples at uv (0..1) with clamped edges, by point or bilinear filtering.
        internal Color Sample(float u, float v)
        {
            if (pixels == null) return Color.black;
            // Wrap modes are ignored: edges always clamp, even when wrapModeU or wrapModeV is
            // Repeat, unlike Unity, whose sampling follows the texture's wrap mode.
            float x = u * width - .5f, y = v * height - .5f;
            if (filterMode == FilterMode.Point) return Pixel((int)Math.Floor(x + .5f), (int)Math.Floor(y + .5f));
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(Pixel(x0, y0), Pixel(x0 + 1, y0), fx);
            Color top = Color.Lerp(Pixel(x0, y0 + 1), Pixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }
        Color Pixel(int x, int y) { return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white, black, normal;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
            name = "";
        }

        public TextureFormat format { get; private set; }
        public static Texture2D whiteTexture { get { return white ?? (white = Filled(Color.white)); } }
        public static Texture2D blackTexture { get { return black ?? (black = Filled(Color.black)); } }
        public static Texture2D normalTexture { get { return normal ?? (normal = Filled(new Color(.5f, .5f, 1f))); } }
        static Texture2D Filled(Color color)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            for (int i = 0; i < texture.pixels.Length; i++) texture.pixels[i] = color;
            return texture;
        }

        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) { Array.Copy(colors, pixels, pixels.Length); }
        public Color GetPixel(int x, int y) { return pixels[y * width + x]; }
        // Pixels take effect at once here, so Apply has nothing left to upload.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        readonly RenderTextureReadWrite readWrite;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.readWrite = readWrite;
            name = "";
        }

        public static RenderTexture active { get; set; }
        public bool sRGB { get { return readWrite != RenderTextureReadWrite.Linear; } }
        public bool Create()
        {
            if (pixels == null) pixels = new Color[width * height];
            return true;
        }
        public bool IsCreated() { return pixels != null; }
        public void Release() { pixels = null; }
        internal override void DestroyNow() { Release(); base.DestroyNow(); }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite)
        {
            var texture = new RenderTexture(width, height, depthBuffer, format, readWrite);
            texture.Create();
            return texture;
        }
        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics
    {
        /// <summary>Resamples the source's pixels into dest, filtered by the source's filter mode.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            dest.Create();
            RenderTexture.active = dest;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample((x + .5f) / dest.width, (y + .5f) / dest.height);
        }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true here, unlike Unity, where the answer depends on the platform and graphics
        /// device.
        /// </summary>
        public static bool supportsAsyncGPUReadback { get { return true; } }
    }
}

namespace UnityEngine.Rendering
{
    public static class AsyncGPUReadback
    {
        sealed class Pending
        {
            public int frame;
            public Texture source;
            public Action<AsyncGPUReadbackRequest> callback;
        }
        static readonly List<Pending> pending = new List<Pending>();

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat,
            Action<AsyncGPUReadbackRequest> callback)
        {
            // mipIndex and dstFormat are ignored, and the returned request never reports an error;
            // the callback runs only from Complete on a later frame, whereas Unity reads the
            // chosen mip and converts to the chosen format.
            pending.Add(new Pending { frame = Time.frameCount, source = src, callback = callback });
            return new AsyncGPUReadbackRequest(null, false);
        }

        // Hands each request of an earlier frame the texture's pixels, or an error once it is gone.
        internal static void Complete()
        {
            List<Pending> due = pending.FindAll(p => p.frame < Time.frameCount);
            pending.RemoveAll(due.Contains);
            foreach (Pending request in due)
            {
                Color[] pixels = request.source ? request.source.pixels : null;
                request.callback(new AsyncGPUReadbackRequest(pixels, true));
            }
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        readonly Color[] pixels;
        readonly bool finished;
        internal AsyncGPUReadbackRequest(Color[] pixels, bool done) { this.pixels = pixels; finished = done; }
        public bool hasError { get { return finished && pixels == null; } }
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            // Data always comes as Color32, whatever T or the requested format, so any T but
            // Color32 makes the cast throw; Unity instead returns the data in dstFormat,
            // reinterpreted as T.
            Color32[] data = Array.ConvertAll(pixels, c => (Color32)c);
            return new NativeArray<T>((T[])(object)data, Allocator.Temp);
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }

    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }
        public int Length { get { return items.Length; } }
        public T this[int index] { get { return items[index]; } }
    }
}
