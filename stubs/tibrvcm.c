/* Stand-in for the native certified-messaging library (libtibrvcm) that src/CMTransport.cs and
 * src/CMMessage.cs bind to. It is not that library: it was written for this project from those
 * callers (../shared/native-stand-in.md, section 6). A CM transport labels what it sends with
 * its name and a sequence number per subject, and keeps a ledger for subjects that have
 * registered listeners. It reaches libtibrv.so's state only through the calls in tibrv.h.
 *
 * The ledger file is the stand-in's own: "CMLEDGR1", then u32 subject count and per subject
 * u32 length | subject | u64 last sequence | u32 listener count | (u32 length | name)* |
 * u32 entry count | (u64 sequence | f64 send time | u32 length | message bytes)*, all in
 * memory order. */
#include "tibrv.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

tibrv_status tibrvTransport_Send(uint32_t, tibrvMsg);
tibrv_status tibrvTransport_SendRequest(uint32_t, tibrvMsg, tibrvMsg *, double);
tibrv_status tibrvTransport_SendReply(uint32_t, tibrvMsg, tibrvMsg);
tibrv_status tibrvMsg_CreateEx(tibrvMsg *, uint32_t);
tibrv_status tibrvMsg_Destroy(tibrvMsg);
tibrv_status tibrvMsg_GetAsBytes(tibrvMsg, const void **);
tibrv_status tibrvMsg_GetByteSize(tibrvMsg, uint32_t *);
tibrv_status tibrvMsg_GetSendSubject(tibrvMsg, const char **);
tibrv_status tibrvMsg_GetReplySubject(tibrvMsg, const char **);
tibrv_status tibrvMsg_AddStringEx(tibrvMsg, const char *, const char *, uint16_t);
tibrv_status tibrvMsg_AddU64Ex(tibrvMsg, const char *, uint64_t, uint16_t);
tibrv_status tibrvMsg_AddU32Ex(tibrvMsg, const char *, uint32_t, uint16_t);
tibrv_status tibrvMsg_AddMsgEx(tibrvMsg, const char *, tibrvMsg, uint16_t);

typedef struct {
	uint64_t seq;
	double sent;
	uint32_t size;
	unsigned char *bytes;
} entry;

typedef struct {
	char *subject;
	uint64_t seq;
	char **listeners;
	uint32_t nlisteners;
	entry *entries;
	uint32_t nentries;
} subject_state;

typedef struct {
	rv_cm_head head;            /* first: the base transport */
	char *name, *ledger, *relay;
	int request_old, sync, relay_connected, discard_interval;
	double time_limit;
	subject_state *subjects;
	uint32_t nsubjects;
	char **disallowed;
	uint32_t ndisallowed;
} cm;

static double wall(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_REALTIME, &ts);
	return ts.tv_sec + ts.tv_nsec / 1e9;
}

static int find_name(char **names, uint32_t n, const char *name)
{
	for (uint32_t i = 0; i < n; i++)
		if (!strcmp(names[i], name))
			return (int)i;
	return -1;
}

static void remove_name(char **names, uint32_t *n, int at)
{
	free(names[at]);
	names[at] = names[--*n];
}

static void drop_entries(subject_state *s, uint64_t upto)
{
	uint32_t kept = 0;
	for (uint32_t i = 0; i < s->nentries; i++) {
		if (s->entries[i].seq <= upto)
			free(s->entries[i].bytes);
		else
			s->entries[kept++] = s->entries[i];
	}
	s->nentries = kept;
}

static void cm_free(void *p)
{
	cm *c = p;
	for (uint32_t i = 0; i < c->nsubjects; i++) {
		subject_state *s = &c->subjects[i];
		drop_entries(s, UINT64_MAX);
		while (s->nlisteners)
			remove_name(s->listeners, &s->nlisteners, 0);
		free(s->listeners);
		free(s->entries);
		free(s->subject);
	}
	while (c->ndisallowed)
		remove_name(c->disallowed, &c->ndisallowed, 0);
	free(c->disallowed);
	free(c->subjects);
	free(c->name);
	free(c->ledger);
	free(c->relay);
	free(c);
}

static subject_state *subject_of(cm *c, const char *subject, int create)
{
	for (uint32_t i = 0; i < c->nsubjects; i++)
		if (!strcmp(c->subjects[i].subject, subject))
			return &c->subjects[i];
	if (!create)
		return NULL;
	c->subjects = realloc(c->subjects, (c->nsubjects + 1) * sizeof *c->subjects);
	subject_state *s = &c->subjects[c->nsubjects++];
	memset(s, 0, sizeof *s);
	s->subject = strdup(subject);
	return s;
}

