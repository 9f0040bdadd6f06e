/*
 * Stand-in for the native runtime zendara_mt.dll, which can't be had here.
 *
 * One local node with its own in-memory server: masters, proxies, subscriptions
 * and saved states live in this process, clients are its child processes, and
 * the protocols open real sockets and serial devices. Each DX_ function does
 * what the library's C# callers need of it, computed from what they pass, and
 * nothing more. The structs below follow the C# Native structs, which are the
 * contract. The library's build compiles this file with gcc into
 * zendara_mt.dll.so.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

extern char **environ;

/* Definitions.Objects, Definitions.ProcessManagement, Definitions.Quit and Definitions.Protocols */
enum { e_unsaved = 0 };
enum { e_methodSuccess = 0, e_methodTimeout = 1, e_methodDenied = 2, e_methodUndelivered = 3 };
enum { e_clientStartSuccess = 0, e_clientNotFound = 2, e_duplicateClient = 4 };
enum { e_quitTypeAll = 2 };
#define c_defaultTcpPort "21000"
#define c_defaultConnectionTimeout 1000

/* Both call and result blocks start with their size; parameters and answers start here. */
#define c_blockHeader 56

typedef struct { int m_id[3]; } DX_Uuid;

struct Master;
struct Header;

/* Object.Native */
typedef struct DX_Object
{
  DX_Uuid m_uuid;
  int m_isProxy;
  void *m_userData;
  void (*m_deserialize)(struct DX_Object *p_object, char *p_data, int p_size);
  void (*m_destroy)(struct DX_Object *p_object);
  void (*m_commit)(struct DX_Object *p_object);
  void (*m_serialize)(struct DX_Object *p_object);
  int m_gotUuid;
  unsigned m_numSubscribers;
  uint16_t *m_path; /* LPTStr: UTF-16 */
  unsigned m_pathLength;
  char *m_typeData;
  unsigned m_typeLength;
  int m_saveType;
  int m_errorState;
  unsigned m_objectIndex;
  unsigned m_sendIndex;
  void (*m_errorHandler)(struct DX_Object *p_object);
  void (*m_subscriptionChangeHandler)(struct DX_Object *p_object);
  void (*m_savedStateHandler)(struct DX_Object *p_object);
  int m_ignoreSavedState;
  int m_refuseAdoption;
  char *m_metadata;
  unsigned m_metadataLength;
  int m_freeMetadata;
  struct Master *m_extras;
} DX_Object;

/* Proxy.Extras */
typedef struct
{
  int m_saveType;
  char *m_path;
  int m_pathLength;
  int m_typeLength;
  char **m_type;
  char *m_metadata;
  int m_metadataLength;
  int m_orphan;
} DX_Extras;

/* Proxy.Native */
typedef struct DX_Proxy
{
  DX_Uuid m_uuid;
  int m_isProxy;
  void *m_userData;
  void (*m_deserialize)(struct DX_Proxy *p_proxy, char *p_data, int p_size);
  void (*m_destroy)(struct DX_Proxy *p_proxy);
  char *m_typeData;
  void *m_changeHandler;
  void *m_deletionHandler;
  int m_lastCompletedIndex;
  int m_gotIndex;
  struct Header *m_extrasPtr;
} DX_Proxy;

typedef void (*DX_ProxyCallback)(DX_Proxy *p_proxy);

/* Proxy.MethodResultHandler */
typedef struct DX_MethodResultHandler
{
  void (*m_wrapperFunc)(DX_Proxy *p_proxy, char *p_result, struct DX_MethodResultHandler *p_handler);
  void *m_handlerFunc;
  void *m_data;
} DX_MethodResultHandler;

/* ObjectType.Native */
typedef struct
{
  char **m_type;
  void (*m_create)(struct Header *p_hdr);
} DX_ObjectType;

/* Subscribable.Native, then the stand-in's own fields */
typedef struct
{
  DX_Uuid m_uuid;
  DX_ObjectType *m_type;
  DX_Proxy *m_proxy;
  int m_subscribeIndex;
  int m_delete;
  int m_subscribing;
  int m_subscribed;
  int m_overwrite;
  void (*m_callback)(DX_Proxy *p_proxy, void *p_token); /* ObjectsModule.ObjectsCallbackImpl */
  void *m_mutex;
  char *m_typeKey;
  int m_typeKeyLength;
  void (*m_create)(struct Header *p_hdr);
} DX_Subscribable;

/* ProcessManagementModule.StartParams */
typedef struct
{
  int m_startTimeout;
  int m_numDuplicates;
  int m_distribute;
  DX_Uuid m_targetServer;
  char *m_path;
  char *m_args; /* m_numArgs arguments, each followed by a null byte */
  int m_numArgs;
  void *m_token;
  void (*m_callback)(void *p_result);
} DX_StartParams;

/* ProcessManagementModule.StartResult */
typedef struct
{
  int m_result;
  DX_Uuid m_managedUuid;
  void *m_token;
} DX_StartResult;

typedef struct
{
  void **m_items;
  int m_count;
  int m_capacity;
} List;

typedef struct
{
  int (*m_fn)(DX_Object *p_object, char *p_call, void *p_data);
  void *m_data;
} Method;

