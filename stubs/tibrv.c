/* Stand-in for the native messaging library (libtibrv) that src/ binds to through DllImport.
 * It is not that library: it was written for this project from what the classes in src/ call,
 * and it runs the messaging daemon's part inside the process (../shared/native-stand-in.md is
 * its contract). It holds the environment, status texts, messages, queues, groups, dispatch,
 * transports, listeners, inboxes and virtual circuits, and the one state that libtibrvcm.so,
 * libtibrvft.so and libtibrvsd.so reach through the rv_* calls declared in tibrv.h. */
#include "tibrv.h"

#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <netdb.h>
#include <time.h>
#include <unistd.h>

/* ---- lock, open count, handle table ---- */

static pthread_mutex_t lock_ = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cond_;
static pthread_once_t cond_once = PTHREAD_ONCE_INIT;
static int opens;

static void cond_init(void)
{
	pthread_condattr_t a;
	pthread_condattr_init(&a);
	pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
	pthread_cond_init(&cond_, &a);
}

void rv_lock(void) { pthread_once(&cond_once, cond_init); pthread_mutex_lock(&lock_); }
void rv_unlock(void) { pthread_mutex_unlock(&lock_); }
void rv_broadcast(void) { pthread_cond_broadcast(&cond_); }
int rv_is_open(void) { return opens > 0; }

/* Waits on the condition until the deadline (negative: none); 0 once it has passed. */
static double now_s(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec + ts.tv_nsec / 1e9;
}

static double deadline_of(double timeout) { return timeout < 0 ? -1 : now_s() + timeout; }

static int wait_until(double deadline)
{
	if (deadline < 0) {
		pthread_cond_wait(&cond_, &lock_);
		return 1;
	}
	if (now_s() >= deadline)
		return 0;
	struct timespec ts;
	ts.tv_sec = (time_t)deadline;
	ts.tv_nsec = (long)((deadline - (double)ts.tv_sec) * 1e9);
	pthread_cond_timedwait(&cond_, &lock_, &ts);
	return 1;
}

typedef struct { int kind; void *obj; void (*free_fn)(void *); } handle;
static handle *handles;
static uint32_t handle_cap, next_handle = 100;

static void handle_set(uint32_t id, int kind, void *obj, void (*free_fn)(void *))
{
	if (id >= handle_cap) {
		uint32_t cap = handle_cap ? handle_cap : 256;
		while (cap <= id)
			cap *= 2;
		handles = realloc(handles, cap * sizeof *handles);
		memset(handles + handle_cap, 0, (cap - handle_cap) * sizeof *handles);
		handle_cap = cap;
	}
	handles[id] = (handle){ kind, obj, free_fn };
}

uint32_t rv_handle_new(int kind, void *obj, void (*free_fn)(void *))
{
	uint32_t id = next_handle++;
	handle_set(id, kind, obj, free_fn);
	return id;
}

void *rv_handle_get(uint32_t id, int kind)
{
	if (id == 0 || id >= handle_cap || handles[id].kind != kind)
		return NULL;
	return handles[id].obj;
}

void rv_handle_remove(uint32_t id)
{
	if (id < handle_cap)
		handles[id] = (handle){ 0, NULL, NULL };
}

/* ---- secure-daemon credentials (stored by libtibrvsd.so) ---- */

static char **sd_items;
static size_t sd_count;
static int sd_user;

void rv_sd_store(int user, const char *what)
{
	rv_lock();
	sd_items = realloc(sd_items, (sd_count + 1) * sizeof *sd_items);
	sd_items[sd_count++] = strdup(what ? what : "");
	if (user)
		sd_user = 1;
	rv_unlock();
}

static void sd_forget(void)
{
	for (size_t i = 0; i < sd_count; i++)
		free(sd_items[i]);
	free(sd_items);
	sd_items = NULL;
	sd_count = 0;
	sd_user = 0;
}

/* ---- 1. environment and status texts ---- */

static char **params;
static uint32_t param_count;

static void open_objects(void);
static void close_objects(void);

tibrv_status tibrv_Open(void)
{
	rv_lock();
	if (opens++ == 0)
		open_objects();
	rv_unlock();
	return TIBRV_OK;
}

tibrv_status tibrv_SetRVParameters(uint32_t argc, const char **argv);

tibrv_status tibrv_OpenEx(const char *path)
{
	if (path) {
		FILE *f = fopen(path, "r");
		if (!f)
			return TIBRV_FILE_NOT_FOUND;
		const char **words = NULL;
		uint32_t n = 0;
		char word[1024];
		while (fscanf(f, "%1023s", word) == 1) {
			words = realloc(words, (n + 1) * sizeof *words);
			words[n++] = strdup(word);
		}
		fclose(f);
		tibrv_status s = tibrv_SetRVParameters(n, words);
		for (uint32_t i = 0; i < n; i++)
			free((char *)words[i]);
		free(words);
		if (s != TIBRV_OK)
			return s;
	}
	return tibrv_Open();
}

tibrv_status tibrv_Close(void)
{
	rv_lock();
	if (opens == 0) {
		rv_unlock();
		return TIBRV_NOT_INITIALIZED;
	}
	if (--opens == 0) {
		close_objects();
		for (uint32_t id = 0; id < handle_cap; id++) {
			if (handles[id].kind && handles[id].free_fn)
				handles[id].free_fn(handles[id].obj);
			handles[id] = (handle){ 0, NULL, NULL };
		}
		sd_forget();
		rv_broadcast();
	}
	rv_unlock();
	return TIBRV_OK;
}

const char *tibrv_Version(void)
{
	return "1.0.0 stand-in";
}

int tibrv_IsIPM(void)
{
	return 1;
}

tibrv_status tibrv_SetRVParameters(uint32_t argc, const char **argv)
{
	rv_lock();
	tibrv_status s = TIBRV_OK;
	if (opens > 0)
		s = TIBRV_NOT_PERMITTED;
	for (uint32_t i = 0; s == TIBRV_OK && i < argc; i++) {
		if (!argv[i] || (argv[i][0] != '-' && (i == 0 || argv[i - 1][0] != '-')))
			s = TIBRV_INVALID_ARG;
	}
	if (s == TIBRV_OK) {
		for (uint32_t i = 0; i < param_count; i++)
			free(params[i]);
		free(params);
		params = argc ? malloc(argc * sizeof *params) : NULL;
		for (uint32_t i = 0; i < argc; i++)
			params[i] = strdup(argv[i]);
		param_count = argc;
	}
	rv_unlock();
	return s;
}

const char *tibrvStatus_GetText(tibrv_status s)
{
	static const struct { int code; const char *text; } texts[] = {
		{ 0, "Success" }, { 1, "Initialization failure" }, { 2, "Invalid transport" },
		{ 3, "Invalid argument" }, { 4, "Not initialized" }, { 5, "Arguments conflict" },
		{ 16, "Service not found" }, { 17, "Network not found" }, { 18, "Daemon not found" },
		{ 19, "No memory" }, { 20, "Invalid subject" }, { 21, "Daemon not connected" },
		{ 22, "Version mismatch" }, { 23, "Subject collision" },
		{ 24, "Virtual circuit not connected" }, { 27, "Not permitted" },
		{ 30, "Invalid name" }, { 31, "Invalid type" }, { 32, "Invalid size" },
		{ 33, "Invalid count" }, { 35, "Not found" }, { 36, "ID in use" },
		{ 37, "ID conflict" }, { 38, "Conversion failed" }, { 39, "Reserved handler" },
		{ 40, "Encoder failed" }, { 41, "Decoder failed" }, { 42, "Invalid message" },
		{ 43, "Invalid field" }, { 44, "Invalid instance" }, { 45, "Corrupt message" },
		{ 50, "Timeout" }, { 51, "Interrupted" }, { 52, "Invalid dispatchable" },
		{ 53, "Invalid dispatcher" }, { 60, "Invalid event" }, { 61, "Invalid callback" },
		{ 62, "Invalid queue" }, { 63, "Invalid queue group" },
		{ 64, "Invalid time interval" }, { 67, "Socket limit" }, { 68, "Operating system error" },
		{ 70, "Insufficient buffer" }, { 71, "End of file" }, { 72, "Invalid file" },
		{ 73, "File not found" }, { 74, "I/O failed" }, { 80, "Not file owner" },
		{ 90, "Too many neighbors" }, { 91, "Already exists" },
		{ 92, "Invalid event handler" }, { 100, "Port busy" }, { 117, "IPM only" },
	};
	for (size_t i = 0; i < sizeof texts / sizeof texts[0]; i++)
		if (texts[i].code == s)
			return texts[i].text;
	return "Unknown status code";
}

/* ---- 2. messages ----
 *
 * The byte form that tibrvMsg_GetAsBytes returns and tibrvMsg_CreateFromBytes reads (this
 * stand-in's own):
 *   message := u32 total length, big-endian, counting these 4 bytes | field*
 *   field   := u8 has-name | u16 name length | name bytes | u16 id | u8 type
 *              | u32 count | u32 value length | value bytes
 * All u16/u32 are big-endian. The value bytes by type: a nested message in its own byte form;
 * a date as i64 seconds and u32 nanoseconds; a string without its NUL; a string array as
 * count times (u32 length | bytes); a message array as count nested byte forms; every other
 * type as the bytes of its value or array in memory order. Subjects and the CM label are not
 * part of it. */

