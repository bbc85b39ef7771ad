/* Stand-in for kernel32.dll on Linux, for capture-poc: GetCurrentThreadId (the Linux thread id, the
   same one the user32 stand-in's message queue uses). */
#include <stdint.h>
#include <sys/syscall.h>
#include <unistd.h>

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
