/* Stand-in for dxgi.dll on Linux, for capture-poc: there is no DXGI adapter here, so
   CreateDXGIFactory1 answers DXGI_ERROR_UNSUPPORTED and the WGC and DDA paths fail on their first attempt. */
#include <stdint.h>

int32_t CreateDXGIFactory1(const void *riid, void **factory) { (void)riid; *factory = 0; return (int32_t)0x887A0004; }