enum {
	T_MSG = 1, T_DATETIME = 3, T_OPAQUE = 7, T_STRING = 8, T_BOOL = 9, T_I8 = 14, T_U8, T_I16,
	T_U16, T_I32, T_U32, T_I64, T_U64, T_F32 = 24, T_F64, T_IPPORT16, T_IPADDR32,
	T_I8ARRAY = 34, T_U8ARRAY, T_I16ARRAY, T_U16ARRAY, T_I32ARRAY, T_U32ARRAY, T_I64ARRAY,
	T_U64ARRAY, T_F32ARRAY = 44, T_F64ARRAY, T_XML = 47, T_STRINGARRAY, T_MSGARRAY
};

struct rv_msg {
	rv_field *fields;
	uint32_t count, cap;
	char *send, *reply;
	char *cm_sender;
	uint64_t cm_seq;
	int labeled;
	int in_dispatch;            /* handed to a callback and not detached */
	int delivered;              /* closure below is the listener's */
	void *closure;
	unsigned char *bytes;       /* last GetAsBytes result */
	char **texts;               /* ConvertToString results since creation */
	size_t ntexts;
	size_t *marks;
	size_t nmarks;
};

static unsigned char custom_types[256];

static size_t scalar_width(int type)
{
	switch (type) {
	case T_BOOL: case T_I32: case T_U32: case T_F32: case T_IPADDR32: return 4;
	case T_I8: case T_U8: return 1;
	case T_I16: case T_U16: case T_IPPORT16: return 2;
	case T_I64: case T_U64: case T_F64: return 8;
	default: return 0;
	}
}

static size_t array_width(int type)
{
	switch (type) {
	case T_I8ARRAY: case T_U8ARRAY: return 1;
	case T_I16ARRAY: case T_U16ARRAY: return 2;
	case T_I32ARRAY: case T_U32ARRAY: case T_F32ARRAY: return 4;
	case T_I64ARRAY: case T_U64ARRAY: case T_F64ARRAY: return 8;
	default: return 0;
	}
}

static int is_bytes_type(int type)
{
	return type == T_OPAQUE || type == T_XML || (type >= 128 && custom_types[type]);
}

static int type_known(int type)
{
	return type == T_MSG || type == T_DATETIME || type == T_STRING || type == T_STRINGARRAY
		|| type == T_MSGARRAY || scalar_width(type) || array_width(type) || is_bytes_type(type);
}

static void touch(tibrvMsg m)
{
	free(m->bytes);
	m->bytes = NULL;
}

static tibrvMsg msg_new(void)
{
	return calloc(1, sizeof(struct rv_msg));
}

static tibrvMsg msg_copy(tibrvMsg m);
static uint32_t msg_size(tibrvMsg m);
static void msg_free(tibrvMsg m);

static void field_free(rv_field *f)
{
	free((char *)f->name);
	if (f->type == T_MSG) {
		msg_free(f->data.msg);
	} else if (f->type == T_STRINGARRAY || f->type == T_MSGARRAY) {
		void **items = (void **)f->data.array;
		for (uint32_t i = 0; i < f->count; i++) {
			if (f->type == T_MSGARRAY)
				msg_free(items[i]);
			else
				free(items[i]);
		}
		free(items);
	} else if (f->type == T_STRING || array_width(f->type) || is_bytes_type(f->type)
		|| f->type >= 128)
		free((void *)f->data.buf);
}

static void *dup_bytes(const void *p, size_t n)
{
	void *c = malloc(n ? n : 1);
	if (n && p)
		memcpy(c, p, n);
	return c;
}

/* Makes f an owned copy of the value that src describes (name not included). */
static void value_copy(rv_field *f, const rv_field *src)
{
	f->type = src->type;
	f->count = 1;
	f->size = src->size;
	f->data = src->data;
	switch (src->type) {
	case T_MSG:
		f->data.msg = msg_copy(src->data.msg);
		break;
	case T_DATETIME:
		f->size = 16;
		break;
	case T_STRING:
		f->data.str = strdup(src->data.str ? src->data.str : "");
		f->size = (uint32_t)strlen(f->data.str) + 1;
		break;
	case T_STRINGARRAY: case T_MSGARRAY: {
		void **items = malloc((src->count ? src->count : 1) * sizeof(void *));
		const void *const *in = src->data.array;
		for (uint32_t i = 0; i < src->count; i++)
			items[i] = src->type == T_MSGARRAY ? (void *)msg_copy((tibrvMsg)in[i])
				: (void *)strdup(in[i] ? in[i] : "");
		f->data.array = items;
		f->count = src->count;
		f->size = src->count * (uint32_t)sizeof(void *);
		break;
	}
	default:
		if (array_width(src->type)) {
			f->count = src->count;
			f->size = src->count * (uint32_t)array_width(src->type);
			f->data.array = dup_bytes(src->data.array, f->size);
		} else if (!scalar_width(src->type)) {
			f->data.buf = src->size ? dup_bytes(src->data.buf, src->size) : NULL;
		}
		break;
	}
	if (scalar_width(src->type))
		f->size = (uint32_t)scalar_width(src->type);
}

static tibrv_status msg_find(tibrvMsg m, const char *name, uint16_t id, uint32_t *index)
{
	for (uint32_t i = 0; i < m->count; i++) {
		rv_field *f = &m->fields[i];
		if (id ? f->id == id : (name && f->name && !strcmp(f->name, name))) {
			if (id && name && (!f->name || strcmp(f->name, name)))
				return TIBRV_ID_CONFLICT;
			*index = i;
			return TIBRV_OK;
		}
	}
	return TIBRV_NOT_FOUND;
}

static tibrv_status msg_find_instance(tibrvMsg m, const char *name, uint32_t instance,
	uint32_t *index)
{
	if (instance == 0)
		instance = 1;
	for (uint32_t i = 0; i < m->count; i++) {
		rv_field *f = &m->fields[i];
		if (name && f->name && !strcmp(f->name, name) && --instance == 0) {
			*index = i;
			return TIBRV_OK;
		}
	}
	return TIBRV_NOT_FOUND;
}

static tibrv_status msg_add(tibrvMsg m, const rv_field *src)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	if (!type_known(src->type))
		return TIBRV_INVALID_TYPE;
	if (src->id)
		for (uint32_t i = 0; i < m->count; i++)
			if (m->fields[i].id == src->id)
				return TIBRV_ID_IN_USE;
	if (m->count == m->cap) {
		m->cap = m->cap ? m->cap * 2 : 8;
		m->fields = realloc(m->fields, m->cap * sizeof *m->fields);
	}
	rv_field *f = &m->fields[m->count++];
	memset(f, 0, sizeof *f);
	value_copy(f, src);
	f->name = src->name ? strdup(src->name) : NULL;
	f->id = src->id;
	touch(m);
	return TIBRV_OK;
}

static tibrv_status msg_update(tibrvMsg m, const rv_field *src)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	uint32_t i;
	tibrv_status s = msg_find(m, src->name, src->id, &i);
	if (s == TIBRV_NOT_FOUND)
		return msg_add(m, src);
	if (s != TIBRV_OK)
		return s;
	rv_field *f = &m->fields[i];
	if (f->type != src->type)
		return TIBRV_INVALID_TYPE;
	rv_field value;
	memset(&value, 0, sizeof value);
	value_copy(&value, src);
	value.name = f->name;
	value.id = f->id;
	f->name = NULL;
	field_free(f);
	*f = value;
	touch(m);
	return TIBRV_OK;
}

/* Fills the caller's record from a stored field; a nested message's size is its byte size. */
static void field_out(const rv_field *f, rv_field *out)
{
	*out = *f;
	if (f->type == T_MSG)
		out->size = msg_size(f->data.msg);
}

static void msg_clear(tibrvMsg m)
{
	for (uint32_t i = 0; i < m->count; i++)
		field_free(&m->fields[i]);
	m->count = 0;
	free(m->send);
	free(m->reply);
	m->send = m->reply = NULL;
	touch(m);
}

static void msg_free(tibrvMsg m)
{
	if (!m)
		return;
	msg_clear(m);
	free(m->fields);
	free(m->cm_sender);
	for (size_t i = 0; i < m->ntexts; i++)
		free(m->texts[i]);
	free(m->texts);
	free(m->marks);
	free(m);
}

/* -- byte form -- */

typedef struct { unsigned char *p; size_t n, cap; } buf;

static void put(buf *b, const void *p, size_t n)
{
	if (b->n + n > b->cap) {
		b->cap = (b->n + n) * 2 + 64;
		b->p = realloc(b->p, b->cap);
	}
	if (n)
		memcpy(b->p + b->n, p, n);
	b->n += n;
}

static void put_be(buf *b, uint32_t v, int width)
{
	unsigned char c[4];
	for (int i = 0; i < width; i++)
		c[i] = (unsigned char)(v >> (8 * (width - 1 - i)));
	put(b, c, width);
}

static void encode(tibrvMsg m, buf *b);