/* The runtime's record of a master object */
typedef struct Master
{
  DX_Object *m_object;
  pthread_mutex_t m_mutex;
  int m_lockDepth;
  int m_destroyOnUnlock;
  int m_gone;
  char *m_path;
  char *m_type;
  int m_typeLength;
  int m_saveType;
  char *m_state;
  int m_stateLength;
  int m_committed;
  char *m_buffer;
  int m_bufferLength;
  int m_serialized;
  char *m_answer;
  int m_answerLength;
  Method *m_methods;
  int m_numMethods;
  List m_proxies;
} Master;

/* The native proxy header; a Proxy's m_extrasPtr points at it, so its extras come first. */
typedef struct Header
{
  DX_Extras m_extras;
  pthread_mutex_t m_mutex;
  Master *m_master; /* NULL when orphaned or deleted */
  DX_Proxy *m_proxy; /* NULL until DX_Proxy_init and after DX_Proxy_destroy */
  char *m_type;
  List m_stateChange;
  List m_deletion;
  List m_orphan;
  List m_adoption;
  int m_unignored;
  char *m_call;
} Header;

typedef struct
{
  char *m_path;
  char *m_state;
  int m_length;
} Saved;

typedef struct
{
  DX_Uuid m_uuid;
  pid_t m_pid;
  char *m_path;
} Client;

typedef struct
{
  void (*m_success)(void *p_module);
  void (*m_failed)(void *p_module);
  int m_timeout;
} QuitModule;

static pthread_mutex_t g_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static List g_masters, g_pending, g_orphans, g_saved, g_clients;
static int g_counter;

////////////////////////////////////////////////////////////////////////
//
// Helpers
//
////////////////////////////////////////////////////////////////////////

static void list_add(List *p_list, void *p_item)
{
  if (p_list->m_count == p_list->m_capacity)
  {
    p_list->m_capacity = p_list->m_capacity ? 2 * p_list->m_capacity : 4;
    p_list->m_items = realloc(p_list->m_items, p_list->m_capacity * sizeof(void *));
  }
  p_list->m_items[p_list->m_count++] = p_item;
}

static void list_remove(List *p_list, void *p_item)
{
  for (int i = 0; i < p_list->m_count; ++i)
    if (p_list->m_items[i] == p_item)
    {
      memmove(p_list->m_items + i, p_list->m_items + i + 1, (--p_list->m_count - i) * sizeof(void *));
      return;
    }
}

static void init_mutex(pthread_mutex_t *p_mutex)
{
  pthread_mutexattr_t attr;
  pthread_mutexattr_init(&attr);
  pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
  pthread_mutex_init(p_mutex, &attr);
}

static DX_Uuid new_uuid(void)
{
  DX_Uuid uuid = {{ (int) getpid(), (int) time(NULL), __sync_add_and_fetch(&g_counter, 1) }};
  return uuid;
}

static int uuid_zero(DX_Uuid p_uuid)
{
  return !p_uuid.m_id[0] && !p_uuid.m_id[1] && !p_uuid.m_id[2];
}

static long elapsed_ms(struct timespec *p_start)
{
  struct timespec now;
  clock_gettime(CLOCK_MONOTONIC, &now);
  return (now.tv_sec - p_start->tv_sec) * 1000 + (now.tv_nsec - p_start->tv_nsec) / 1000000;
}

static char *copy_bytes(const char *p_data, int p_length)
{
  char *copy = malloc(p_length + 1);
  if (p_length)
    memcpy(copy, p_data, p_length);
  return copy;
}

// A type is kept as its namespace parts, each followed by a null byte.
static char *type_key(char **p_parts, int *p_length)
{
  int length = 0;
  for (char **part = p_parts; *part; ++part)
    length += strlen(*part) + 1;
  char *key = malloc(length + 1), *at = key;
  for (char **part = p_parts; *part; ++part)
    at = stpcpy(at, *part) + 1;
  *p_length = length;
  return key;
}

static uint16_t *utf16(const char *p_text, unsigned *p_length)
{
  const unsigned char *in = (const unsigned char *) p_text;
  uint16_t *text = malloc(2 * strlen(p_text) + 2), *at = text;
  while (*in)
  {
    unsigned c = *in++, extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    c &= extra ? 0x3F >> extra : 0x7F;
    while (extra-- && *in)
      c = (c << 6) | (*in++ & 0x3F);
    if (c >= 0x10000)
    {
      c -= 0x10000;
      *at++ = 0xD800 | (c >> 10);
      c = 0xDC00 | (c & 0x3FF);
    }
    *at++ = c;
  }
  *at = 0;
  *p_length = at - text;
  return text;
}

static void master_lock(Master *p_master)
{
  pthread_mutex_lock(&p_master->m_mutex);
  ++p_master->m_lockDepth;
}

static void master_unlock(Master *p_master)
{
  int destroy = --p_master->m_lockDepth == 0 && p_master->m_destroyOnUnlock;
  pthread_mutex_unlock(&p_master->m_mutex);
  // The Object's m_destroy runs its managed destroy(), which reaches DX_Object_destroy.
  if (destroy)
    p_master->m_object->m_destroy(p_master->m_object);
}

