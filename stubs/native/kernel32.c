/* Stand-in for the Windows event calls of kernel32 that InterruptEventPoller makes: CreateEvent,
 * SetEvent, CloseHandle and WaitForSingleObject, on pthreads. Event names are not shared. As the end
 * of the process ends every wait on Windows, a wait ends when the Mono runtime that loaded this
 * library shuts down, so that the runtime can end the waiting thread. */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu
/* A wait looks at the runtime's state every this many milliseconds. */
#define SLICE 100u

typedef struct
{
  pthread_mutex_t lock;
  pthread_cond_t changed;
  int manualReset;
  int signalled;
} Event;

/* True once the runtime is shutting down. */
static int RuntimeEnding(void)
{
  int (*shuttingDown)(void) = (int (*)(void))dlsym(RTLD_DEFAULT, "mono_runtime_is_shutting_down");
  return shuttingDown != NULL && shuttingDown();
}

void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
  Event *event = calloc(1, sizeof(Event));
  if (event == NULL)
  {
    return NULL;
  }
  pthread_mutex_init(&event->lock, NULL);
  pthread_cond_init(&event->changed, NULL);
  event->manualReset = manualReset;
  event->signalled = initialState;
  return event;
}

intptr_t SetEvent(void *handle)
{
  Event *event = handle;
  pthread_mutex_lock(&event->lock);
  event->signalled = 1;
  pthread_cond_broadcast(&event->changed);
  pthread_mutex_unlock(&event->lock);
  return 1;
}

int CloseHandle(void *handle)
{
  Event *event = handle;
  pthread_cond_destroy(&event->changed);
  pthread_mutex_destroy(&event->lock);
  free(event);
  return 1;
}

/* 0 once the event is signalled (an auto-reset event is reset then), 0x102 when the milliseconds
 * pass first (INFINITE waits for ever), 0xFFFFFFFF when the runtime shuts down. */
uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
  Event *event = handle;
  uint32_t waited = 0;
  uint32_t RV;
  pthread_mutex_lock(&event->lock);
  while (!event->signalled && (milliseconds == INFINITE || waited < milliseconds) && !RuntimeEnding())
  {
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_nsec += SLICE * 1000000L;
    if (until.tv_nsec >= 1000000000L)
    {
      until.tv_sec++;
      until.tv_nsec -= 1000000000L;
    }
    pthread_cond_timedwait(&event->changed, &event->lock, &until);
    waited += SLICE;
  }
  RV = event->signalled ? WAIT_OBJECT_0 : (RuntimeEnding() ? WAIT_FAILED : WAIT_TIMEOUT);
  if (event->signalled && !event->manualReset)
  {
    event->signalled = 0;
  }
  pthread_mutex_unlock(&event->lock);
  return RV;
}