static void add_listener_name(subject_state *s, const char *name)
{
	if (find_name(s->listeners, s->nlisteners, name) >= 0)
		return;
	s->listeners = realloc(s->listeners, (s->nlisteners + 1) * sizeof *s->listeners);
	s->listeners[s->nlisteners++] = strdup(name);
}

/* -- ledger file -- */

static void w32(FILE *f, uint32_t v) { fwrite(&v, 4, 1, f); }
static void wstr(FILE *f, const char *s) { w32(f, (uint32_t)strlen(s)); fwrite(s, 1, strlen(s), f); }

static tibrv_status ledger_write(cm *c)
{
	if (!c->ledger)
		return TIBRV_OK;
	FILE *f = fopen(c->ledger, "wb");
	if (!f)
		return TIBRV_IO_FAILED;
	fwrite("CMLEDGR1", 1, 8, f);
	w32(f, c->nsubjects);
	for (uint32_t i = 0; i < c->nsubjects; i++) {
		subject_state *s = &c->subjects[i];
		wstr(f, s->subject);
		fwrite(&s->seq, 8, 1, f);
		w32(f, s->nlisteners);
		for (uint32_t k = 0; k < s->nlisteners; k++)
			wstr(f, s->listeners[k]);
		w32(f, s->nentries);
		for (uint32_t k = 0; k < s->nentries; k++) {
			fwrite(&s->entries[k].seq, 8, 1, f);
			fwrite(&s->entries[k].sent, 8, 1, f);
			w32(f, s->entries[k].size);
			fwrite(s->entries[k].bytes, 1, s->entries[k].size, f);
		}
	}
	return fclose(f) == 0 ? TIBRV_OK : TIBRV_IO_FAILED;
}

static int r32(FILE *f, uint32_t *v) { return fread(v, 4, 1, f) == 1; }

static char *rstr(FILE *f)
{
	uint32_t n;
	if (!r32(f, &n) || n > 65536)
		return NULL;
	char *s = malloc(n + 1);
	if (fread(s, 1, n, f) != n) {
		free(s);
		return NULL;
	}
	s[n] = 0;
	return s;
}

static tibrv_status ledger_read(cm *c, FILE *f)
{
	char magic[8];
	uint32_t n;
	if (fread(magic, 1, 8, f) != 8 || memcmp(magic, "CMLEDGR1", 8) || !r32(f, &n))
		return TIBRV_INVALID_FILE;
	for (uint32_t i = 0; i < n; i++) {
		char *subject = rstr(f);
		if (!subject)
			return TIBRV_INVALID_FILE;
		subject_state *s = subject_of(c, subject, 1);
		free(subject);
		uint32_t count;
		if (fread(&s->seq, 8, 1, f) != 1 || !r32(f, &count))
			return TIBRV_INVALID_FILE;
		for (uint32_t k = 0; k < count; k++) {
			char *name = rstr(f);
			if (!name)
				return TIBRV_INVALID_FILE;
			add_listener_name(s, name);
			free(name);
		}
		if (!r32(f, &count) || count > 1u << 24)
			return TIBRV_INVALID_FILE;
		s->entries = calloc(count ? count : 1, sizeof *s->entries);
		for (uint32_t k = 0; k < count; k++) {
			entry *e = &s->entries[k];
			if (fread(&e->seq, 8, 1, f) != 1 || fread(&e->sent, 8, 1, f) != 1
				|| !r32(f, &e->size) || e->size > 1u << 28)
				return TIBRV_INVALID_FILE;
			e->bytes = malloc(e->size ? e->size : 1);
			s->nentries++;
			if (fread(e->bytes, 1, e->size, f) != e->size)
				return TIBRV_INVALID_FILE;
		}
	}
	return TIBRV_OK;
}

/* -- create and properties -- */

static cm *cm_locked(uint32_t id, tibrv_status *s)
{
	rv_lock();
	cm *c = rv_is_open() ? rv_handle_get(id, RV_CM) : NULL;
	*s = !rv_is_open() ? TIBRV_NOT_INITIALIZED : c ? TIBRV_OK : TIBRV_INVALID_TRANSPORT;
	if (!c)
		rv_unlock();
	return c;
}