// Calls each callback of a list with the proxy, while it still has one.
static void call_all(Header *p_hdr, List *p_callbacks)
{
  for (int i = 0; i < p_callbacks->m_count && p_hdr->m_proxy; ++i)
    ((DX_ProxyCallback) p_callbacks->m_items[i])(p_hdr->m_proxy);
}

static void deliver(Header *p_hdr, char *p_state, int p_length)
{
  pthread_mutex_lock(&p_hdr->m_mutex);
  if (p_hdr->m_proxy)
  {
    p_hdr->m_proxy->m_deserialize(p_hdr->m_proxy, p_state, p_length);
    call_all(p_hdr, &p_hdr->m_stateChange);
  }
  pthread_mutex_unlock(&p_hdr->m_mutex);
}

// Deletion callbacks, then the Proxy's m_destroy, which calls DX_Proxy_destroy and unregisters.
static void delete_proxy(Header *p_hdr)
{
  pthread_mutex_lock(&p_hdr->m_mutex);
  DX_Proxy *proxy = p_hdr->m_proxy;
  if (proxy)
  {
    call_all(p_hdr, &p_hdr->m_deletion);
    proxy->m_destroy(proxy);
  }
  pthread_mutex_unlock(&p_hdr->m_mutex);
}

// The master leaves the node; returns its proxies, now the caller's to delete or orphan.
static List leave(Master *p_master)
{
  pthread_mutex_lock(&g_lock);
  List proxies = p_master->m_proxies;
  memset(&p_master->m_proxies, 0, sizeof(List));
  p_master->m_gone = 1;
  list_remove(&g_masters, p_master);
  pthread_mutex_unlock(&g_lock);
  return proxies;
}

static void set_state(Master *p_master, const char *p_state, int p_length)
{
  char *state = copy_bytes(p_state, p_length);
  free(p_master->m_state);
  p_master->m_state = state;
  p_master->m_stateLength = p_length;
}

static Saved *take_saved(const char *p_path)
{
  Saved *found = NULL;
  pthread_mutex_lock(&g_lock);
  for (int i = 0; i < g_saved.m_count && !found; ++i)
    if (!strcmp(((Saved *) g_saved.m_items[i])->m_path, p_path))
      found = g_saved.m_items[i];
  list_remove(&g_saved, found);
  pthread_mutex_unlock(&g_lock);
  return found;
}

static void free_saved(Saved *p_saved)
{
  if (p_saved)
  {
    free(p_saved->m_state);
    free(p_saved);
  }
}

static int matches(DX_Subscribable *p_sub, Master *p_master)
{
  if (!uuid_zero(p_sub->m_uuid))
    return !memcmp(&p_sub->m_uuid, &p_master->m_object->m_uuid, sizeof(DX_Uuid));
  return p_sub->m_typeKeyLength == p_master->m_typeLength
      && !memcmp(p_sub->m_typeKey, p_master->m_type, p_master->m_typeLength);
}

// Creates the caller's Proxy for the master through the ObjectType, then delivers the state.
static void complete(DX_Subscribable *p_sub, Master *p_master)
{
  DX_Object *object = p_master->m_object;
  Header *hdr = calloc(1, sizeof(Header));
  init_mutex(&hdr->m_mutex);
  hdr->m_master = p_master;
  hdr->m_type = p_master->m_type;
  hdr->m_extras.m_saveType = p_master->m_saveType;
  hdr->m_extras.m_path = p_master->m_path;
  hdr->m_extras.m_pathLength = strlen(p_master->m_path);
  hdr->m_extras.m_typeLength = p_master->m_typeLength;
  hdr->m_extras.m_metadata = copy_bytes(object->m_metadata, object->m_metadataLength);
  hdr->m_extras.m_metadataLength = object->m_metadataLength;

  pthread_mutex_lock(&g_lock);
  list_remove(&g_pending, p_sub);
  pthread_mutex_unlock(&g_lock);
  p_sub->m_create(hdr);
  if (!hdr->m_proxy)
    return;

  pthread_mutex_lock(&g_lock);
  list_add(&p_master->m_proxies, hdr);
  ++object->m_numSubscribers;
  pthread_mutex_unlock(&g_lock);
  p_sub->m_uuid = object->m_uuid;
  p_sub->m_proxy = hdr->m_proxy;
  p_sub->m_subscribed = 1;
  p_sub->m_subscribing = 0;

  deliver(hdr, p_master->m_state, p_master->m_stateLength);
  p_sub->m_callback(hdr->m_proxy, p_sub);
  if (object->m_subscriptionChangeHandler)
    object->m_subscriptionChangeHandler(object);
}

// The first commit of a master takes in the orphans left under its path.
static void adopt(Master *p_master)
{
  DX_Object *object = p_master->m_object;
  List adopted = { 0 };
  pthread_mutex_lock(&g_lock);
  for (int i = g_orphans.m_count - 1; i >= 0; --i)
  {
    Header *hdr = g_orphans.m_items[i];
    if (strcmp(hdr->m_extras.m_path, p_master->m_path))
      continue;
    list_remove(&g_orphans, hdr);
    hdr->m_master = p_master;
    hdr->m_extras.m_orphan = 0;
    list_add(&p_master->m_proxies, hdr);
    list_add(&adopted, hdr);
    ++object->m_numSubscribers;
  }
  pthread_mutex_unlock(&g_lock);

  for (int i = 0; i < adopted.m_count; ++i)
  {
    Header *hdr = adopted.m_items[i];
    pthread_mutex_lock(&hdr->m_mutex);
    if (hdr->m_proxy)
      hdr->m_proxy->m_uuid = object->m_uuid;
    call_all(hdr, &hdr->m_adoption);
    pthread_mutex_unlock(&hdr->m_mutex);
  }
  if (adopted.m_count && object->m_subscriptionChangeHandler)
    object->m_subscriptionChangeHandler(object);
  free(adopted.m_items);
}

