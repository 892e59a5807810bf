/*
 * A command-line tool that converts raw pixel data to and from compressed texture blocks through
 * functions imported from a native library, EtcCompress.dll. Main checks the six arguments and
 * prints the library's version and format strings. It then reads the input file as raw bytes with
 * no image decoding. It moves the data through unmanaged buffers into the library's compress or
 * decompress call, and writes the result to the output file as raw bytes. Unmanaged buffers are
 * freed on the success path and on library failure alike.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace N3DSTextureTool
{
    /// <summary>
    /// Cdecl here matches the calling convention the native compressor uses when it invokes the
    /// progress callback it receives.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProgressHandlerDelegate([In, MarshalAs(UnmanagedType.R8)]double progressRatio);

    /// <summary>
    /// Imports of the native library's entry points by their exported symbol names, plus the format
    /// codes that Main passes to them.
    /// </summary>
    class EtcCompression
    {
        /// <summary>
        /// Returns a pointer to an ANSI string, which printLibraryDiagnostics reads with
        /// Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport("EtcCompress.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?dmpETCAvailable@@YAPBDXZ")]
        public static extern IntPtr dmpETCAvailable();

        [DllImport("EtcCompress.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?dmpETCToolVersion@@YAPBDXZ")]
        public static extern IntPtr dmpETCToolVersion();

        /// <summary>
        /// Gives the byte size of the compressed output, which Main uses to size the unmanaged
        /// buffer before compressing.
        /// </summary>
        [DllImport("EtcCompress.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?dmpETCLength@@YAHHHHH@Z")]
        public static extern int dmpETCLength(int width, int height, int levels, int dstFormat);

        /// <summary>
        /// The caller allocates outpixels. The library writes the used size and level count back
        /// through psize and plevels, and reports progress through the delegate.
        /// </summary>
        [DllImport("EtcCompress.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?dmpETCCompression@@YAHPAPAXHHHHHHPAXHPAH2P6AXN@Z@Z")]
        public static extern int dmpETCCompression([In] ref byte[] inpixels, int srcFormat, int width, int height, int levels, int quality, int perceptual, IntPtr outpixels, int dstFormat, ref int psize, ref int plevels, ProgressHandlerDelegate progression);

        /// <summary>
        /// Returns nonzero on success. Main supplies an output buffer of width*height*4 bytes
        /// through outpixels.
        /// </summary>
        [DllImport("EtcCompress.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?dmpETCDeCompression@@YAHPAXHHHHPAPAXHHPAH@Z")]
        public static extern int dmpETCDeCompression(IntPtr etcblocks, int srcFormat, int size, int width, int height, ref IntPtr outpixels, int dstFormat, int levels, ref int plevels);

        /// <summary>
        /// Main selects the first two codes from the command-line format argument and uses
        /// formatRGBA8 for the uncompressed side of both operations.
        /// </summary>
        public static int formatETC1RGB8Native = 0x1011;
        public static int formatETC1AlphaRGBA8Native = 0x1021;
        public static int formatRGB8 = 0x2010;
        public static int formatRGBA8 = 0x2020;
    }
    class Program
    {
        [DllImport("kernel32.dll", CharSet=CharSet.None, ExactSpelling=false)]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

        /// <summary>
        /// Prints a dot per callback without a newline, and ends the line once the ratio reaches
        /// 1.0.
        /// </summary>
        public static void progressHandler(double progressRatio)
        {
            if (progressRatio < 1.0)
            {
                Console.Write(".");
            }
            else
            {
                Console.WriteLine(".");
            }
        }

        public static void printUsage()
        {
            String appName = Assembly.GetExecutingAssembly().GetName().Name;

            Console.WriteLine("Usage: ");
            Console.WriteLine(appName + " <compress|decompress> <RGB8|RGBA8> <input-file> <width> <height> <output-file>");
        }

        public static void printLibraryDiagnostics()
        {
            IntPtr version = EtcCompression.dmpETCToolVersion();
            String toolVersion = Marshal.PtrToStringAnsi(version);
            Console.WriteLine("Using EtcCompression tool v" + toolVersion);

            IntPtr availableFormats = EtcCompression.dmpETCAvailable();
            String availableEtcFormats = Marshal.PtrToStringAnsi(availableFormats);
            Console.WriteLine("Available Formats: " + availableEtcFormats);
        }

        /// <summary>
        /// Maps the command-line format name to a compressed format code. Any other string yields
        /// -1.
        /// </summary>
        public static int etcPixelFormatForArgument(string cliArg)
        {
            if (cliArg == "RGBA8")
            {
                return EtcCompression.formatETC1AlphaRGBA8Native;
            }
            else if (cliArg == "RGB8")
            {
                return EtcCompression.formatETC1RGB8Native;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Maps the two supported GDI+ pixel layouts to the native uncompressed codes, with -1 for
        /// anything else.
        /// </summary>
        public static int nativePixelFormatForPixelFormat(PixelFormat format)
        {
            if (format == PixelFormat.Format32bppArgb)
            {
                return EtcCompression.formatRGBA8;
            }
            else if(format == PixelFormat.Format24bppRgb)
            {
                return EtcCompression.formatRGB8;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Locks the bitmap as 32bpp ARGB, copies every row including stride padding, then unlocks
        /// it so the bitmap can be used again.
        /// </summary>
        public static byte[] bytesForBitmap(ref Bitmap bitmap)
        {
            BitmapData bmpData = generateBitmapDataFromBitmap(bitmap);
            // For example, a 10x4 image locked at 4 bytes per pixel has a stride of 40, giving 160
            // bytes.
            int length = bmpData.Stride * bmpData.Height;
            byte[] rawData = new byte[length];
            Marshal.Copy(bmpData.Scan0, rawData, 0, bmpData.Stride * bmpData.Height);
            bitmap.UnlockBits(bmpData);
            return rawData;
        }

        /// <summary>
        /// rawData must point to at least size*4 writable bytes, and the conversion rewrites them
        /// in place.
        /// </summary>
        public static unsafe void argbToRGBA(IntPtr rawData, int size)
        {
            // Argh. In place byte swapping sucks. http://stackoverflow.com/questions/15469747/bitmapdata-swapping-rgb-bgr-alters-scan-zero-address
            for (int i = 0; i < size; ++i) {
                // Each step of i advances 4 bytes, one 32-bit pixel, so size is a pixel count and
                // not a byte count. Each value 0xAARRGGBB becomes 0xRRGGBBAA: shifting left by 8
                // gives 0xRRGGBB00, and the top byte moved to the bottom gives 0x000000AA.
                uint* imgData = (uint*)(((int*)rawData.ToPointer()) + i);

                //A R G B
                uint argb = *imgData;
                //R G B A
                uint rgba = (argb << 8) | (argb >> 24);
                *imgData = rgba;
            }
        }

        /// <summary>
        /// Returns the data still locked, so the caller must call UnlockBits, as bytesForBitmap
        /// does.
        /// </summary>
        private static BitmapData generateBitmapDataFromBitmap(Bitmap bitmap)
        {
            BitmapData
                bmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            return bmpData;
        }

        private static BitmapData generateBitmapDataFromPath(String path)
        {
            // The loaded image is copied into a new Bitmap, then cloned as 32bpp ARGB so its
            // layout matches the format requested from LockBits.
            Bitmap original = new Bitmap(Bitmap.FromFile(path) as Bitmap);
            Bitmap bitmap = original.Clone(new System.Drawing.Rectangle(0, 0, original.Width, original.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            BitmapData
                bmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            return bmpData;
        }

        static int Main(string[] args)
        {
            // Exit code 1 means a wrong argument count. Exit code 2 means an unknown operation.
            // Exit code 3 means the library failed, and no output is written.
            if (args.Count() != 6)
            {
                printUsage();
                // Environment.Exit ends the process here, so the args[0] to args[5] lookups below
                // never run with too few arguments.
                Environment.Exit(1);
            }

            printLibraryDiagnostics();

            String operation = args[0];
            String argpixelFormat = args[1];

            if (operation == "compress")
            {
                int ret = -1;

                // The input is taken as already-raw pixels and passed to the library as RGBA8, so
                // it should hold width*height four-byte pixels.
                byte[] pixels = File.ReadAllBytes(args[2]);
                int nativeDestinationFormat = etcPixelFormatForArgument(argpixelFormat);
                int width = Convert.ToInt32(args[3]);
                int height = Convert.ToInt32(args[4]);
                // Compression always produces a single level.
                int levels = 1;

                int etcLength = EtcCompression.dmpETCLength(width, height, levels, nativeDestinationFormat);
                Console.WriteLine(args[2] + " should compress to " + etcLength + " bytes.");
                // The buffer is unmanaged because the library writes into it through a raw
                // pointer.
                IntPtr allocPtr = Marshal.AllocHGlobal(etcLength);
                int outSize = -1;
                int outLevels = -1;
                // Holding the delegate in a local keeps it referenced while the native call may
                // still invoke it.
                ProgressHandlerDelegate handler = new ProgressHandlerDelegate(progressHandler);
                ret = EtcCompression.dmpETCCompression(ref pixels, EtcCompression.formatRGBA8, width, height, levels, 0, 1, allocPtr, nativeDestinationFormat, ref outSize, ref outLevels, handler);
                // The library signals success with a nonzero return and failure with zero.
                Console.WriteLine("compress function returned " + ret + (ret != 0 ? ", success":", failure"));
                if (ret == 0)
                {
                    Marshal.FreeHGlobal(allocPtr);
                    return 3;
                }

                // Only outSize bytes, the size the library reported, are copied out and written.
                byte[] destinationBuffer = new byte[outSize];
                Marshal.Copy(allocPtr, destinationBuffer, 0, outSize);
                File.WriteAllBytes(args[5], destinationBuffer);
                Console.WriteLine("wrote " + args[5] + ", " + outSize + " bytes.");
                Marshal.FreeHGlobal(allocPtr);
            }
            else if (operation == "decompress")
            {
                int ret = -1;

                byte[] pixels = File.ReadAllBytes(args[2]);
                // The library reads blocks from a raw pointer, so the file bytes are first copied
                // into unmanaged memory.
                IntPtr blocksPtr = Marshal.AllocHGlobal(pixels.Length);
                Marshal.Copy(pixels, 0, blocksPtr, pixels.Length);

                int nativeSourceFormat = etcPixelFormatForArgument(argpixelFormat);
                int width = Convert.ToInt32(args[3]);
                int height = Convert.ToInt32(args[4]);

                // RGBA8 uses four bytes per pixel, so a 64x32 texture needs 8192 bytes.
                IntPtr outPixels = Marshal.AllocHGlobal(width*height*4);
                int outLevels = -1;

                ret = EtcCompression.dmpETCDeCompression(blocksPtr, nativeSourceFormat, pixels.Length, width, height, ref outPixels, EtcCompression.formatRGBA8, 1, ref outLevels);
                Console.WriteLine("decompress function returned " + ret + (ret != 0 ? ", success" : ", failure"));
                if (ret == 0)
                {
                    Marshal.FreeHGlobal(blocksPtr);
                    Marshal.FreeHGlobal(outPixels);
                    return 3;
                }

                // The output file is headerless RGBA8, with rows stored one after another.
                byte[] destinationBuffer = new byte[width * height * 4];
                Marshal.Copy(outPixels, destinationBuffer, 0, width * height * 4);
                File.WriteAllBytes(args[5], destinationBuffer);
                Marshal.FreeHGlobal(blocksPtr);
                Marshal.FreeHGlobal(outPixels);

            }
            else
            {
                printUsage();
                Environment.Exit(2);
            }

            // Both successful operations reach this point and report exit code 0.
            return 0;
        }
    }
}
