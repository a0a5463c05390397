/* Stand-in for the native messaging library that src/ binds to through DllImport. It is not
 * that library: it was written for this project from what the classes in src/ call, and runs
 * the messaging daemon's part inside the process. This is the private header that the
 * stand-in's C files share: types, status codes and the calls libtibrv.so exports to the
 * other stand-in libraries. */
#ifndef STUB_TIBRV_H
#define STUB_TIBRV_H

#include <stdint.h>
#include <stddef.h>

/* Status codes: the values of the Status enum in src/Status.cs. */
typedef int tibrv_status;
enum {
	TIBRV_OK = 0, TIBRV_INVALID_TRANSPORT = 2, TIBRV_INVALID_ARG = 3, TIBRV_NOT_INITIALIZED = 4,
	TIBRV_ARG_CONFLICT = 5, TIBRV_SERVICE_NOT_FOUND = 16, TIBRV_DAEMON_NOT_FOUND = 18,
	TIBRV_NO_MEMORY = 19, TIBRV_INVALID_SUBJECT = 20, TIBRV_DAEMON_NOT_CONNECTED = 21,
	TIBRV_VC_NOT_CONNECTED = 24, TIBRV_NOT_PERMITTED = 27, TIBRV_INVALID_TYPE = 31,
	TIBRV_NOT_FOUND = 35, TIBRV_ID_IN_USE = 36, TIBRV_ID_CONFLICT = 37, TIBRV_INVALID_MSG = 42,
	TIBRV_CORRUPT_MSG = 45, TIBRV_TIMEOUT = 50, TIBRV_INVALID_DISPATCHABLE = 52,
	TIBRV_INVALID_EVENT = 60, TIBRV_INVALID_QUEUE = 62, TIBRV_INVALID_QUEUE_GROUP = 63,
	TIBRV_INSUFFICIENT_BUFFER = 70, TIBRV_INVALID_FILE = 72, TIBRV_FILE_NOT_FOUND = 73,
	TIBRV_IO_FAILED = 74
};

/* Kinds of handle in the one handle table. */
enum { RV_QUEUE = 1, RV_GROUP, RV_TRANSPORT, RV_LISTENER, RV_CM, RV_FTMEMBER, RV_FTMONITOR };

#define RV_DEFAULT_QUEUE 1u
#define RV_INTRA_TRANSPORT 10u

typedef struct rv_msg *tibrvMsg;

/* The field record, laid out as NativeMessageField in src/NativeData.cs. */
typedef struct { int64_t sec; uint32_t nsec; } rv_date;
typedef union {
	void *msg; const char *str; const void *buf; const void *array; int32_t boolean;
	int8_t i8; uint8_t u8; int16_t i16; uint16_t u16; int32_t i32; uint32_t u32;
	int64_t i64; uint64_t u64; float f32; double f64; uint16_t ipport16; uint32_t ipaddr32;
	rv_date date;
} rv_data;
typedef struct {
	const char *name;
	uint32_t size;
	uint32_t count;
	rv_data data;
	uint16_t id;
	uint8_t type;
} rv_field;

/* An event waiting on a queue; fire runs it on the dispatching thread without the lock,
 * drop frees it unrun. owner is the handle whose destruction drops it. */
typedef struct rv_event {
	struct rv_event *next;
	uint32_t owner;
	void (*fire)(struct rv_event *);
	void (*drop)(struct rv_event *);
} rv_event;

/* The global lock and its condition variable (broadcast on every change others wait for). */
void rv_lock(void);
void rv_unlock(void);
void rv_broadcast(void);
int rv_is_open(void);

/* Handles: under the lock. free_fn, when given, frees obj when Close reaches zero opens. */
uint32_t rv_handle_new(int kind, void *obj, void (*free_fn)(void *));
void *rv_handle_get(uint32_t id, int kind);
void rv_handle_remove(uint32_t id);

/* Events: under the lock. */
tibrv_status rv_enqueue(uint32_t queue, rv_event *ev);
void rv_drop_events(uint32_t owner);

/* Transports: under the lock. */
int rv_transport_is_net(uint32_t t);
int rv_same_bus(uint32_t a, uint32_t b);
int rv_subject_valid(const char *subject, int wildcards);
int rv_subject_match(const char *pattern, const char *subject);
/* A CM transport object starts with the handle of its base transport. */
typedef struct { uint32_t base; } rv_cm_head;

/* Certified message labels, kept by copies of a message. */
void rv_msg_set_label(tibrvMsg msg, const char *sender, uint64_t seq);
int rv_msg_get_label(tibrvMsg msg, const char **sender, uint64_t *seq);

/* Secure-daemon credentials, forgotten when Close reaches zero opens. */
void rv_sd_store(int user, const char *what);

#endif