static char *result_block(int p_result, const char *p_answer, int p_length)
{
  char *block = calloc(1, c_blockHeader + p_length);
  *(int *) block = c_blockHeader + p_length;
  *(int *) (block + c_blockHeader - 4) = p_result;
  if (p_length)
    memcpy(block + c_blockHeader, p_answer, p_length);
  return block;
}

// Runs the master's method once; returns the result block.
static char *attempt(Header *p_hdr, int p_index)
{
  pthread_mutex_lock(&g_lock);
  Master *master = p_hdr->m_master;
  pthread_mutex_unlock(&g_lock);
  if (!master)
    return result_block(e_methodUndelivered, NULL, 0);

  master_lock(master);
  char *block;
  if (master->m_gone || p_index < 0 || p_index >= master->m_numMethods || !master->m_methods[p_index].m_fn)
    block = result_block(e_methodUndelivered, NULL, 0);
  else
  {
    Method *method = &master->m_methods[p_index];
    master->m_answerLength = 0;
    int result = method->m_fn(master->m_object, p_hdr->m_call, method->m_data) ? e_methodSuccess : e_methodDenied;
    block = result_block(result, master->m_answer, master->m_answerLength);
  }
  master_unlock(master);
  return block;
}

// Forgets the clients that have ended. Called with g_lock held.
static void reap(void)
{
  for (int i = g_clients.m_count - 1; i >= 0; --i)
  {
    Client *client = g_clients.m_items[i];
    if (waitpid(client->m_pid, NULL, WNOHANG) != 0)
    {
      list_remove(&g_clients, client);
      free(client->m_path);
      free(client);
    }
  }
}

static void kill_client(Client *p_client)
{
  kill(p_client->m_pid, SIGKILL);
  waitpid(p_client->m_pid, NULL, 0);
}

static int stop_client(DX_Uuid p_uuid)
{
  int found = 0;
  pthread_mutex_lock(&g_lock);
  reap();
  for (int i = 0; i < g_clients.m_count && !found; ++i)
  {
    Client *client = g_clients.m_items[i];
    found = !memcmp(&client->m_uuid, &p_uuid, sizeof(DX_Uuid));
    if (found)
      kill_client(client);
  }
  reap();
  pthread_mutex_unlock(&g_lock);
  return found;
}

////////////////////////////////////////////////////////////////////////
//
// Objects
//
////////////////////////////////////////////////////////////////////////

void DX_Object_init(DX_Object *p_object, const char *p_path, char **p_type, int p_saveType)
{
  Master *master = calloc(1, sizeof(Master));
  init_mutex(&master->m_mutex);
  master->m_object = p_object;
  master->m_path = strdup(p_path ? p_path : "");
  master->m_type = type_key(p_type, &master->m_typeLength);
  master->m_saveType = p_saveType;

  p_object->m_uuid = new_uuid();
  p_object->m_gotUuid = 1;
  p_object->m_isProxy = 0;
  p_object->m_path = utf16(master->m_path, &p_object->m_pathLength);
  p_object->m_typeData = master->m_type;
  p_object->m_typeLength = master->m_typeLength;
  p_object->m_saveType = p_saveType;
  p_object->m_objectIndex = p_object->m_uuid.m_id[2];
  p_object->m_extras = master;

  pthread_mutex_lock(&g_lock);
  list_add(&g_masters, master);
  pthread_mutex_unlock(&g_lock);
}

void DX_Object_destroy(DX_Object *p_object)
{
  Master *master = p_object->m_extras;
  master_lock(master);
  master->m_destroyOnUnlock = 0;
  if (!master->m_gone)
  {
    List proxies = leave(master);
    if (master->m_saveType != e_unsaved && master->m_committed)
    {
      Saved *saved = malloc(sizeof(Saved));
      saved->m_path = master->m_path;
      saved->m_state = copy_bytes(master->m_state, master->m_stateLength);
      saved->m_length = master->m_stateLength;
      free_saved(take_saved(master->m_path));
      pthread_mutex_lock(&g_lock);
      list_add(&g_saved, saved);
      pthread_mutex_unlock(&g_lock);
    }
    for (int i = 0; i < proxies.m_count; ++i)
      delete_proxy(proxies.m_items[i]);
    free(proxies.m_items);
  }
  master_unlock(master);
}

void DX_Object_lock(DX_Object *p_object)
{
  master_lock(p_object->m_extras);
}

void DX_Object_unlock(DX_Object *p_object)
{
  master_unlock(p_object->m_extras);
}

int DX_Object_isLocked(DX_Object *p_object)
{
  return p_object->m_extras->m_lockDepth > 0;
}