static void encode_value(const rv_field *f, buf *b)
{
	switch (f->type) {
	case T_MSG:
		encode(f->data.msg, b);
		break;
	case T_DATETIME:
		put(b, &f->data.date.sec, 8);
		put(b, &f->data.date.nsec, 4);
		break;
	case T_STRING:
		put(b, f->data.str, strlen(f->data.str));
		break;
	case T_STRINGARRAY: case T_MSGARRAY:
		for (uint32_t i = 0; i < f->count; i++) {
			void *item = ((void *const *)f->data.array)[i];
			if (f->type == T_MSGARRAY)
				encode(item, b);
			else {
				put_be(b, (uint32_t)strlen(item), 4);
				put(b, item, strlen(item));
			}
		}
		break;
	default:
		if (scalar_width(f->type))
			put(b, &f->data, scalar_width(f->type));
		else
			put(b, f->data.buf, f->size);
		break;
	}
}

static void encode(tibrvMsg m, buf *b)
{
	size_t start = b->n;
	put_be(b, 0, 4);
	for (uint32_t i = 0; i < m->count; i++) {
		rv_field *f = &m->fields[i];
		size_t len = f->name ? strlen(f->name) : 0;
		unsigned char has = f->name != NULL;
		put(b, &has, 1);
		put_be(b, (uint32_t)len, 2);
		put(b, f->name, len);
		put_be(b, f->id, 2);
		put(b, &f->type, 1);
		put_be(b, f->count, 4);
		size_t at = b->n;
		put_be(b, 0, 4);
		encode_value(f, b);
		uint32_t vlen = (uint32_t)(b->n - at - 4);
		for (int k = 0; k < 4; k++)
			b->p[at + k] = (unsigned char)(vlen >> (8 * (3 - k)));
	}
	uint32_t total = (uint32_t)(b->n - start);
	for (int k = 0; k < 4; k++)
		b->p[start + k] = (unsigned char)(total >> (8 * (3 - k)));
}

static uint32_t get_be(const unsigned char *p, int width)
{
	uint32_t v = 0;
	for (int i = 0; i < width; i++)
		v = (v << 8) | p[i];
	return v;
}

static tibrvMsg decode(const unsigned char *p, size_t avail);

/* Decodes one value of n bytes into f (type and count set); 0 when malformed. */
static int decode_value(rv_field *f, const unsigned char *p, uint32_t n)
{
	switch (f->type) {
	case T_MSG:
		f->data.msg = decode(p, n);
		f->count = 1;
		return f->data.msg != NULL;
	case T_DATETIME:
		if (n != 12)
			return 0;
		memcpy(&f->data.date.sec, p, 8);
		memcpy(&f->data.date.nsec, p + 8, 4);
		f->size = 16;
		return 1;
	case T_STRING: {
		char *s = malloc(n + 1);
		memcpy(s, p, n);
		s[n] = 0;
		f->data.str = s;
		f->size = n + 1;
		return 1;
	}
	case T_STRINGARRAY: case T_MSGARRAY: {
		void **items = calloc(f->count ? f->count : 1, sizeof(void *));
		f->data.array = items;
		uint32_t at = 0;
		for (uint32_t i = 0; i < f->count; i++) {
			if (at + 4 > n) {
				f->count = i;
				return 0;
			}
			uint32_t len = get_be(p + at, 4);
			if (f->type == T_MSGARRAY) {
				if (len < 4 || at + len > n || !(items[i] = decode(p + at, len))) {
					f->count = i;
					return 0;
				}
				at += len;
			} else {
				if (at + 4 + len > n) {
					f->count = i;
					return 0;
				}
				char *s = malloc(len + 1);
				memcpy(s, p + at + 4, len);
				s[len] = 0;
				items[i] = s;
				at += 4 + len;
			}
		}
		f->size = f->count * (uint32_t)sizeof(void *);
		return at == n;
	}
	default:
		if (scalar_width(f->type)) {
			if (n != scalar_width(f->type))
				return 0;
			memcpy(&f->data, p, n);
			f->size = n;
			f->count = 1;
			return 1;
		}
		if (array_width(f->type) && n != f->count * array_width(f->type))
			return 0;
		if (!array_width(f->type) && !is_bytes_type(f->type))
			return 0;
		f->data.buf = n ? dup_bytes(p, n) : NULL;
		f->size = n;
		if (!array_width(f->type))
			f->count = 1;
		return 1;
	}
}

static tibrvMsg decode(const unsigned char *p, size_t avail)
{
	if (avail < 4)
		return NULL;
	uint32_t total = get_be(p, 4);
	if (total < 4 || total > avail)
		return NULL;
	tibrvMsg m = msg_new();
	uint32_t at = 4;
	while (at < total) {
		if (at + 3 > total)
			goto bad;
		int has = p[at];
		uint32_t nlen = get_be(p + at + 1, 2);
		at += 3;
		if (at + nlen + 2 + 1 + 8 > total)
			goto bad;
		rv_field f;
		memset(&f, 0, sizeof f);
		char *name = NULL;
		if (has) {
			name = malloc(nlen + 1);
			memcpy(name, p + at, nlen);
			name[nlen] = 0;
		}
		at += nlen;
		f.id = (uint16_t)get_be(p + at, 2);
		f.type = p[at + 2];
		f.count = get_be(p + at + 3, 4);
		uint32_t vlen = get_be(p + at + 7, 4);
		at += 11;
		if (at + vlen > total || !type_known(f.type)) {
			free(name);
			goto bad;
		}
		int ok = decode_value(&f, p + at, vlen);
		f.name = name;
		if (m->count == m->cap) {
			m->cap = m->cap ? m->cap * 2 : 8;
			m->fields = realloc(m->fields, m->cap * sizeof *m->fields);
		}
		m->fields[m->count++] = f;
		if (!ok)
			goto bad;
		at += vlen;
	}
	return m;
bad:
	msg_free(m);
	return NULL;
}

static uint32_t msg_size(tibrvMsg m)
{
	buf b = { 0 };
	encode(m, &b);
	free(b.p);
	return (uint32_t)b.n;
}

static tibrvMsg msg_copy(tibrvMsg m)
{
	buf b = { 0 };
	encode(m, &b);
	tibrvMsg c = decode(b.p, b.n);
	free(b.p);
	c->send = m->send ? strdup(m->send) : NULL;
	c->reply = m->reply ? strdup(m->reply) : NULL;
	if (m->labeled) {
		c->labeled = 1;
		c->cm_sender = strdup(m->cm_sender);
		c->cm_seq = m->cm_seq;
	}
	return c;
}

/* -- exported message calls -- */

tibrv_status tibrvMsg_CreateEx(tibrvMsg *msg, uint32_t initialSize)
{
	(void)initialSize;
	*msg = msg_new();
	return TIBRV_OK;
}

tibrv_status tibrvMsg_Destroy(tibrvMsg msg)
{
	if (!msg)
		return TIBRV_INVALID_MSG;
	msg_free(msg);
	return TIBRV_OK;
}

tibrv_status tibrvMsg_Reset(tibrvMsg msg)
{
	if (!msg)
		return TIBRV_INVALID_MSG;
	msg_clear(msg);
	return TIBRV_OK;
}

tibrv_status tibrvMsg_Expand(tibrvMsg msg, uint32_t additional)
{
	if (!msg)
		return TIBRV_INVALID_MSG;
	uint32_t more = additional / 16 + 1;
	msg->cap += more;
	msg->fields = realloc(msg->fields, msg->cap * sizeof *msg->fields);
	return TIBRV_OK;
}

static rv_field field_of(const char *name, int type, uint16_t id)
{
	rv_field f;
	memset(&f, 0, sizeof f);
	f.name = name;
	f.type = (uint8_t)type;
	f.id = id;
	f.count = 1;
	return f;
}

#define SCALAR_CALLS(Name, ctype, member, code) \
	tibrv_status tibrvMsg_Add##Name##Ex(tibrvMsg m, const char *n, ctype v, uint16_t id) \
	{ rv_field f = field_of(n, code, id); f.data.member = v; return msg_add(m, &f); } \
	tibrv_status tibrvMsg_Update##Name##Ex(tibrvMsg m, const char *n, ctype v, uint16_t id) \
	{ rv_field f = field_of(n, code, id); f.data.member = v; return msg_update(m, &f); }

SCALAR_CALLS(Bool, int32_t, boolean, T_BOOL)
SCALAR_CALLS(I8, int8_t, i8, T_I8)
SCALAR_CALLS(U8, uint8_t, u8, T_U8)
SCALAR_CALLS(I16, int16_t, i16, T_I16)
SCALAR_CALLS(U16, uint16_t, u16, T_U16)
SCALAR_CALLS(I32, int32_t, i32, T_I32)
SCALAR_CALLS(U32, uint32_t, u32, T_U32)
SCALAR_CALLS(I64, int64_t, i64, T_I64)
SCALAR_CALLS(U64, uint64_t, u64, T_U64)
SCALAR_CALLS(F32, float, f32, T_F32)
SCALAR_CALLS(F64, double, f64, T_F64)
SCALAR_CALLS(IPPort16, uint16_t, ipport16, T_IPPORT16)
SCALAR_CALLS(IPAddr32, uint32_t, ipaddr32, T_IPADDR32)

#define ARRAY_CALLS(Name, ctype, code) \
	tibrv_status tibrvMsg_Add##Name##Ex(tibrvMsg m, const char *n, const ctype *v, \
		uint32_t count, uint16_t id) \
	{ rv_field f = field_of(n, code, id); f.data.array = v; f.count = count; \
	  f.size = count * (uint32_t)sizeof(ctype); return msg_add(m, &f); } \
	tibrv_status tibrvMsg_Update##Name##Ex(tibrvMsg m, const char *n, const ctype *v, \
		uint32_t count, uint16_t id) \
	{ rv_field f = field_of(n, code, id); f.data.array = v; f.count = count; \
	  f.size = count * (uint32_t)sizeof(ctype); return msg_update(m, &f); }

