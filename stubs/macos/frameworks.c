/* Stand-in for the macOS frameworks the desktop's permission probe loads by path on Linux
 * (CoreGraphics, ApplicationServices, CoreFoundation; 040 MacSystemPermissions). A Linux desktop
 * session puts no privacy gate on screen capture or input, so both permissions read as granted and
 * a request grants at once. install.sh builds this into one library and puts it at each path. */
#include <stdbool.h>

bool CGPreflightScreenCaptureAccess(void) { return true; }
bool CGRequestScreenCaptureAccess(void) { return true; }
bool AXIsProcessTrusted(void) { return true; }
bool AXIsProcessTrustedWithOptions(void *options) { (void)options; return true; }
void *CFDictionaryCreate(void *allocator, void **keys, void **values, long count, void *keyCallBacks, void *valueCallBacks)
{
    (void)allocator; (void)keys; (void)values; (void)count; (void)keyCallBacks; (void)valueCallBacks;
    return 0;
}
void CFRelease(void *cf) { (void)cf; }