void DX_Object_destroyOnUnlock(DX_Object *p_object)
{
  Master *master = p_object->m_extras;
  master->m_destroyOnUnlock = 1;
  if (master->m_lockDepth == 0)
    p_object->m_destroy(p_object);
}

void DX_Object_abandon(DX_Object *p_object)
{
  Master *master = p_object->m_extras;
  master_lock(master);
  if (!master->m_gone)
  {
    List proxies = leave(master);
    for (int i = 0; i < proxies.m_count; ++i)
    {
      Header *hdr = proxies.m_items[i];
      if (p_object->m_refuseAdoption)
      {
        delete_proxy(hdr);
        continue;
      }
      pthread_mutex_lock(&g_lock);
      hdr->m_master = NULL;
      hdr->m_extras.m_orphan = 1;
      list_add(&g_orphans, hdr);
      pthread_mutex_unlock(&g_lock);
      pthread_mutex_lock(&hdr->m_mutex);
      call_all(hdr, &hdr->m_orphan);
      pthread_mutex_unlock(&hdr->m_mutex);
    }
    free(proxies.m_items);
  }
  master_unlock(master);
}

char *DX_Object_getBuffer(DX_Object *p_object, int p_size)
{
  Master *master = p_object->m_extras;
  master->m_buffer = realloc(master->m_buffer, p_size + 1);
  master->m_bufferLength = p_size;
  master->m_serialized = 1;
  return master->m_buffer;
}

int DX_Object_commitSerialized(DX_Object *p_object)
{
  Master *master = p_object->m_extras;
  master_lock(master);
  if (master->m_gone)
  {
    master_unlock(master);
    return 0;
  }
  if (!master->m_serialized)
  {
    // Nothing was serialized since the last commit.
    p_object->m_errorState = 1;
    if (p_object->m_errorHandler)
      p_object->m_errorHandler(p_object);
    master_unlock(master);
    return 0;
  }
  master->m_serialized = 0;
  p_object->m_errorState = 0;
  ++p_object->m_sendIndex;
  set_state(master, master->m_buffer, master->m_bufferLength);

  if (!master->m_committed)
  {
    master->m_committed = 1;
    Saved *saved = take_saved(master->m_path);
    if (saved && !p_object->m_ignoreSavedState)
    {
      p_object->m_deserialize(p_object, saved->m_state, saved->m_length);
      if (p_object->m_savedStateHandler)
        p_object->m_savedStateHandler(p_object);
      set_state(master, saved->m_state, saved->m_length);
    }
    free_saved(saved);
    adopt(master);
  }

  pthread_mutex_lock(&g_lock);
  List targets = { 0 }, waiting = { 0 };
  for (int i = 0; i < master->m_proxies.m_count; ++i)
    list_add(&targets, master->m_proxies.m_items[i]);
  for (int i = 0; i < g_pending.m_count; ++i)
    if (matches(g_pending.m_items[i], master))
      list_add(&waiting, g_pending.m_items[i]);
  pthread_mutex_unlock(&g_lock);

  for (int i = 0; i < targets.m_count; ++i)
    deliver(targets.m_items[i], master->m_state, master->m_stateLength);
  for (int i = 0; i < waiting.m_count; ++i)
    complete(waiting.m_items[i], master);
  free(targets.m_items);
  free(waiting.m_items);
  master_unlock(master);
  return 1;
}

void DX_Object_addMethod(DX_Object *p_object, int p_index, int (*p_method)(DX_Object *, char *, void *), void *p_data)
{
  Master *master = p_object->m_extras;
  master_lock(master);
  if (p_index >= master->m_numMethods)
  {
    master->m_methods = realloc(master->m_methods, (p_index + 1) * sizeof(Method));
    memset(master->m_methods + master->m_numMethods, 0, (p_index + 1 - master->m_numMethods) * sizeof(Method));
    master->m_numMethods = p_index + 1;
  }
  master->m_methods[p_index].m_fn = p_method;
  master->m_methods[p_index].m_data = p_data;
  master_unlock(master);
}

char *DX_Object_getMethodBuffer(DX_Object *p_object, int p_size)
{
  Master *master = p_object->m_extras;
  master->m_answer = realloc(master->m_answer, p_size + 1);
  master->m_answerLength = p_size;
  return master->m_answer;
}

// Uuids are known from init here, so there are no contained objects to wait for.
void DX_Object_clearContained(DX_Object *p_this)
{
}

void DX_Object_getContainedUuid(DX_Object *p_this, DX_Uuid *p_contained, DX_Uuid *p_dest)
{
  // Object.Native and Proxy.Native both start with the uuid.
  if (p_contained)
    *p_dest = *p_contained;
  else
    memset(p_dest, 0, sizeof(DX_Uuid));
}

////////////////////////////////////////////////////////////////////////
//
// Subscribables
//
////////////////////////////////////////////////////////////////////////

DX_Subscribable *DX_Subscribable_new(DX_Uuid *p_uuid, DX_ObjectType *p_type, int p_overwrite)
{
  DX_Subscribable *sub = calloc(1, sizeof(DX_Subscribable));
  if (p_uuid)
    sub->m_uuid = *p_uuid;
  sub->m_type = p_type;
  sub->m_overwrite = p_overwrite;
  sub->m_typeKey = type_key(p_type->m_type, &sub->m_typeKeyLength);
  sub->m_create = p_type->m_create;
  return sub;
}