ARRAY_CALLS(I8Array, int8_t, T_I8ARRAY)
ARRAY_CALLS(U8Array, uint8_t, T_U8ARRAY)
ARRAY_CALLS(I16Array, int16_t, T_I16ARRAY)
ARRAY_CALLS(U16Array, uint16_t, T_U16ARRAY)
ARRAY_CALLS(I32Array, int32_t, T_I32ARRAY)
ARRAY_CALLS(U32Array, uint32_t, T_U32ARRAY)
ARRAY_CALLS(I64Array, int64_t, T_I64ARRAY)
ARRAY_CALLS(U64Array, uint64_t, T_U64ARRAY)
ARRAY_CALLS(F32Array, float, T_F32ARRAY)
ARRAY_CALLS(F64Array, double, T_F64ARRAY)
ARRAY_CALLS(StringArray, char *, T_STRINGARRAY)
ARRAY_CALLS(MsgArray, tibrvMsg, T_MSGARRAY)

#define BYTES_CALLS(Name, code) \
	tibrv_status tibrvMsg_Add##Name##Ex(tibrvMsg m, const char *n, const void *v, \
		uint32_t size, uint16_t id) \
	{ rv_field f = field_of(n, code, id); f.data.buf = v; f.size = size; \
	  return msg_add(m, &f); } \
	tibrv_status tibrvMsg_Update##Name##Ex(tibrvMsg m, const char *n, const void *v, \
		uint32_t size, uint16_t id) \
	{ rv_field f = field_of(n, code, id); f.data.buf = v; f.size = size; \
	  return msg_update(m, &f); }

BYTES_CALLS(Opaque, T_OPAQUE)
BYTES_CALLS(Xml, T_XML)

#define POINTER_CALLS(Name, ctype, member, code) \
	tibrv_status tibrvMsg_Add##Name##Ex(tibrvMsg m, const char *n, ctype v, uint16_t id) \
	{ rv_field f = field_of(n, code, id); f.data.member = v; return msg_add(m, &f); } \
	tibrv_status tibrvMsg_Update##Name##Ex(tibrvMsg m, const char *n, ctype v, uint16_t id) \
	{ rv_field f = field_of(n, code, id); f.data.member = v; return msg_update(m, &f); }

POINTER_CALLS(String, const char *, str, T_STRING)
POINTER_CALLS(Msg, tibrvMsg, msg, T_MSG)

tibrv_status tibrvMsg_AddDateTimeEx(tibrvMsg m, const char *n, const rv_date *v, uint16_t id)
{
	rv_field f = field_of(n, T_DATETIME, id);
	f.data.date = *v;
	return msg_add(m, &f);
}

tibrv_status tibrvMsg_UpdateDateTimeEx(tibrvMsg m, const char *n, const rv_date *v, uint16_t id)
{
	rv_field f = field_of(n, T_DATETIME, id);
	f.data.date = *v;
	return msg_update(m, &f);
}

tibrv_status tibrvMsg_AddField(tibrvMsg m, const rv_field *field)
{
	return msg_add(m, field);
}

tibrv_status tibrvMsg_UpdateField(tibrvMsg m, const rv_field *field)
{
	return msg_update(m, field);
}

tibrv_status tibrvMsg_GetFieldEx(tibrvMsg m, const char *name, rv_field *out, uint16_t id)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	uint32_t i;
	tibrv_status s = msg_find(m, name, id, &i);
	if (s == TIBRV_OK)
		field_out(&m->fields[i], out);
	return s;
}

tibrv_status tibrvMsg_GetFieldByIndex(tibrvMsg m, rv_field *out, uint32_t index)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	if (index >= m->count)
		return TIBRV_NOT_FOUND;
	field_out(&m->fields[index], out);
	return TIBRV_OK;
}

tibrv_status tibrvMsg_GetFieldInstance(tibrvMsg m, const char *name, rv_field *out,
	uint32_t instance)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	uint32_t i;
	tibrv_status s = msg_find_instance(m, name, instance, &i);
	if (s == TIBRV_OK)
		field_out(&m->fields[i], out);
	return s;
}

static tibrv_status msg_remove_at(tibrvMsg m, tibrv_status found, uint32_t i)
{
	if (found != TIBRV_OK)
		return found;
	field_free(&m->fields[i]);
	memmove(&m->fields[i], &m->fields[i + 1], (m->count - i - 1) * sizeof *m->fields);
	m->count--;
	touch(m);
	return TIBRV_OK;
}

tibrv_status tibrvMsg_RemoveFieldEx(tibrvMsg m, const char *name, uint16_t id)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	uint32_t i = 0;
	tibrv_status s = msg_find(m, name, id, &i);
	return msg_remove_at(m, s, i);
}

tibrv_status tibrvMsg_RemoveFieldInstance(tibrvMsg m, const char *name, uint32_t instance)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	uint32_t i = 0;
	tibrv_status s = msg_find_instance(m, name, instance, &i);
	return msg_remove_at(m, s, i);
}

tibrv_status tibrvMsg_GetNumFields(tibrvMsg m, uint32_t *count)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	*count = m->count;
	return TIBRV_OK;
}

tibrv_status tibrvMsg_GetByteSize(tibrvMsg m, uint32_t *size)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	*size = msg_size(m);
	return TIBRV_OK;
}

tibrv_status tibrvMsg_GetAsBytes(tibrvMsg m, const void **bytes)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	buf b = { 0 };
	encode(m, &b);
	free(m->bytes);
	m->bytes = b.p;
	*bytes = b.p;
	return TIBRV_OK;
}

tibrv_status tibrvMsg_CreateFromBytes(tibrvMsg *msg, const void *bytes)
{
	if (!bytes)
		return TIBRV_INVALID_ARG;
	uint32_t total = get_be(bytes, 4);
	tibrvMsg m = decode(bytes, total);
	if (!m)
		return TIBRV_CORRUPT_MSG;
	*msg = m;
	return TIBRV_OK;
}

static void text_of(tibrvMsg m, buf *b);

static void text_value(const rv_field *f, buf *b)
{
	char s[96];
	s[0] = 0;
	switch (f->type) {
	case T_MSG: text_of(f->data.msg, b); return;
	case T_STRING: case T_XML:
		put(b, "\"", 1);
		put(b, f->data.buf, f->type == T_STRING ? strlen(f->data.str) : f->size);
		put(b, "\"", 1);
		return;
	case T_BOOL: strcpy(s, f->data.boolean ? "TRUE" : "FALSE"); break;
	case T_I8: sprintf(s, "%d", f->data.i8); break;
	case T_U8: sprintf(s, "%u", f->data.u8); break;
	case T_I16: sprintf(s, "%d", f->data.i16); break;
	case T_U16: sprintf(s, "%u", f->data.u16); break;
	case T_I32: sprintf(s, "%d", f->data.i32); break;
	case T_U32: sprintf(s, "%u", f->data.u32); break;
	case T_I64: sprintf(s, "%lld", (long long)f->data.i64); break;
	case T_U64: sprintf(s, "%llu", (unsigned long long)f->data.u64); break;
	case T_F32: sprintf(s, "%g", f->data.f32); break;
	case T_F64: sprintf(s, "%g", f->data.f64); break;
	case T_IPPORT16: sprintf(s, "%u", f->data.ipport16); break;
	case T_IPADDR32: {
		const unsigned char *a = (const unsigned char *)&f->data.ipaddr32;
		sprintf(s, "%u.%u.%u.%u", a[0], a[1], a[2], a[3]);
		break;
	}
	case T_DATETIME: {
		time_t t = (time_t)f->data.date.sec;
		struct tm tm;
		gmtime_r(&t, &tm);
		sprintf(s, "%04d-%02d-%02d %02d:%02d:%02d.%09uZ", tm.tm_year + 1900, tm.tm_mon + 1,
			tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec, f->data.date.nsec);
		break;
	}
	default:
		if (array_width(f->type) || f->type == T_STRINGARRAY || f->type == T_MSGARRAY) {
			put(b, "[", 1);
			for (uint32_t i = 0; i < f->count; i++) {
				rv_field e = field_of(NULL, 0, 0);
				const char *base = f->data.array;
				if (f->type == T_STRINGARRAY) {
					e.type = T_STRING;
					e.data.str = ((char *const *)base)[i];
				} else if (f->type == T_MSGARRAY) {
					e.type = T_MSG;
					e.data.msg = ((void *const *)base)[i];
				} else {
					e.type = (uint8_t)(f->type - T_I8ARRAY + T_I8);
					memcpy(&e.data, base + i * array_width(f->type), array_width(f->type));
				}
				if (i)
					put(b, " ", 1);
				text_value(&e, b);
			}
			put(b, "]", 1);
			return;
		}
		sprintf(s, "[%u bytes]", f->size);
		break;
	}
	put(b, s, strlen(s));
}

static void text_of(tibrvMsg m, buf *b)
{
	put(b, "{", 1);
	for (uint32_t i = 0; i < m->count; i++) {
		rv_field *f = &m->fields[i];
		if (i)
			put(b, " ", 1);
		if (f->name)
			put(b, f->name, strlen(f->name));
		put(b, "=", 1);
		text_value(f, b);
	}
	put(b, "}", 1);
}