tibrv_status tibrvcmTransport_Create(uint32_t *id, uint32_t t, const char *cmName, int requestOld,
	const char *ledgerName, int syncLedger, const char *relayAgent)
{
	static uint32_t generated;
	rv_lock();
	tibrv_status s = TIBRV_OK;
	if (!rv_is_open())
		s = TIBRV_NOT_INITIALIZED;
	else if (!rv_transport_is_net(t))
		s = TIBRV_INVALID_TRANSPORT;
	else if (!cmName && ledgerName)
		s = TIBRV_ARG_CONFLICT;
	if (s) {
		rv_unlock();
		return s;
	}
	cm *c = calloc(1, sizeof *c);
	c->head.base = t;
	if (cmName)
		c->name = strdup(cmName);
	else {
		char name[64];
		snprintf(name, sizeof name, "_cm.%ld.%u", (long)getpid(), ++generated);
		c->name = strdup(name);
	}
	c->request_old = requestOld != 0;
	c->sync = syncLedger != 0;
	c->ledger = ledgerName ? strdup(ledgerName) : NULL;
	c->relay = relayAgent ? strdup(relayAgent) : NULL;
	FILE *f = ledgerName ? fopen(ledgerName, "rb") : NULL;
	if (f) {
		s = ledger_read(c, f);
		fclose(f);
	}
	if (s)
		cm_free(c);
	else
		*id = rv_handle_new(RV_CM, c, cm_free);
	rv_unlock();
	return s;
}

#define CM_GET(Name, ctype, value) \
	tibrv_status tibrvcmTransport_Get##Name(uint32_t id, ctype *out) \
	{ \
		tibrv_status s; \
		cm *c = cm_locked(id, &s); \
		if (c) { \
			*out = value; \
			rv_unlock(); \
		} \
		return s; \
	}

CM_GET(Name, const char *, c->name)
CM_GET(LedgerName, const char *, c->ledger)
CM_GET(RelayAgent, const char *, c->relay)
CM_GET(RequestOld, int, c->request_old)
CM_GET(SyncLedger, int, c->sync)
CM_GET(DefaultCMTimeLimit, double, c->time_limit)

tibrv_status tibrvcmTransport_SetDefaultCMTimeLimit(uint32_t id, double limit)
{
	tibrv_status s;
	cm *c = cm_locked(id, &s);
	if (c) {
		if (limit < 0)
			s = TIBRV_INVALID_ARG;
		else
			c->time_limit = limit;
		rv_unlock();
	}
	return s;
}

tibrv_status tibrvcmTransport_SetPublisherInactivityDiscardInterval(uint32_t id, int interval)
{
	tibrv_status s;
	cm *c = cm_locked(id, &s);
	if (c) {
		if (interval < 0)
			s = TIBRV_INVALID_ARG;
		else
			c->discard_interval = interval;
		rv_unlock();
	}
	return s;
}

/* -- labeled sends -- */

/* Labels msg for subject and, when the subject has listeners, keeps a copy in the ledger. */
static void label(cm *c, tibrvMsg msg, const char *subject, int record)
{
	subject_state *s = subject_of(c, subject, 1);
	rv_msg_set_label(msg, c->name, ++s->seq);
	if (!record || s->nlisteners == 0)
		return;
	const void *bytes;
	uint32_t size;
	tibrvMsg_GetAsBytes(msg, &bytes);
	tibrvMsg_GetByteSize(msg, &size);
	s->entries = realloc(s->entries, (s->nentries + 1) * sizeof *s->entries);
	s->entries[s->nentries++] = (entry){ s->seq, wall(), size, memcpy(malloc(size), bytes, size) };
	if (c->sync)
		ledger_write(c);
}

static tibrv_status label_send(uint32_t id, tibrvMsg msg, uint32_t *base)
{
	tibrv_status s;
	cm *c = cm_locked(id, &s);
	if (!c)
		return s;
	const char *subject;
	if (!msg)
		s = TIBRV_INVALID_MSG;
	else if (tibrvMsg_GetSendSubject(msg, &subject) != TIBRV_OK)
		s = TIBRV_ARG_CONFLICT;
	else if (!rv_subject_valid(subject, 0))
		s = TIBRV_INVALID_SUBJECT;
	else
		label(c, msg, subject, 1);
	*base = c->head.base;
	rv_unlock();
	return s;
}

tibrv_status tibrvcmTransport_Send(uint32_t id, tibrvMsg msg)
{
	uint32_t base;
	tibrv_status s = label_send(id, msg, &base);
	return s ? s : tibrvTransport_Send(base, msg);
}

tibrv_status tibrvcmTransport_SendRequest(uint32_t id, tibrvMsg msg, tibrvMsg *reply, double timeout)
{
	uint32_t base;
	tibrv_status s = label_send(id, msg, &base);
	return s ? s : tibrvTransport_SendRequest(base, msg, reply, timeout);
}

