/* Stand-in for EtcCompress.dll, the device SDK's native ETC texture library, which cannot be had here.
 * It exports the decorated entry points that 007_N3DSTextureTool's DllImports name; the ETC1 block
 * work is handed to Debian's android-libetc1. Blocks are stored row by row; RGBA8 blocks carry
 * 8 bytes of 4-bit alpha (pixel x*4+y in nibble order, low nibble first) before the ETC1 block. */
#include <string.h>
#include <etc1.h>

enum { ETC1_RGB8_NATIVE = 0x1011, ETC1_ALPHA_RGBA8_NATIVE = 0x1021, RGB8 = 0x2010, RGBA8 = 0x2020 };
typedef void (*progress_handler)(double);

const char *dmpETCAvailable(void) __asm__("\"?dmpETCAvailable$$YAPBDXZ\"");
const char *dmpETCToolVersion(void) __asm__("\"?dmpETCToolVersion$$YAPBDXZ\"");
int dmpETCLength(int width, int height, int levels, int dstFormat) __asm__("\"?dmpETCLength$$YAHHHHH$Z\"");
int dmpETCCompression(void **inpixels, int srcFormat, int width, int height, int levels, int quality, int perceptual,
	void *outpixels, int dstFormat, int *psize, int *plevels, progress_handler progression)
	__asm__("\"?dmpETCCompression$$YAHPAPAXHHHHHHPAXHPAH2P6AXN$Z$Z\"");
int dmpETCDeCompression(void *etcblocks, int srcFormat, int size, int width, int height, void **outpixels,
	int dstFormat, int levels, int *plevels) __asm__("\"?dmpETCDeCompression$$YAHPAXHHHHPAPAXHHPAH$Z\"");

const char *dmpETCAvailable(void) { return "ETC1_RGB8_NATIVE ETC1_ALPHA_RGBA8_NATIVE"; }
const char *dmpETCToolVersion(void) { return "1.0 (android-libetc1)"; }

static int blockBytes(int format)
{
	return format == ETC1_RGB8_NATIVE ? 8 : format == ETC1_ALPHA_RGBA8_NATIVE ? 16 : 0;
}

static int pixelBytes(int format)
{
	return format == RGB8 ? 3 : format == RGBA8 ? 4 : 0;
}

static int levelSize(int size, int level)
{
	size >>= level;
	return size > 0 ? size : 1;
}

/* The exported names can't be called from here (the assembler takes no quoted name after call). */
static int etcLength(int width, int height, int levels, int dstFormat)
{
	int length = 0;
	for (int level = 0; level < levels; level++)
		length += ((levelSize(width, level) + 3) / 4) * ((levelSize(height, level) + 3) / 4) * blockBytes(dstFormat);
	return length;
}

int dmpETCLength(int width, int height, int levels, int dstFormat) { return etcLength(width, height, levels, dstFormat); }

int dmpETCCompression(void **inpixels, int srcFormat, int width, int height, int levels, int quality, int perceptual,
	void *outpixels, int dstFormat, int *psize, int *plevels, progress_handler progression)
{
	const etc1_byte *src = *inpixels;
	etc1_byte *out = outpixels;
	int srcBytes = pixelBytes(srcFormat), outBytes = blockBytes(dstFormat);
	if (srcBytes == 0 || outBytes == 0 || width <= 0 || height <= 0 || levels <= 0)
		return 0;
	int rows = 0, done = 0;
	for (int level = 0; level < levels; level++)
		rows += (levelSize(height, level) + 3) / 4;
	for (int level = 0; level < levels; level++) {
		int w = levelSize(width, level), h = levelSize(height, level);
		for (int by = 0; by < h; by += 4, done++) {
			for (int bx = 0; bx < w; bx += 4) {
				etc1_byte rgb[ETC1_DECODED_BLOCK_SIZE];
				if (outBytes == 16)
					memset(out, 0, 8);
				/* Pixels past the edge repeat the last row and column, so partial blocks encode whole. */
				for (int y = 0; y < 4; y++)
					for (int x = 0; x < 4; x++) {
						int sx = (bx + x < w ? bx + x : w - 1) << level, sy = (by + y < h ? by + y : h - 1) << level;
						const etc1_byte *p = src + ((sy < height ? sy : height - 1) * width + (sx < width ? sx : width - 1)) * srcBytes;
						memcpy(rgb + (y * 4 + x) * 3, p, 3);
						if (outBytes == 16) {
							int alpha = srcBytes == 4 ? p[3] : 255, i = x * 4 + y;
							out[i / 2] |= ((alpha + 8) / 17) << (i % 2 * 4);
						}
					}
				etc1_encode_block(rgb, 0xFFFF, out + outBytes - 8);
				out += outBytes;
			}
			if (progression && done + 1 < rows)
				progression((double)(done + 1) / rows);
		}
	}
	if (progression)
		progression(1.0);
	*psize = (int)(out - (etc1_byte *)outpixels);
	*plevels = levels;
	return 1;
}

int dmpETCDeCompression(void *etcblocks, int srcFormat, int size, int width, int height, void **outpixels,
	int dstFormat, int levels, int *plevels)
{
	const etc1_byte *in = etcblocks;
	etc1_byte *dst = *outpixels;
	int inBytes = blockBytes(srcFormat), dstBytes = pixelBytes(dstFormat);
	if (inBytes == 0 || dstBytes == 0 || width <= 0 || height <= 0 || size < etcLength(width, height, 1, srcFormat))
		return 0;
	for (int by = 0; by < height; by += 4)
		for (int bx = 0; bx < width; bx += 4) {
			etc1_byte rgb[ETC1_DECODED_BLOCK_SIZE];
			etc1_decode_block(in + inBytes - 8, rgb);
			for (int y = 0; y < 4 && by + y < height; y++)
				for (int x = 0; x < 4 && bx + x < width; x++) {
					etc1_byte *p = dst + ((by + y) * width + bx + x) * dstBytes;
					int i = x * 4 + y;
					memcpy(p, rgb + (y * 4 + x) * 3, 3);
					if (dstBytes == 4)
						p[3] = inBytes == 16 ? ((in[i / 2] >> (i % 2 * 4)) & 15) * 17 : 255;
				}
			in += inBytes;
		}
	*plevels = 1;
	return 1;
}