tibrv_status tibrvMsg_ConvertToString(tibrvMsg m, const char **str)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	buf b = { 0 };
	text_of(m, &b);
	put(&b, "", 1);
	m->texts = realloc(m->texts, (m->ntexts + 1) * sizeof *m->texts);
	m->texts[m->ntexts++] = (char *)b.p;
	*str = (char *)b.p;
	return TIBRV_OK;
}

tibrv_status tibrvMsg_MarkReferences(tibrvMsg m)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	m->marks = realloc(m->marks, (m->nmarks + 1) * sizeof *m->marks);
	m->marks[m->nmarks++] = m->ntexts;
	return TIBRV_OK;
}

tibrv_status tibrvMsg_ClearReferences(tibrvMsg m)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	size_t from = m->nmarks ? m->marks[--m->nmarks] : 0;
	while (m->ntexts > from)
		free(m->texts[--m->ntexts]);
	return TIBRV_OK;
}

static tibrv_status set_subject(tibrvMsg m, char **slot, const char *subject)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	if (subject && !rv_subject_valid(subject, 1))
		return TIBRV_INVALID_SUBJECT;
	free(*slot);
	*slot = subject ? strdup(subject) : NULL;
	return TIBRV_OK;
}

static tibrv_status get_subject(tibrvMsg m, char *slot, const char **subject)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	if (!slot)
		return TIBRV_NOT_FOUND;
	*subject = slot;
	return TIBRV_OK;
}

tibrv_status tibrvMsg_SetSendSubject(tibrvMsg m, const char *s) { return set_subject(m, m ? &m->send : NULL, s); }
tibrv_status tibrvMsg_SetReplySubject(tibrvMsg m, const char *s) { return set_subject(m, m ? &m->reply : NULL, s); }
tibrv_status tibrvMsg_GetSendSubject(tibrvMsg m, const char **s) { return get_subject(m, m ? m->send : NULL, s); }
tibrv_status tibrvMsg_GetReplySubject(tibrvMsg m, const char **s) { return get_subject(m, m ? m->reply : NULL, s); }

tibrv_status tibrvMsg_Detach(tibrvMsg m)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	m->in_dispatch = 0;
	return TIBRV_OK;
}

tibrv_status tibrvMsg_SetOpaqueHandlers(uint8_t typeID)
{
	if (typeID < 128)
		return TIBRV_INVALID_ARG;
	custom_types[typeID] = 1;
	return TIBRV_OK;
}

tibrv_status tibrvMsg_GetClosure(tibrvMsg m, void **closure)
{
	if (!m)
		return TIBRV_INVALID_MSG;
	if (!m->delivered)
		return TIBRV_NOT_FOUND;
	*closure = m->closure;
	return TIBRV_OK;
}

void rv_msg_set_label(tibrvMsg m, const char *sender, uint64_t seq)
{
	free(m->cm_sender);
	m->cm_sender = strdup(sender);
	m->cm_seq = seq;
	m->labeled = 1;
}

int rv_msg_get_label(tibrvMsg m, const char **sender, uint64_t *seq)
{
	if (!m || !m->labeled)
		return 0;
	*sender = m->cm_sender;
	*seq = m->cm_seq;
	return 1;
}

int rv_subject_valid(const char *s, int wildcards)
{
	size_t n = strlen(s);
	if (n == 0 || n > 255)
		return 0;
	const char *e = s;
	while (1) {
		const char *dot = strchr(e, '.');
		size_t len = dot ? (size_t)(dot - e) : strlen(e);
		if (len == 0)
			return 0;
		int star = len == 1 && *e == '*', gt = len == 1 && *e == '>';
		if ((star || gt) && !wildcards)
			return 0;
		if (gt && dot)
			return 0;
		if (!dot)
			return 1;
		e = dot + 1;
	}
}

int rv_subject_match(const char *p, const char *s)
{
	while (1) {
		const char *pd = strchr(p, '.'), *sd = strchr(s, '.');
		size_t pl = pd ? (size_t)(pd - p) : strlen(p), sl = sd ? (size_t)(sd - s) : strlen(s);
		if (pl == 1 && *p == '>' && !pd)
			return 1;
		if (!(pl == 1 && *p == '*') && (pl != sl || strncmp(p, s, pl)))
			return 0;
		if (!pd || !sd)
			return !pd && !sd;
		p = pd + 1;
		s = sd + 1;
	}
}

/* ---- 3. queues, groups and dispatch ---- */

typedef struct {
	char *name;
	uint32_t priority;
	int strategy;
	uint32_t max, discard;
	rv_event *head, *tail;
	uint32_t count, signals;
} queue;

typedef struct {
	uint32_t *queues;
	uint32_t n, turn, signals;
} group;

static _Thread_local void *thread_key;

static void event_drop(rv_event *ev)
{
	ev->drop(ev);
}

static rv_event *queue_pop(queue *q)
{
	rv_event *ev = q->head;
	q->head = ev->next;
	if (!q->head)
		q->tail = NULL;
	q->count--;
	ev->next = NULL;
	return ev;
}

static void queue_free(void *p)
{
	queue *q = p;
	while (q->head)
		event_drop(queue_pop(q));
	free(q->name);
	free(q);
}

static void group_free(void *p)
{
	group *g = p;
	free(g->queues);
	free(g);
}

static queue *queue_new(void)
{
	queue *q = calloc(1, sizeof *q);
	q->name = strdup("tibrvQueue");
	q->priority = 1;
	return q;
}

tibrv_status rv_enqueue(uint32_t id, rv_event *ev)
{
	queue *q = rv_handle_get(id, RV_QUEUE);
	if (!q) {
		event_drop(ev);
		return TIBRV_INVALID_QUEUE;
	}
	if (q->strategy && q->max > 0 && q->count >= q->max) {
		if (q->strategy == 1) {
			event_drop(ev);
			return TIBRV_OK;
		}
		for (uint32_t k = 0; k < q->discard && q->head; k++) {
			if (q->strategy == 2)
				event_drop(queue_pop(q));
			else {
				rv_event **pp = &q->head, *prev = NULL;
				while ((*pp)->next) {
					prev = *pp;
					pp = &(*pp)->next;
				}
				event_drop(*pp);
				*pp = NULL;
				q->tail = prev;
				q->count--;
			}
		}
	}
	ev->next = NULL;
	if (q->tail)
		q->tail->next = ev;
	else
		q->head = ev;
	q->tail = ev;
	q->count++;
	rv_broadcast();
	return TIBRV_OK;
}

void rv_drop_events(uint32_t owner)
{
	for (uint32_t id = 0; id < handle_cap; id++) {
		if (handles[id].kind != RV_QUEUE)
			continue;
		queue *q = handles[id].obj;
		rv_event **pp = &q->head;
		q->tail = NULL;
		while (*pp) {
			if ((*pp)->owner == owner) {
				rv_event *ev = *pp;
				*pp = ev->next;
				q->count--;
				event_drop(ev);
			} else {
				q->tail = *pp;
				pp = &(*pp)->next;
			}
		}
	}
}

#define NEED_OPEN() do { if (!opens) { rv_unlock(); return TIBRV_NOT_INITIALIZED; } } while (0)

/* Locks and finds handle id of a kind; on failure unlocks and says why. */
static tibrv_status locked_get(uint32_t id, int kind, tibrv_status invalid, void **obj)
{
	rv_lock();
	*obj = opens ? rv_handle_get(id, kind) : NULL;
	if (*obj)
		return TIBRV_OK;
	rv_unlock();
	return opens ? invalid : TIBRV_NOT_INITIALIZED;
}

static tibrv_status queue_call(uint32_t id, queue **q)
{
	void *obj;
	tibrv_status s = locked_get(id, RV_QUEUE, TIBRV_INVALID_QUEUE, &obj);
	*q = obj;
	return s;
}

tibrv_status tibrvQueue_Create(uint32_t *id)
{
	rv_lock();
	NEED_OPEN();
	*id = rv_handle_new(RV_QUEUE, queue_new(), queue_free);
	rv_unlock();
	return TIBRV_OK;
}

tibrv_status tibrvQueue_DestroyEx(uint32_t id, void (*done)(uint32_t, void *))
{
	rv_lock();
	NEED_OPEN();
	if (id == RV_DEFAULT_QUEUE) {
		rv_unlock();
		return TIBRV_NOT_PERMITTED;
	}
	queue *q = rv_handle_get(id, RV_QUEUE);
	if (!q) {
		rv_unlock();
		return TIBRV_INVALID_QUEUE;
	}
	rv_handle_remove(id);
	queue_free(q);
	for (uint32_t h = 0; h < handle_cap; h++) {
		if (handles[h].kind != RV_GROUP)
			continue;
		group *g = handles[h].obj;
		for (uint32_t i = 0; i < g->n; i++)
			if (g->queues[i] == id)
				g->queues[i--] = g->queues[--g->n];
	}
	rv_broadcast();
	rv_unlock();
	if (done)
		done(id, NULL);
	return TIBRV_OK;
}

tibrv_status tibrvQueue_GetCount(uint32_t id, uint32_t *count)
{
	queue *q;
	tibrv_status s = queue_call(id, &q);
	if (s)
		return s;
	*count = q->count;
	rv_unlock();
	return TIBRV_OK;
}