void DX_Subscribable_delete(DX_Subscribable *p_sub)
{
  pthread_mutex_lock(&g_lock);
  list_remove(&g_pending, p_sub);
  pthread_mutex_unlock(&g_lock);
  free(p_sub->m_typeKey);
  free(p_sub);
}

void DX_Subscribable_changeUuid(DX_Subscribable *p_sub, DX_Uuid *p_uuid)
{
  p_sub->m_uuid = *p_uuid;
}

// Completes at once with a live master that has committed; else waits for the first commit of one.
void DX_Subscribable_subscribe(DX_Subscribable *p_sub, void **p_callback)
{
  p_sub->m_callback = (void (*)(DX_Proxy *, void *)) *p_callback;
  p_sub->m_subscribing = 1;
  ++p_sub->m_subscribeIndex;

  Master *found = NULL;
  pthread_mutex_lock(&g_lock);
  for (int i = 0; i < g_masters.m_count && !found; ++i)
    if (((Master *) g_masters.m_items[i])->m_committed && matches(p_sub, g_masters.m_items[i]))
      found = g_masters.m_items[i];
  list_remove(&g_pending, p_sub);
  if (!found)
    list_add(&g_pending, p_sub);
  pthread_mutex_unlock(&g_lock);

  if (found)
  {
    master_lock(found);
    complete(p_sub, found);
    master_unlock(found);
  }
}

////////////////////////////////////////////////////////////////////////
//
// Proxies
//
////////////////////////////////////////////////////////////////////////

void DX_Proxy_init(DX_Proxy *p_proxy, Header *p_hdr)
{
  p_hdr->m_proxy = p_proxy;
  p_proxy->m_uuid = p_hdr->m_master->m_object->m_uuid;
  p_proxy->m_isProxy = 1;
  p_proxy->m_typeData = p_hdr->m_type;
  p_proxy->m_extrasPtr = p_hdr;
}

// Unlinks the header from its master and from the Proxy, whose memory the finalizer frees.
void DX_Proxy_destroy(DX_Proxy *p_proxy)
{
  Header *hdr = p_proxy->m_extrasPtr;
  pthread_mutex_lock(&g_lock);
  if (hdr->m_master)
  {
    list_remove(&hdr->m_master->m_proxies, hdr);
    --hdr->m_master->m_object->m_numSubscribers;
    hdr->m_master = NULL;
  }
  list_remove(&g_orphans, hdr);
  hdr->m_proxy = NULL;
  pthread_mutex_unlock(&g_lock);
}

void DX_Proxy_addStateChangeCallback(DX_Proxy *p_proxy, DX_ProxyCallback p_callback)
{
  list_add(&p_proxy->m_extrasPtr->m_stateChange, p_callback);
}

void DX_Proxy_addDeletionCallback(DX_Proxy *p_proxy, DX_ProxyCallback p_callback)
{
  list_add(&p_proxy->m_extrasPtr->m_deletion, p_callback);
}

void DX_Proxy_addOrphanCallback(DX_Proxy *p_proxy, DX_ProxyCallback p_callback)
{
  list_add(&p_proxy->m_extrasPtr->m_orphan, p_callback);
}

void DX_Proxy_addAdoptionCallback(DX_Proxy *p_proxy, DX_ProxyCallback p_callback)
{
  list_add(&p_proxy->m_extrasPtr->m_adoption, p_callback);
}

void DX_Proxy_lock(DX_Proxy *p_proxy)
{
  pthread_mutex_lock(&p_proxy->m_extrasPtr->m_mutex);
}

void DX_Proxy_unlock(DX_Proxy *p_proxy)
{
  pthread_mutex_unlock(&p_proxy->m_extrasPtr->m_mutex);
}

void DX_Proxy_requestDelete(DX_Proxy *p_proxy)
{
  pthread_mutex_lock(&g_lock);
  Master *master = p_proxy->m_extrasPtr->m_master;
  pthread_mutex_unlock(&g_lock);
  if (master)
    master_lock(master);
  delete_proxy(p_proxy->m_extrasPtr);
  if (master)
  {
    if (master->m_object->m_subscriptionChangeHandler)
      master->m_object->m_subscriptionChangeHandler(master->m_object);
    master_unlock(master);
  }
}

void DX_Proxy_ignore(DX_Proxy *p_proxy)
{
  p_proxy->m_extrasPtr->m_unignored = 0;
}

void DX_Proxy_unignore(DX_Proxy *p_proxy)
{
  p_proxy->m_extrasPtr->m_unignored = 1;
}

void DX_Proxy_parseType(DX_Proxy *p_proxy)
{
  Header *hdr = p_proxy->m_extrasPtr;
  if (hdr->m_extras.m_type)
    return;
  int count = 0;
  for (int at = 0; at < hdr->m_extras.m_typeLength; at += strlen(hdr->m_type + at) + 1)
    ++count;
  char **parts = calloc(count + 1, sizeof(char *));
  for (int at = 0, i = 0; i < count; at += strlen(hdr->m_type + at) + 1)
    parts[i++] = hdr->m_type + at;
  hdr->m_extras.m_type = parts;
}