tibrv_status tibrvcmTransport_SendReply(uint32_t id, tibrvMsg reply, tibrvMsg request)
{
	tibrv_status s;
	cm *c = cm_locked(id, &s);
	if (!c)
		return s;
	const char *subject;
	uint32_t base = c->head.base;
	if (!reply || !request)
		s = TIBRV_INVALID_MSG;
	else if (tibrvMsg_GetReplySubject(request, &subject) != TIBRV_OK)
		s = TIBRV_ARG_CONFLICT;
	else
		label(c, reply, subject, 0);
	rv_unlock();
	return s ? s : tibrvTransport_SendReply(base, reply, request);
}

tibrv_status tibrvMsg_GetCMSender(tibrvMsg msg, const char **sender)
{
	uint64_t seq;
	return rv_msg_get_label(msg, sender, &seq) ? TIBRV_OK : TIBRV_NOT_FOUND;
}

tibrv_status tibrvMsg_GetCMSequence(tibrvMsg msg, uint64_t *seq)
{
	const char *sender;
	return rv_msg_get_label(msg, &sender, seq) ? TIBRV_OK : TIBRV_NOT_FOUND;
}

/* -- listeners, relay agent, ledger -- */

tibrv_status tibrvcmTransport_AddListener(uint32_t id, const char *name, const char *subject)
{
	tibrv_status s;
	cm *c = cm_locked(id, &s);
	if (!c)
		return s;
	if (!name)
		s = TIBRV_INVALID_ARG;
	else if (!subject || !rv_subject_valid(subject, 0))
		s = TIBRV_INVALID_SUBJECT;
	else if (find_name(c->disallowed, c->ndisallowed, name) >= 0)
		s = TIBRV_NOT_PERMITTED;
	else
		add_listener_name(subject_of(c, subject, 1), name);
	rv_unlock();
	return s;
}

tibrv_status tibrvcmTransport_RemoveListener(uint32_t id, const char *name, const char *subject)
{
	tibrv_status s;
	cm *c = cm_locked(id, &s);
	if (!c)
		return s;
	subject_state *st = name && subject ? subject_of(c, subject, 0) : NULL;
	int at = st ? find_name(st->listeners, st->nlisteners, name) : -1;
	if (!name)
		s = TIBRV_INVALID_ARG;
	else if (at < 0)
		s = TIBRV_NOT_FOUND;
	else {
		remove_name(st->listeners, &st->nlisteners, at);
		if (st->nlisteners == 0)
			drop_entries(st, UINT64_MAX);
	}
	rv_unlock();
	return s;
}

tibrv_status tibrvcmTransport_AllowListener(uint32_t id, const char *name)
{
	tibrv_status s;
	cm *c = cm_locked(id, &s);
	if (!c)
		return s;
	int at = name ? find_name(c->disallowed, c->ndisallowed, name) : -1;
	if (!name)
		s = TIBRV_INVALID_ARG;
	else if (at >= 0)
		remove_name(c->disallowed, &c->ndisallowed, at);
	rv_unlock();
	return s;
}

tibrv_status tibrvcmTransport_DisallowListener(uint32_t id, const char *name)
{
	tibrv_status s;
	cm *c = cm_locked(id, &s);
	if (!c)
		return s;
	if (!name)
		s = TIBRV_INVALID_ARG;
	else {
		for (uint32_t i = 0; i < c->nsubjects; i++) {
			subject_state *st = &c->subjects[i];
			int at = find_name(st->listeners, st->nlisteners, name);
			if (at >= 0) {
				remove_name(st->listeners, &st->nlisteners, at);
				if (st->nlisteners == 0)
					drop_entries(st, UINT64_MAX);
			}
		}
		if (find_name(c->disallowed, c->ndisallowed, name) < 0) {
			c->disallowed = realloc(c->disallowed, (c->ndisallowed + 1) * sizeof *c->disallowed);
			c->disallowed[c->ndisallowed++] = strdup(name);
		}
	}
	rv_unlock();
	return s;
}

static tibrv_status relay(uint32_t id, int connected)
{
	tibrv_status s;
	cm *c = cm_locked(id, &s);
	if (!c)
		return s;
	if (!c->relay)
		s = TIBRV_INVALID_ARG;
	else
		c->relay_connected = connected;
	rv_unlock();
	return s;
}

tibrv_status tibrvcmTransport_ConnectToRelayAgent(uint32_t id) { return relay(id, 1); }
tibrv_status tibrvcmTransport_DisconnectFromRelayAgent(uint32_t id) { return relay(id, 0); }

