/*
 * Stand-in for kernel32.dll on Linux (built as libkernel32.so beside CollectorHub.exe): the job
 * object calls that Native binds. The job is only a handle number here: Mono's process handles
 * name no Linux process, so nothing is killed when it closes, and the controller's own stop ends
 * each browser instead.
 */
#include <stdint.h>

static intptr_t last_handle;

intptr_t CreateJobObjectW(void *attributes, const uint16_t *name) { (void)attributes; (void)name; return ++last_handle; }

int SetInformationJobObject(intptr_t job, int info_class, void *info, unsigned length) { (void)info_class; (void)info; (void)length; return job != 0; }

int AssignProcessToJobObject(intptr_t job, intptr_t process) { return job != 0 && process != 0; }

int CloseHandle(intptr_t handle) { return handle != 0; }