char *DX_Proxy_getMethodCallBuffer(DX_Proxy *p_proxy, int p_size)
{
  Header *hdr = p_proxy->m_extrasPtr;
  free(hdr->m_call);
  hdr->m_call = calloc(1, c_blockHeader + p_size);
  *(int *) hdr->m_call = c_blockHeader + p_size;
  return hdr->m_call + c_blockHeader;
}

void DX_Proxy_callMethod(DX_Proxy *p_proxy, int p_methodIndex, DX_MethodResultHandler *p_handler, int p_timeout)
{
  Header *hdr = p_proxy->m_extrasPtr;
  struct timespec start;
  clock_gettime(CLOCK_MONOTONIC, &start);
  char *result = attempt(hdr, p_methodIndex);
  // After unignore, a failed call is tried again until the timeout has passed.
  while (hdr->m_unignored && *(int *) (result + c_blockHeader - 4) != e_methodSuccess)
  {
    free(result);
    if (elapsed_ms(&start) >= p_timeout)
    {
      result = result_block(e_methodTimeout, NULL, 0);
      break;
    }
    usleep(10000);
    result = attempt(hdr, p_methodIndex);
  }
  pthread_mutex_lock(&hdr->m_mutex);
  p_handler->m_wrapperFunc(p_proxy, result, p_handler);
  pthread_mutex_unlock(&hdr->m_mutex);
  free(result);
}

void DX_Proxy_getParamUuid(DX_Proxy *p_proxy, DX_Uuid *p_param, DX_Uuid *p_dest, int **p_manager)
{
  // Object.Native and Proxy.Native both start with the uuid. Uuids are known from init here, so
  // the manager has nothing to wait for: it only marks the call as having object parameters.
  *p_dest = *p_param;
  if (!*p_manager)
    *p_manager = calloc(1, sizeof(int));
}

void DX_Proxy_callMethodLater(DX_Proxy *p_proxy, int p_methodIndex, DX_MethodResultHandler *p_handler, int p_timeout, int *p_paramUuidManager)
{
  DX_Proxy_callMethod(p_proxy, p_methodIndex, p_handler, p_timeout);
  free(p_paramUuidManager);
}

////////////////////////////////////////////////////////////////////////
//
// Process management and quit modules
//
////////////////////////////////////////////////////////////////////////

void *DX_getProcessManagementModule(void)
{
  return calloc(1, 1);
}

void DX_destroyProcessManagementModule(void *p_module)
{
  free(p_module);
}

int DX_ProcessManagementModule_startClient(void *p_module, DX_StartParams p_params)
{
  DX_StartResult result = { e_clientNotFound, {{ 0 }}, p_params.m_token };
  struct stat info;
  if (stat(p_params.m_path, &info) == 0 && S_ISREG(info.st_mode) && access(p_params.m_path, X_OK) == 0)
  {
    pthread_mutex_lock(&g_lock);
    reap();
    for (int i = 0; i < g_clients.m_count; ++i)
      if (!strcmp(((Client *) g_clients.m_items[i])->m_path, p_params.m_path))
        result.m_result = e_duplicateClient;
    if (result.m_result != e_duplicateClient)
    {
      char **argv = calloc(p_params.m_numArgs + 2, sizeof(char *));
      argv[0] = p_params.m_path;
      char *arg = p_params.m_args;
      for (int i = 1; i <= p_params.m_numArgs; arg += strlen(arg) + 1)
        argv[i++] = arg;
      pid_t pid;
      if (posix_spawn(&pid, p_params.m_path, NULL, NULL, argv, environ) == 0)
      {
        Client *client = malloc(sizeof(Client));
        client->m_uuid = new_uuid();
        client->m_pid = pid;
        client->m_path = strdup(p_params.m_path);
        list_add(&g_clients, client);
        result.m_result = e_clientStartSuccess;
        result.m_managedUuid = client->m_uuid;
      }
      free(argv);
    }
    pthread_mutex_unlock(&g_lock);
  }
  p_params.m_callback(&result);
  return result.m_result == e_clientStartSuccess;
}

int DX_ProcessManagementModule_stopClient(void *p_module, DX_Uuid p_managedUuid)
{
  return stop_client(p_managedUuid);
}

// The local server is the zero uuid; each client runs one instance, under its managed uuid.
int DX_ProcessManagementModule_stopClientInstance(void *p_module, DX_Uuid p_clientUuid, DX_Uuid p_serverUuid)
{
  return uuid_zero(p_serverUuid) && stop_client(p_clientUuid);
}

void *DX_getQuitModule(void)
{
  QuitModule *module = calloc(1, sizeof(QuitModule));
  module->m_timeout = 1000;
  return module;
}

void DX_destroyQuitModule(QuitModule *p_module)
{
  free(p_module);
}

void DX_QuitModule_setSuccessFunc(QuitModule *p_module, void (*p_func)(void *))
{
  p_module->m_success = p_func;
}

void DX_QuitModule_setFailedFunc(QuitModule *p_module, void (*p_func)(void *))
{
  p_module->m_failed = p_func;
}

void DX_QuitModule_setTimeout(QuitModule *p_module, int p_timeout)
{
  p_module->m_timeout = p_timeout;
}