tibrv_status tibrvcmTransport_RemoveSendState(uint32_t id, const char *subject)
{
	tibrv_status s;
	cm *c = cm_locked(id, &s);
	if (!c)
		return s;
	subject_state *st = subject ? subject_of(c, subject, 0) : NULL;
	if (!subject)
		s = TIBRV_INVALID_SUBJECT;
	else if (st) {
		st->seq = 0;
		drop_entries(st, UINT64_MAX);
	}
	rv_unlock();
	return s;
}

tibrv_status tibrvcmTransport_ExpireMessages(uint32_t id, const char *subject, uint64_t seq)
{
	tibrv_status s;
	cm *c = cm_locked(id, &s);
	if (!c)
		return s;
	subject_state *st = subject ? subject_of(c, subject, 0) : NULL;
	if (!subject)
		s = TIBRV_INVALID_SUBJECT;
	else if (st)
		drop_entries(st, seq);
	rv_unlock();
	return s;
}

tibrv_status tibrvcmTransport_SyncLedger(uint32_t id)
{
	tibrv_status s;
	cm *c = cm_locked(id, &s);
	if (!c)
		return s;
	s = ledger_write(c);
	rv_unlock();
	return s;
}

static int by_subject(const void *a, const void *b)
{
	return strcmp((*(subject_state *const *)a)->subject, (*(subject_state *const *)b)->subject);
}

tibrv_status tibrvcmTransport_ReviewLedger(uint32_t id,
	void *(*cb)(uint32_t, const char *, tibrvMsg, void *), const char *subject, void *closure)
{
	tibrv_status s;
	cm *c = cm_locked(id, &s);
	if (!c)
		return s;
	if (!cb) {
		rv_unlock();
		return TIBRV_INVALID_ARG;
	}
	double now = wall();
	subject_state **order = malloc((c->nsubjects + 1) * sizeof *order);
	uint32_t n = 0;
	for (uint32_t i = 0; i < c->nsubjects; i++) {
		subject_state *st = &c->subjects[i];
		if (c->time_limit > 0) {
			uint32_t kept = 0;
			for (uint32_t k = 0; k < st->nentries; k++) {
				if (now - st->entries[k].sent > c->time_limit)
					free(st->entries[k].bytes);
				else
					st->entries[kept++] = st->entries[k];
			}
			st->nentries = kept;
		}
		if ((st->nlisteners || st->nentries) && (!subject || rv_subject_match(subject, st->subject)))
			order[n++] = st;
	}
	qsort(order, n, sizeof *order, by_subject);
	tibrvMsg *summaries = malloc((n + 1) * sizeof *summaries);
	char **names = malloc((n + 1) * sizeof *names);
	for (uint32_t i = 0; i < n; i++) {
		subject_state *st = order[i];
		uint64_t total = 0;
		for (uint32_t k = 0; k < st->nentries; k++)
			total += st->entries[k].size;
		tibrvMsg m;
		tibrvMsg_CreateEx(&m, 0);
		tibrvMsg_AddStringEx(m, "subject", st->subject, 0);
		tibrvMsg_AddU64Ex(m, "seqno_last_sent", st->seq, 0);
		tibrvMsg_AddU32Ex(m, "total_msgs", st->nentries, 0);
		tibrvMsg_AddU64Ex(m, "total_size", total, 0);
		for (uint32_t k = 0; k < st->nlisteners; k++) {
			tibrvMsg l;
			tibrvMsg_CreateEx(&l, 0);
			tibrvMsg_AddStringEx(l, "name", st->listeners[k], 0);
			tibrvMsg_AddU64Ex(l, "last_confirmed", 0, 0);
			tibrvMsg_AddMsgEx(m, "listener", l, 0);
			tibrvMsg_Destroy(l);
		}
		summaries[i] = m;
		names[i] = strdup(st->subject);
	}
	free(order);
	rv_unlock();
	int stopped = 0;
	for (uint32_t i = 0; i < n; i++) {
		if (!stopped && cb(id, names[i], summaries[i], closure))
			stopped = 1;
		tibrvMsg_Destroy(summaries[i]);
		free(names[i]);
	}
	free(summaries);
	free(names);
	return TIBRV_OK;
}

tibrv_status tibrvcmTransport_DestroyEx(uint32_t id, void (*done)(uint32_t, void *), void *closure)
{
	rv_lock();
	cm *c = rv_handle_get(id, RV_CM);
	if (!c) {
		rv_unlock();
		return TIBRV_INVALID_ARG;
	}
	ledger_write(c);
	rv_handle_remove(id);
	cm_free(c);
	rv_unlock();
	if (done)
		done(id, closure);
	return TIBRV_OK;
}
