using System;
using System.Runtime.InteropServices;
using BepInEx;
using UnityEngine;

namespace NomadModManager
{
    // Decodes WebP mod thumbnails, which Unity's own image loading doesn't
    // read, through libwebp. Loaded from the "native" folder.
    static class WebP
    {
        // Loaded with LOAD_WITH_ALTERED_SEARCH_PATH so the DLL's own folder is
        // searched for the DLL's own dependencies - Mono's DllImport("libwebp")
        // would ignore that folder entirely and never find the file.
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        private const uint LoadWithAlteredSearchPath = 0x8;

        static bool _tried;
        static DecodeRgba _decode;
        static FreeFn _free;

        static bool Load()
        {
            // The load is tried once per run; after a failure thumbnails stay off until restart.
            if (_tried) return _decode != null;
            _tried = true;
            try
            {
                string folder = System.IO.Path.Combine(Pending.Dir(Paths.GameRootPath), "native");
                string dll = System.IO.Path.Combine(folder, "libwebp.dll");
                // Files to be put in place when the game last wasn't running
                // (a loaded DLL can't be overwritten): swap them in now,
                // while nothing has locked libwebp yet.
                try
                {
                    if (System.IO.Directory.Exists(folder))
                        foreach (var pending in System.IO.Directory.GetFiles(folder, "*.nmm-new"))
                        {
                            // Pending files replace their target before libwebp is loaded, since a
                            // loaded DLL stays locked until the game exits.
                            var target = pending.Substring(0, pending.Length - ".nmm-new".Length);
                            if (System.IO.File.Exists(target)) System.IO.File.Delete(target);
                            System.IO.File.Move(pending, target);
                        }
                }
                catch (Exception e) { ModManagerPlugin.Log.LogWarning("Thumbnails: couldn't finish the libwebp update: " + e.Message); }
                if (!System.IO.File.Exists(dll))
                {
                    ModManagerPlugin.Log.LogWarning("Thumbnails: libwebp.dll is missing from " + folder);
                    return false;
                }
                // Uses the DLL's own folder when looking for its dependencies.
                var handle = LoadLibraryExW(dll, IntPtr.Zero, LoadWithAlteredSearchPath);
                if (handle == IntPtr.Zero)
                {
                    ModManagerPlugin.Log.LogWarning("Thumbnails: couldn't load libwebp (error " +
                        Marshal.GetLastWin32Error() + ")");
                    return false;
                }
                var addrDecode = GetProcAddress(handle, "WebPDecodeRGBA");
                var addrFree = GetProcAddress(handle, "WebPFree");
                // Both exports are needed: the pixels returned by decode must be released through
                // the library's own free.
                if (addrDecode == IntPtr.Zero || addrFree == IntPtr.Zero) return false;
                _decode = (DecodeRgba)Marshal.GetDelegateForFunctionPointer(addrDecode, typeof(DecodeRgba));
                _free = (FreeFn)Marshal.GetDelegateForFunctionPointer(addrFree, typeof(FreeFn));
                return true;
            }
            catch (Exception e) { ModManagerPlugin.Log.LogWarning("Thumbnails: " + e.Message); _decode = null; return false; }
        }

        /// <summary>True when the bytes are a WebP container.</summary>
        public static bool IsWebP(byte[] d)
        {
            // Checks the RIFF header and the WEBP tag at offset 8; 12 bytes or fewer can't hold
            // both.
            return d != null && d.Length > 12 && d[0] == 0x52 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x46 &&
                   d[8] == 0x57 && d[9] == 0x45 && d[10] == 0x42 && d[11] == 0x50;
        }

        /// <summary>
        /// The WebP image as an uncompressed Texture2D,
        /// or null when the file can't be decoded.
        /// </summary>
        public static Texture2D Decode(byte[] data)
        {
            if (!Load()) return null;
            // Pinned so the garbage collector can't move the array while native code reads it.
            var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            IntPtr pixels = IntPtr.Zero;
            try
            {
                pixels = _decode(pin.AddrOfPinnedObject(), (UIntPtr)(ulong)data.Length,
                    out int width, out int height);
                // Sizes are capped at 8192 per side, which bounds the managed copy to 8192 × 8192
                // × 4 bytes, 256 MiB.
                if (pixels == IntPtr.Zero || width <= 0 || height <= 0 || width > 8192 || height > 8192)
                    return null;
                // libwebp returns rows top-down; Unity textures map the
                // bottom row first, so the copy flips them.
                int stride = width * 4;
                var flipped = new byte[stride * height];
                for (int row = 0; row < height; row++)
                    Marshal.Copy(new IntPtr(pixels.ToInt64() + (long)row * stride), flipped,
                        (height - 1 - row) * stride, stride);
                var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
                tex.LoadRawTextureData(flipped);
                // Makes the texture non-readable, which frees the CPU copy once it's on the GPU.
                tex.Apply(false, true);
                return tex;
            }
            catch (Exception e)
            {
                ModManagerPlugin.Log.LogWarning("Thumbnail decode failed: " + e.Message);
                return null;
            }
            finally
            {
                // Native memory is freed on every path, including the null returns, and the pin is
                // always released.
                if (pixels != IntPtr.Zero)
                {
                    try { _free(pixels); } catch { }
                }
                pin.Free();
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr DecodeRgba(IntPtr data, UIntPtr size, out int width, out int height);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void FreeFn(IntPtr ptr);
    }
}