tibrv_status tibrvQueue_GetName(uint32_t id, const char **name)
{
	queue *q;
	tibrv_status s = queue_call(id, &q);
	if (s)
		return s;
	*name = q->name;
	rv_unlock();
	return TIBRV_OK;
}

tibrv_status tibrvQueue_SetName(uint32_t id, const char *name)
{
	queue *q;
	tibrv_status s = queue_call(id, &q);
	if (s)
		return s;
	if (name) {
		free(q->name);
		q->name = strdup(name);
	} else
		s = TIBRV_INVALID_ARG;
	rv_unlock();
	return s;
}

tibrv_status tibrvQueue_GetPriority(uint32_t id, uint32_t *priority)
{
	queue *q;
	tibrv_status s = queue_call(id, &q);
	if (s)
		return s;
	*priority = q->priority;
	rv_unlock();
	return TIBRV_OK;
}

tibrv_status tibrvQueue_SetPriority(uint32_t id, uint32_t priority)
{
	queue *q;
	tibrv_status s = queue_call(id, &q);
	if (s)
		return s;
	q->priority = priority;
	rv_unlock();
	return TIBRV_OK;
}

tibrv_status tibrvQueue_GetLimitPolicy(uint32_t id, int *strategy, uint32_t *max,
	uint32_t *discard)
{
	queue *q;
	tibrv_status s = queue_call(id, &q);
	if (s)
		return s;
	*strategy = q->strategy;
	*max = q->max;
	*discard = q->discard;
	rv_unlock();
	return TIBRV_OK;
}

tibrv_status tibrvQueue_SetLimitPolicy(uint32_t id, int strategy, uint32_t max, uint32_t discard)
{
	queue *q;
	tibrv_status s = queue_call(id, &q);
	if (s)
		return s;
	if (strategy < 0 || strategy > 3)
		s = TIBRV_INVALID_ARG;
	else if (strategy && (max == 0 || discard == 0))
		s = TIBRV_ARG_CONFLICT;
	else {
		q->strategy = strategy;
		q->max = max;
		q->discard = discard;
	}
	rv_unlock();
	return s;
}

/* -- listener events; the vector rule takes the vector events right behind in one call -- */

typedef struct {
	rv_event base;
	tibrvMsg msg;
	void *cb;
	int vector;
} msg_event;

static void msg_event_drop(rv_event *ev)
{
	msg_free(((msg_event *)ev)->msg);
	free(ev);
}

static void msg_event_fire(rv_event *ev)
{
	msg_event *me = (msg_event *)ev;
	tibrvMsg m = me->msg;
	m->in_dispatch = 1;
	((void (*)(uint32_t, tibrvMsg, void *))me->cb)(ev->owner, m, m->closure);
	if (m->in_dispatch)
		msg_free(m);
	free(me);
}

static void vector_fire(msg_event **batch, uint32_t n)
{
	tibrvMsg *msgs = malloc(n * sizeof *msgs);
	for (uint32_t i = 0; i < n; i++) {
		msgs[i] = batch[i]->msg;
		msgs[i]->in_dispatch = 1;
	}
	((void (*)(tibrvMsg *, uint32_t))batch[0]->cb)(msgs, n);
	for (uint32_t i = 0; i < n; i++) {
		if (msgs[i]->in_dispatch)
			msg_free(msgs[i]);
		free(batch[i]);
	}
	free(msgs);
}

/* Takes the next event of q (with its vector batch) and runs it after unlocking. */
static tibrv_status take_and_run(queue *q)
{
	rv_event *ev = queue_pop(q);
	if (ev->fire != msg_event_fire || !((msg_event *)ev)->vector) {
		rv_unlock();
		ev->fire(ev);
		return TIBRV_OK;
	}
	msg_event **batch = malloc((q->count + 1) * sizeof *batch);
	uint32_t n = 0;
	batch[n++] = (msg_event *)ev;
	while (q->head && q->head->fire == msg_event_fire && ((msg_event *)q->head)->vector
		&& ((msg_event *)q->head)->cb == batch[0]->cb)
		batch[n++] = (msg_event *)queue_pop(q);
	rv_unlock();
	vector_fire(batch, n);
	free(batch);
	return TIBRV_OK;
}

tibrv_status tibrvQueueGroup_Create(uint32_t *id)
{
	rv_lock();
	NEED_OPEN();
	*id = rv_handle_new(RV_GROUP, calloc(1, sizeof(group)), group_free);
	rv_unlock();
	return TIBRV_OK;
}

tibrv_status tibrvQueueGroup_Destroy(uint32_t id)
{
	rv_lock();
	NEED_OPEN();
	group *g = rv_handle_get(id, RV_GROUP);
	if (!g) {
		rv_unlock();
		return TIBRV_INVALID_QUEUE_GROUP;
	}
	rv_handle_remove(id);
	group_free(g);
	rv_broadcast();
	rv_unlock();
	return TIBRV_OK;
}

static tibrv_status group_find(uint32_t gid, uint32_t qid, group **g, int *at)
{
	rv_lock();
	NEED_OPEN();
	*g = rv_handle_get(gid, RV_GROUP);
	if (!*g) {
		rv_unlock();
		return TIBRV_INVALID_QUEUE_GROUP;
	}
	if (!rv_handle_get(qid, RV_QUEUE)) {
		rv_unlock();
		return TIBRV_INVALID_QUEUE;
	}
	*at = -1;
	for (uint32_t i = 0; i < (*g)->n; i++)
		if ((*g)->queues[i] == qid)
			*at = (int)i;
	return TIBRV_OK;
}

tibrv_status tibrvQueueGroup_Add(uint32_t gid, uint32_t qid)
{
	group *g;
	int at;
	tibrv_status s = group_find(gid, qid, &g, &at);
	if (s)
		return s;
	if (at < 0) {
		g->queues = realloc(g->queues, (g->n + 1) * sizeof *g->queues);
		g->queues[g->n++] = qid;
		rv_broadcast();
	}
	rv_unlock();
	return TIBRV_OK;
}

tibrv_status tibrvQueueGroup_Remove(uint32_t gid, uint32_t qid)
{
	group *g;
	int at;
	tibrv_status s = group_find(gid, qid, &g, &at);
	if (s)
		return s;
	if (at < 0)
		s = TIBRV_INVALID_QUEUE;
	else
		memmove(&g->queues[at], &g->queues[at + 1], (g->n - at - 1) * sizeof *g->queues), g->n--;
	rv_unlock();
	return s;
}

/* The member queue a group dispatches next: the highest priority non-empty one, equal
 * priorities taken in turn; NULL when all are empty. */
static queue *group_pick(group *g)
{
	queue *best = NULL;
	uint32_t best_at = 0;
	for (uint32_t k = 0; k < g->n; k++) {
		uint32_t i = (g->turn + k) % g->n;
		queue *q = rv_handle_get(g->queues[i], RV_QUEUE);
		if (q && q->head && (!best || q->priority > best->priority)) {
			best = q;
			best_at = i;
		}
	}
	if (best)
		g->turn = best_at + 1;
	return best;
}

/* Dispatches one event (or consumes one signal) of a queue or a group. */
static tibrv_status timed_dispatch(uint32_t id, int kind, double timeout)
{
	rv_lock();
	NEED_OPEN();
	double deadline = deadline_of(timeout);
	for (;;) {
		void *obj = rv_handle_get(id, kind);
		if (!obj) {
			rv_unlock();
			if (!opens)
				return TIBRV_NOT_INITIALIZED;
			return kind == RV_QUEUE ? TIBRV_INVALID_QUEUE : TIBRV_INVALID_QUEUE_GROUP;
		}
		uint32_t *signals = kind == RV_QUEUE ? &((queue *)obj)->signals : &((group *)obj)->signals;
		if (*signals) {
			(*signals)--;
			rv_unlock();
			return TIBRV_OK;
		}
		queue *q = kind == RV_QUEUE ? obj : group_pick(obj);
		if (q && q->head)
			return take_and_run(q);
		if (timeout == 0 || !wait_until(deadline)) {
			rv_unlock();
			return TIBRV_TIMEOUT;
		}
	}
}

tibrv_status tibrvQueue_TimedDispatch(uint32_t id, double timeout)
{
	return timed_dispatch(id, RV_QUEUE, timeout);
}

tibrv_status tibrvQueueGroup_TimedDispatch(uint32_t id, double timeout)
{
	return timed_dispatch(id, RV_GROUP, timeout);
}

tibrv_status _tibrvDispatchable_SetThreadKey(void *key)
{
	if (!key)
		return TIBRV_INVALID_ARG;
	thread_key = key;
	return TIBRV_OK;
}

tibrv_status _tibrvDispatchable_Signal(uint32_t id)
{
	rv_lock();
	queue *q = rv_handle_get(id, RV_QUEUE);
	group *g = rv_handle_get(id, RV_GROUP);
	tibrv_status s = TIBRV_OK;
	if (q)
		q->signals++;
	else if (g)
		g->signals++;
	else
		s = TIBRV_INVALID_DISPATCHABLE;
	rv_broadcast();
	rv_unlock();
	return s;
}

/* ---- 4. transports and listeners; 5. virtual circuits ---- */

enum { NET = 1, INTRA, VC };

