/* Stand-in for Windows' cabinet.dll (Compression API), for Linux: the six calls that src/Lzms.cs makes,
   LZMS (algorithm 5) only, with the compression itself done by wimlib. Built as libcabinet.so. */
#include <stddef.h>
#include <wimlib.h>

typedef int BOOL;
static int handle;

static BOOL Create(unsigned alg, void **h) { *h = alg == 5 ? &handle : NULL; return *h != NULL; }
BOOL CreateCompressor(unsigned alg, void *routines, void **h) { return Create(alg, h); }
BOOL CreateDecompressor(unsigned alg, void *routines, void **h) { return Create(alg, h); }
BOOL CloseCompressor(void *h) { return 1; }
BOOL CloseDecompressor(void *h) { return 1; }

BOOL Compress(void *h, const void *src, size_t srcLen, void *dst, size_t dstLen, size_t *outLen)
{
	struct wimlib_compressor *c;
	*outLen = 0;
	if (wimlib_create_compressor(WIMLIB_COMPRESSION_TYPE_LZMS, srcLen, 0, &c)) return 0;
	*outLen = wimlib_compress(src, srcLen, dst, dstLen, c);
	wimlib_free_compressor(c);
	return *outLen != 0;
}

BOOL Decompress(void *h, const void *src, size_t srcLen, void *dst, size_t dstLen, size_t *outLen)
{
	struct wimlib_decompressor *d;
	int r;
	*outLen = 0;
	if (wimlib_create_decompressor(WIMLIB_COMPRESSION_TYPE_LZMS, dstLen, &d)) return 0;
	r = wimlib_decompress(src, srcLen, dst, dstLen, d);
	wimlib_free_decompressor(d);
	if (r) return 0;
	*outLen = dstLen;
	return 1;
}