// Asks every running client to quit and waits for them up to the timeout.
void DX_QuitModule_sendRequest(QuitModule *p_module, int p_quitType)
{
  struct timespec start;
  clock_gettime(CLOCK_MONOTONIC, &start);
  pthread_mutex_lock(&g_lock);
  reap();
  for (int i = 0; i < g_clients.m_count; ++i)
    kill(((Client *) g_clients.m_items[i])->m_pid, SIGTERM);
  pthread_mutex_unlock(&g_lock);

  int left;
  for (;;)
  {
    pthread_mutex_lock(&g_lock);
    reap();
    left = g_clients.m_count;
    if (left && p_quitType == e_quitTypeAll && elapsed_ms(&start) >= p_module->m_timeout)
    {
      for (int i = 0; i < g_clients.m_count; ++i)
        kill_client(g_clients.m_items[i]);
      reap();
      left = 0;
    }
    pthread_mutex_unlock(&g_lock);
    if (!left || elapsed_ms(&start) >= p_module->m_timeout)
      break;
    usleep(10000);
  }
  (left ? p_module->m_failed : p_module->m_success)(p_module);
}

////////////////////////////////////////////////////////////////////////
//
// Protocols
//
////////////////////////////////////////////////////////////////////////

// A TCP protocol is the list of its connected sockets.
void *DX_Client_getTcpProtocol(void)
{
  return calloc(1, sizeof(List));
}

void DX_Client_destroyTcpProtocol(List *p_protocol)
{
  for (int i = 0; i < p_protocol->m_count; ++i)
    close((int) (intptr_t) p_protocol->m_items[i]);
  free(p_protocol->m_items);
  free(p_protocol);
}

// Connects to "host:port"; a target that can't be reached leaves the protocol as it was.
void DX_Client_addTcpProtocolTarget(List *p_protocol, const char *p_target)
{
  char *host = strdup(p_target), *colon = strrchr(host, ':');
  const char *port = c_defaultTcpPort;
  if (colon)
  {
    *colon = 0;
    port = colon + 1;
  }
  struct addrinfo hints = { 0 }, *addresses = NULL;
  hints.ai_socktype = SOCK_STREAM;
  if (getaddrinfo(host, port, &hints, &addresses) == 0)
    for (struct addrinfo *address = addresses; address; address = address->ai_next)
    {
      int fd = socket(address->ai_family, SOCK_STREAM | SOCK_NONBLOCK | SOCK_CLOEXEC, 0), error = 0;
      socklen_t length = sizeof(error);
      struct pollfd wait = { fd, POLLOUT, 0 };
      if (fd >= 0 && (connect(fd, address->ai_addr, address->ai_addrlen) == 0
          || (errno == EINPROGRESS && poll(&wait, 1, c_defaultConnectionTimeout) == 1
              && getsockopt(fd, SOL_SOCKET, SO_ERROR, &error, &length) == 0 && error == 0)))
      {
        list_add(p_protocol, (void *) (intptr_t) fd);
        break;
      }
      if (fd >= 0)
        close(fd);
    }
  if (addresses)
    freeaddrinfo(addresses);
  free(host);
}

// A serial protocol holds the port that it was given.
void *DX_Client_getSerialProtocol(void)
{
  return calloc(1, sizeof(int *));
}

void DX_Client_destroySerialProtocol(int **p_protocol)
{
  free(p_protocol);
}

void DX_Client_setSerialProtocolPort(int **p_protocol, int *p_port)
{
  *p_protocol = p_port;
}

int *DX_serialOpen(const char *p_device, int p_baudRate, int p_dataBits, int p_parity, int p_stopBits)
{
  static const int rates[][2] = {
    { 1200, B1200 }, { 2400, B2400 }, { 4800, B4800 }, { 9600, B9600 }, { 19200, B19200 },
    { 38400, B38400 }, { 57600, B57600 }, { 115200, B115200 }, { 230400, B230400 }, { 460800, B460800 }
  };
  speed_t speed = 0;
  for (unsigned i = 0; i < sizeof(rates) / sizeof(rates[0]); ++i)
    if (rates[i][0] == p_baudRate)
      speed = rates[i][1];
  int fd = speed ? open(p_device, O_RDWR | O_NOCTTY | O_NONBLOCK | O_CLOEXEC) : -1;
  struct termios settings;
  if (fd < 0 || tcgetattr(fd, &settings) != 0)
  {
    if (fd >= 0)
      close(fd);
    return NULL;
  }
  cfmakeraw(&settings);
  cfsetispeed(&settings, speed);
  cfsetospeed(&settings, speed);
  settings.c_cflag &= ~(CSIZE | PARENB | PARODD | CSTOPB);
  settings.c_cflag |= CLOCAL | CREAD | (p_dataBits == 5 ? CS5 : p_dataBits == 6 ? CS6 : p_dataBits == 7 ? CS7 : CS8);
  if (p_parity)
    settings.c_cflag |= PARENB | (p_parity == 1 ? PARODD : 0);
  if (p_stopBits == 2)
    settings.c_cflag |= CSTOPB;
  if (tcsetattr(fd, TCSANOW, &settings) != 0)
  {
    close(fd);
    return NULL;
  }
  int *port = malloc(sizeof(int));
  *port = fd;
  return port;
}

void DX_serialClose(int *p_port)
{
  if (p_port)
  {
    close(*p_port);
    free(p_port);
  }
}