typedef struct {
	int type;
	char *service, *network, *daemon, *description;
	double reliability;
	int batch_mode;
	uint32_t batch_size, inboxes;
	uint32_t base;              /* VC: the net transport it was made on */
	int accept;                 /* VC: made by CreateAcceptVc */
	char *connect_subject;      /* VC */
	uint32_t partner;           /* VC: 0 until connected */
} transport;

typedef struct {
	uint32_t queue, transport;
	char *subject;
	void *cb;
	void *closure;
	int vector;
} listener;

typedef struct request {
	struct request *next;
	uint32_t transport;
	const char *inbox;
	tibrvMsg reply;
} request;

static request *requests;

static void transport_free(void *p)
{
	transport *t = p;
	free(t->service);
	free(t->network);
	free(t->daemon);
	free(t->description);
	free(t->connect_subject);
	free(t);
}

static void listener_free(void *p)
{
	listener *l = p;
	free(l->subject);
	free(l);
}

static transport *transport_new(int type)
{
	transport *t = calloc(1, sizeof *t);
	t->type = type;
	t->description = strdup("");
	return t;
}

static void open_objects(void)
{
	handle_set(RV_DEFAULT_QUEUE, RV_QUEUE, queue_new(), queue_free);
	queue *q = handles[RV_DEFAULT_QUEUE].obj;
	free(q->name);
	q->name = strdup("tibrvDefaultQueue");
	handle_set(RV_INTRA_TRANSPORT, RV_TRANSPORT, transport_new(INTRA), transport_free);
}

static void close_objects(void)
{
	for (request *r = requests; r; r = r->next)
		r->transport = 0;
}

int rv_transport_is_net(uint32_t id)
{
	transport *t = rv_handle_get(id, RV_TRANSPORT);
	return t && t->type == NET;
}

int rv_same_bus(uint32_t a, uint32_t b)
{
	transport *x = rv_handle_get(a, RV_TRANSPORT), *y = rv_handle_get(b, RV_TRANSPORT);
	if (!x || !y)
		return 0;
	if (x->type == VC)
		return a == b || x->partner == b;
	if (x->type != y->type)
		return 0;
	return x->type == INTRA || (!strcmp(x->service, y->service) && !strcmp(x->network, y->network));
}

/* Whether a message sent on `from` reaches listeners on `to`. */
static int reaches(uint32_t from, uint32_t to)
{
	transport *f = rv_handle_get(from, RV_TRANSPORT);
	if (f && f->type == VC)
		return f->partner == to;
	return rv_same_bus(from, to);
}

static tibrv_status transport_call(uint32_t id, transport **t)
{
	void *obj;
	tibrv_status s = locked_get(id, RV_TRANSPORT, TIBRV_INVALID_TRANSPORT, &obj);
	*t = obj;
	return s;
}

static int all_digits(const char *s)
{
	if (!*s)
		return 0;
	for (; *s; s++)
		if (*s < '0' || *s > '9')
			return 0;
	return 1;
}

static int port_ok(const char *s)
{
	return all_digits(s) && strlen(s) <= 5 && atoi(s) >= 1 && atoi(s) <= 65535;
}

static int local_host(const char *host)
{
	char me[256] = "";
	gethostname(me, sizeof me - 1);
	return !strcmp(host, "localhost") || !strncmp(host, "127.", 4) || !strcmp(host, me);
}

tibrv_status tibrvTransport_Create(uint32_t *id, const char *service, const char *network,
	const char *daemon)
{
	if (!service || !*service)
		service = "7500";
	if (!network)
		network = "";
	if (!daemon)
		daemon = "tcp:7500";
	rv_lock();
	NEED_OPEN();
	tibrv_status s = TIBRV_OK;
	if (!port_ok(service) && !getservbyname(service, "udp"))
		s = TIBRV_SERVICE_NOT_FOUND;
	int ssl = !strncmp(daemon, "ssl:", 4);
	if (s == TIBRV_OK) {
		const char *rest = daemon + 4, *colon = strrchr(rest, ':');
		if (strncmp(daemon, "tcp:", 4) && !ssl)
			s = TIBRV_DAEMON_NOT_FOUND;
		else if (!port_ok(colon ? colon + 1 : rest) || (ssl && !colon) || colon == rest)
			s = TIBRV_DAEMON_NOT_FOUND;
		else if (colon) {
			char host[256];
			size_t n = (size_t)(colon - rest);
			snprintf(host, sizeof host, "%.*s", (int)n, rest);
			if (!local_host(host))
				s = TIBRV_DAEMON_NOT_CONNECTED;
		}
	}
	if (s == TIBRV_OK && ssl && !sd_user)
		s = TIBRV_NOT_PERMITTED;
	if (s == TIBRV_OK) {
		transport *t = transport_new(NET);
		t->service = strdup(service);
		t->network = strdup(network);
		t->daemon = strdup(daemon);
		*id = rv_handle_new(RV_TRANSPORT, t, transport_free);
	}
	rv_unlock();
	return s;
}

tibrv_status tibrvTransport_CreateLicensed(uint32_t *id, const char *service, const char *network,
	const char *daemon, const char *licenseTicket)
{
	(void)id; (void)service; (void)network; (void)daemon; (void)licenseTicket;
	return TIBRV_NOT_PERMITTED;
}

static void listener_remove(uint32_t id)
{
	rv_handle_remove(id);
	rv_drop_events(id);
}

tibrv_status tibrvTransport_Destroy(uint32_t id)
{
	transport *t;
	tibrv_status s = transport_call(id, &t);
	if (s)
		return s;
	if (id == RV_INTRA_TRANSPORT) {
		rv_unlock();
		return TIBRV_NOT_PERMITTED;
	}
	for (uint32_t h = 0; h < handle_cap; h++) {
		if (handles[h].kind == RV_LISTENER && ((listener *)handles[h].obj)->transport == id) {
			listener *l = handles[h].obj;
			listener_remove(h);
			listener_free(l);
		}
	}
	rv_handle_remove(id);
	transport_free(t);
	rv_broadcast();
	rv_unlock();
	return TIBRV_OK;
}

static tibrv_status get_text(uint32_t id, int which, const char **out)
{
	transport *t;
	tibrv_status s = transport_call(id, &t);
	if (s)
		return s;
	const char *v = which == 0 ? t->service : which == 1 ? t->network
		: which == 2 ? t->daemon : t->description;
	*out = v ? v : "";
	rv_unlock();
	return TIBRV_OK;
}

tibrv_status tibrvTransport_GetService(uint32_t t, const char **s) { return get_text(t, 0, s); }
tibrv_status tibrvTransport_GetNetwork(uint32_t t, const char **s) { return get_text(t, 1, s); }
tibrv_status tibrvTransport_GetDaemon(uint32_t t, const char **s) { return get_text(t, 2, s); }
tibrv_status tibrvTransport_GetDescription(uint32_t t, const char **s) { return get_text(t, 3, s); }

tibrv_status tibrvTransport_SetDescription(uint32_t id, const char *description)
{
	transport *t;
	tibrv_status s = transport_call(id, &t);
	if (s)
		return s;
	free(t->description);
	t->description = strdup(description ? description : "");
	rv_unlock();
	return TIBRV_OK;
}

tibrv_status tibrvTransport_RequestReliability(uint32_t id, double reliability)
{
	transport *t;
	tibrv_status s = transport_call(id, &t);
	if (s)
		return s;
	if (reliability < 0)
		s = TIBRV_INVALID_ARG;
	else
		t->reliability = reliability;
	rv_unlock();
	return s;
}

tibrv_status tibrvTransport_SetBatchMode(uint32_t id, int mode)
{
	transport *t;
	tibrv_status s = transport_call(id, &t);
	if (s)
		return s;
	if (mode != 0 && mode != 1)
		s = TIBRV_INVALID_ARG;
	else
		t->batch_mode = mode;
	rv_unlock();
	return s;
}

tibrv_status tibrvTransport_SetBatchSize(uint32_t id, uint32_t size)
{
	transport *t;
	tibrv_status s = transport_call(id, &t);
	if (s)
		return s;
	t->batch_size = size;
	rv_unlock();
	return TIBRV_OK;
}

static int make_inbox(uint32_t id, transport *t, char *out, uint32_t limit)
{
	int n = snprintf(out, limit, "_INBOX.%u.%u", id, ++t->inboxes);
	return n >= 0 && (uint32_t)n < limit;
}

tibrv_status tibrvTransport_CreateInbox(uint32_t id, char *out, uint32_t limit)
{
	transport *t;
	tibrv_status s = transport_call(id, &t);
	if (s)
		return s;
	if (!make_inbox(id, t, out, limit))
		s = TIBRV_INSUFFICIENT_BUFFER;
	rv_unlock();
	return s;
}

/* The transport an inbox subject was made on, or 0. */
static uint32_t inbox_owner(const char *subject)
{
	if (strncmp(subject, "_INBOX.", 7))
		return 0;
	return (uint32_t)strtoul(subject + 7, NULL, 10);
}

/* Sends msg on transport `from`: under the lock. */
static tibrv_status deliver(uint32_t from, tibrvMsg msg)
{
	transport *t = rv_handle_get(from, RV_TRANSPORT);
	if (!t)
		return TIBRV_INVALID_TRANSPORT;
	if (!msg)
		return TIBRV_INVALID_MSG;
	if (!msg->send)
		return TIBRV_ARG_CONFLICT;
	if (!rv_subject_valid(msg->send, 0))
		return TIBRV_INVALID_SUBJECT;
	if (t->type == VC && !rv_handle_get(t->partner, RV_TRANSPORT))
		return TIBRV_VC_NOT_CONNECTED;
	uint32_t owner = inbox_owner(msg->send);
	for (request *r = requests; r; r = r->next) {
		if (!r->reply && r->transport && !strcmp(r->inbox, msg->send)
			&& reaches(from, r->transport)) {
			r->reply = msg_copy(msg);
			rv_broadcast();
			break;
		}
	}
	for (uint32_t h = 0; h < handle_cap; h++) {
		if (handles[h].kind != RV_LISTENER)
			continue;
		listener *l = handles[h].obj;
		if (!reaches(from, l->transport) || (owner && owner != l->transport)
			|| !rv_subject_match(l->subject, msg->send)
			|| !rv_handle_get(l->queue, RV_QUEUE))
			continue;
		msg_event *ev = calloc(1, sizeof *ev);
		ev->base.owner = h;
		ev->base.fire = msg_event_fire;
		ev->base.drop = msg_event_drop;
		ev->msg = msg_copy(msg);
		ev->msg->delivered = 1;
		ev->msg->closure = l->closure;
		ev->cb = l->cb;
		ev->vector = l->vector;
		rv_enqueue(l->queue, &ev->base);
	}
	return TIBRV_OK;
}

tibrv_status tibrvTransport_Send(uint32_t id, tibrvMsg msg)
{
	rv_lock();
	NEED_OPEN();
	tibrv_status s = deliver(id, msg);
	rv_unlock();
	return s;
}

tibrv_status tibrvTransport_Sendv(uint32_t id, tibrvMsg *msgs, uint32_t n)
{
	transport *t;
	tibrv_status s = transport_call(id, &t);
	if (s)
		return s;
	if (n == 0)
		s = TIBRV_INVALID_ARG;
	for (uint32_t i = 0; s == TIBRV_OK && i < n; i++) {
		if (!msgs[i] || !msgs[i]->send)
			s = msgs[i] ? TIBRV_ARG_CONFLICT : TIBRV_INVALID_MSG;
		else if (!rv_subject_valid(msgs[i]->send, 0))
			s = TIBRV_INVALID_SUBJECT;
	}
	for (uint32_t i = 0; s == TIBRV_OK && i < n; i++)
		s = deliver(id, msgs[i]);
	rv_unlock();
	return s;
}

tibrv_status tibrvTransport_SendRequest(uint32_t id, tibrvMsg msg, tibrvMsg *reply, double timeout)
{
	transport *t;
	tibrv_status s = transport_call(id, &t);
	if (s)
		return s;
	*reply = NULL;
	if (!msg) {
		rv_unlock();
		return TIBRV_INVALID_MSG;
	}
	char inbox[64];
	make_inbox(id, t, inbox, sizeof inbox);
	free(msg->reply);
	msg->reply = strdup(inbox);
	request r = { requests, id, inbox, NULL };
	requests = &r;
	s = deliver(id, msg);
	double deadline = deadline_of(timeout);
	while (s == TIBRV_OK && !r.reply) {
		if (!r.transport || !rv_handle_get(id, RV_TRANSPORT))
			s = TIBRV_INVALID_TRANSPORT;
		else if (timeout == 0 || !wait_until(deadline))
			s = TIBRV_TIMEOUT;
	}
	request **pp = &requests;
	while (*pp != &r)
		pp = &(*pp)->next;
	*pp = r.next;
	if (s == TIBRV_OK) {
		*reply = r.reply;
	} else if (r.reply)
		msg_free(r.reply);
	rv_unlock();
	return s;
}

tibrv_status tibrvTransport_SendReply(uint32_t id, tibrvMsg reply, tibrvMsg request_)
{
	rv_lock();
	NEED_OPEN();
	tibrv_status s;
	if (!reply || !request_)
		s = TIBRV_INVALID_MSG;
	else if (!request_->reply)
		s = TIBRV_ARG_CONFLICT;
	else {
		free(reply->send);
		reply->send = strdup(request_->reply);
		s = deliver(id, reply);
	}
	rv_unlock();
	return s;
}

tibrv_status tibrvTransport_SendAdvisory(uint32_t id, const char *cls, const char *source,
	const char *name, const char *description)
{
	char subject[512];
	snprintf(subject, sizeof subject, "_RV.%s.%s.%s", cls ? cls : "", source ? source : "",
		name ? name : "");
	tibrvMsg m = msg_new();
	m->send = strdup(subject);
	if (description) {
		rv_field f = field_of("description", T_STRING, 0);
		f.data.str = description;
		msg_add(m, &f);
	}
	rv_lock();
	NEED_OPEN();
	tibrv_status s = deliver(id, m);
	rv_unlock();
	msg_free(m);
	return s;
}

static tibrv_status create_listener(uint32_t *e, uint32_t qid, void *cb, uint32_t tid,
	const char *subject, const void *closure, int vector)
{
	rv_lock();
	NEED_OPEN();
	rv_cm_head *cm = rv_handle_get(tid, RV_CM);
	if (cm)
		tid = cm->base;
	tibrv_status s = TIBRV_OK;
	if (!rv_handle_get(qid, RV_QUEUE))
		s = TIBRV_INVALID_QUEUE;
	else if (!rv_handle_get(tid, RV_TRANSPORT))
		s = TIBRV_INVALID_TRANSPORT;
	else if (!subject || !rv_subject_valid(subject, 1))
		s = TIBRV_INVALID_SUBJECT;
	else if (!cb)
		s = TIBRV_INVALID_ARG;
	else {
		listener *l = calloc(1, sizeof *l);
		*l = (listener){ qid, tid, strdup(subject), cb, (void *)closure, vector };
		*e = rv_handle_new(RV_LISTENER, l, listener_free);
	}
	rv_unlock();
	return s;
}

tibrv_status tibrvEvent_CreateListener(uint32_t *e, uint32_t queue,
	void (*cb)(uint32_t, tibrvMsg, void *), uint32_t transport, const char *subject,
	const void *closure)
{
	return create_listener(e, queue, (void *)cb, transport, subject, closure, 0);
}

tibrv_status tibrvEvent_CreateVectorListener(uint32_t *e, uint32_t queue,
	void (*cb)(tibrvMsg *, uint32_t), uint32_t transport, const char *subject,
	const void *closure)
{
	return create_listener(e, queue, (void *)cb, transport, subject, closure, 1);
}

tibrv_status tibrvEvent_DestroyEx(uint32_t e, void (*done)(uint32_t, void *))
{
	rv_lock();
	NEED_OPEN();
	listener *l = rv_handle_get(e, RV_LISTENER);
	if (!l) {
		rv_unlock();
		return TIBRV_INVALID_EVENT;
	}
	listener_remove(e);
	listener_free(l);
	rv_unlock();
	if (done)
		done(e, NULL);
	return TIBRV_OK;
}

tibrv_status tibrvTransport_CreateAcceptVc(uint32_t *vc, const char **connectSubject, uint32_t id)
{
	transport *t;
	tibrv_status s = transport_call(id, &t);
	if (s)
		return s;
	if (t->type != NET) {
		rv_unlock();
		return TIBRV_INVALID_TRANSPORT;
	}
	transport *v = transport_new(VC);
	v->base = id;
	v->accept = 1;
	*vc = rv_handle_new(RV_TRANSPORT, v, transport_free);
	char subject[64];
	snprintf(subject, sizeof subject, "_VC.CONNECT.%u", *vc);
	v->connect_subject = strdup(subject);
	*connectSubject = v->connect_subject;
	rv_unlock();
	return TIBRV_OK;
}

tibrv_status tibrvTransport_CreateConnectVc(uint32_t *vc, const char *connectSubject, uint32_t id)
{
	transport *t;
	tibrv_status s = transport_call(id, &t);
	if (s)
		return s;
	if (!connectSubject)
		s = TIBRV_INVALID_SUBJECT;
	else if (t->type != NET)
		s = TIBRV_INVALID_TRANSPORT;
	if (s) {
		rv_unlock();
		return s;
	}
	transport *v = transport_new(VC);
	v->base = id;
	*vc = rv_handle_new(RV_TRANSPORT, v, transport_free);
	for (uint32_t h = 0; h < handle_cap; h++) {
		transport *a = rv_handle_get(h, RV_TRANSPORT);
		if (a && a->type == VC && a->accept && !a->partner
			&& !strcmp(a->connect_subject, connectSubject) && rv_same_bus(a->base, id)) {
			a->partner = *vc;
			v->partner = h;
			rv_broadcast();
			break;
		}
	}
	rv_unlock();
	return TIBRV_OK;
}

tibrv_status tibrvTransport_WaitForVcConnection(uint32_t id, double timeout)
{
	transport *t;
	tibrv_status s = transport_call(id, &t);
	if (s)
		return s;
	double deadline = deadline_of(timeout);
	while (s == TIBRV_OK) {
		t = rv_handle_get(id, RV_TRANSPORT);
		if (!t || t->type != VC)
			s = TIBRV_INVALID_TRANSPORT;
		else if (t->partner)
			break;
		else if (timeout == 0 || !wait_until(deadline))
			s = TIBRV_TIMEOUT;
	}
	rv_unlock();
	return s;
}
