/* Stand-in for the native fault-tolerance library (libtibrvft) that src/FTGroupMember.cs
 * and src/FTGroupMonitor.cs bind to. It is not that library: it was written for this project
 * from those callers (../shared/native-stand-in.md, section 7). A group is a group name on a
 * bus; its members are ranked by weight, then by who joined first, and the stand-in decides at
 * once when membership or a weight changes (no heartbeats). Its events go through libtibrv.so's
 * queues by the calls in tibrv.h. */
#include "tibrv.h"

#include <stdlib.h>
#include <string.h>

typedef struct {
	uint32_t queue, transport;
	char *group;
	uint16_t weight, goal;
	double prep;
	void *cb;
	void *closure;
	uint64_t joined;
	int active;                 /* member: active; monitor: last count reported */
} ft;

typedef struct {
	rv_event base;
	void *cb;
	char *group;
	uint32_t value;
	void *closure;
	int monitor;
} ft_event;

/* Handles of members and monitors made here; stale ones are skipped by rv_handle_get. */
static uint32_t *ids;
static size_t nids;
static uint64_t joins;

static void ft_free(void *p)
{
	ft *f = p;
	free(f->group);
	free(f);
}

static void event_drop(rv_event *ev)
{
	free(((ft_event *)ev)->group);
	free(ev);
}

static void event_fire(rv_event *ev)
{
	ft_event *e = (ft_event *)ev;
	if (e->monitor)
		((void (*)(uint32_t, const char *, uint32_t, void *))e->cb)(ev->owner, e->group, e->value, e->closure);
	else
		((void (*)(uint32_t, const char *, uint8_t, void *))e->cb)(ev->owner, e->group, (uint8_t)e->value, e->closure);
	event_drop(ev);
}

static void post(uint32_t owner, ft *f, uint32_t value, int monitor)
{
	ft_event *e = calloc(1, sizeof *e);
	e->base.owner = owner;
	e->base.fire = event_fire;
	e->base.drop = event_drop;
	e->cb = f->cb;
	e->group = strdup(f->group);
	e->value = value;
	e->closure = f->closure;
	e->monitor = monitor;
	rv_enqueue(f->queue, &e->base);
}

static int same_group(ft *a, ft *b)
{
	return !strcmp(a->group, b->group) && rv_same_bus(a->transport, b->transport);
}

static int by_rank(const void *x, const void *y)
{
	ft *a = *(ft *const *)x, *b = *(ft *const *)y;
	if (a->weight != b->weight)
		return a->weight > b->weight ? -1 : 1;
	return a->joined < b->joined ? -1 : 1;
}

/* Re-ranks the group of `like` and tells members and monitors what changed: under the lock. */
static void rerank(ft *like)
{
	ft **members = malloc((nids + 1) * sizeof *members);
	uint32_t *member_ids = malloc((nids + 1) * sizeof *member_ids);
	size_t n = 0, active = 0;
	for (size_t i = 0; i < nids; i++) {
		ft *m = rv_handle_get(ids[i], RV_FTMEMBER);
		if (m && same_group(m, like))
			members[n++] = m;
	}
	qsort(members, n, sizeof *members, by_rank);
	for (size_t r = 0; r < n; r++)
		for (size_t i = 0; i < nids; i++)
			if (rv_handle_get(ids[i], RV_FTMEMBER) == members[r])
				member_ids[r] = ids[i];
	/* Those that stop being active are told first, then those that become active. */
	for (size_t r = 0; r < n; r++) {
		ft *m = members[r];
		if (r >= m->goal && m->active) {
			post(member_ids[r], m, 3, 0);
			m->active = 0;
		}
	}
	for (size_t r = 0; r < n; r++) {
		ft *m = members[r];
		if (r < m->goal && !m->active) {
			if (m->prep != 0)
				post(member_ids[r], m, 1, 0);
			post(member_ids[r], m, 2, 0);
			m->active = 1;
		}
		active += m->active;
	}
	for (size_t i = 0; i < nids; i++) {
		ft *mon = rv_handle_get(ids[i], RV_FTMONITOR);
		if (mon && same_group(mon, like) && (size_t)mon->active != active) {
			mon->active = (int)active;
			post(ids[i], mon, (uint32_t)active, 1);
		}
	}
	free(members);
	free(member_ids);
}

static size_t count_active(ft *like)
{
	size_t active = 0;
	for (size_t i = 0; i < nids; i++) {
		ft *m = rv_handle_get(ids[i], RV_FTMEMBER);
		if (m && same_group(m, like) && m->active)
			active++;
	}
	return active;
}

static tibrv_status check(uint32_t queue, uint32_t transport, const char *group)
{
	if (!rv_is_open())
		return TIBRV_NOT_INITIALIZED;
	if (!rv_handle_get(queue, RV_QUEUE))
		return TIBRV_INVALID_QUEUE;
	if (!rv_handle_get(transport, RV_TRANSPORT))
		return TIBRV_INVALID_TRANSPORT;
	if (!group || !*group)
		return TIBRV_INVALID_ARG;
	return TIBRV_OK;
}

static ft *ft_new(uint32_t queue, void *cb, uint32_t transport, const char *group, void *closure)
{
	ft *f = calloc(1, sizeof *f);
	*f = (ft){ queue, transport, strdup(group), 0, 0, 0, cb, closure, ++joins, 0 };
	return f;
}

static uint32_t remember(int kind, ft *f)
{
	uint32_t id = rv_handle_new(kind, f, ft_free);
	ids = realloc(ids, (nids + 1) * sizeof *ids);
	ids[nids++] = id;
	return id;
}

tibrv_status tibrvftMember_Create(uint32_t *id, uint32_t queue,
	void (*cb)(uint32_t, const char *, uint8_t, void *), uint32_t transport, const char *group,
	uint16_t weight, uint16_t activeGoal, double hb, double prep, double act, void *closure)
{
	rv_lock();
	tibrv_status s = check(queue, transport, group);
	if (s == TIBRV_OK && (weight == 0 || activeGoal == 0 || hb <= 0 || !cb))
		s = TIBRV_INVALID_ARG;
	else if (s == TIBRV_OK && (act <= hb || (prep != 0 && (prep <= hb || prep >= act))))
		s = TIBRV_ARG_CONFLICT;
	if (s == TIBRV_OK) {
		ft *m = ft_new(queue, (void *)cb, transport, group, closure);
		m->weight = weight;
		m->goal = activeGoal;
		m->prep = prep;
		*id = remember(RV_FTMEMBER, m);
		rerank(m);
	}
	rv_unlock();
	return s;
}

tibrv_status tibrvftMember_SetWeight(uint32_t id, uint16_t weight)
{
	rv_lock();
	ft *m = rv_handle_get(id, RV_FTMEMBER);
	tibrv_status s = TIBRV_OK;
	if (!m || weight == 0)
		s = TIBRV_INVALID_ARG;
	else {
		m->weight = weight;
		rerank(m);
	}
	rv_unlock();
	return s;
}

static tibrv_status destroy(uint32_t id, int kind, void (*done)(uint32_t, void *))
{
	rv_lock();
	ft *f = rv_handle_get(id, kind);
	if (!f) {
		rv_unlock();
		return TIBRV_INVALID_ARG;
	}
	rv_drop_events(id);
	rv_handle_remove(id);
	if (kind == RV_FTMEMBER)
		rerank(f);
	ft_free(f);
	rv_unlock();
	if (done)
		done(id, NULL);
	return TIBRV_OK;
}

tibrv_status tibrvftMember_DestroyEx(uint32_t id, void (*done)(uint32_t, void *))
{
	return destroy(id, RV_FTMEMBER, done);
}

tibrv_status tibrvftMonitor_Create(uint32_t *id, uint32_t queue,
	void (*cb)(uint32_t, const char *, uint32_t, void *), uint32_t transport, const char *group,
	double lostInterval, void *closure)
{
	rv_lock();
	tibrv_status s = check(queue, transport, group);
	if (s == TIBRV_OK && (lostInterval <= 0 || !cb))
		s = TIBRV_INVALID_ARG;
	if (s == TIBRV_OK) {
		ft *mon = ft_new(queue, (void *)cb, transport, group, closure);
		mon->active = (int)count_active(mon);
		*id = remember(RV_FTMONITOR, mon);
		post(*id, mon, (uint32_t)mon->active, 1);
	}
	rv_unlock();
	return s;
}

tibrv_status tibrvftMonitor_DestroyEx(uint32_t id, void (*done)(uint32_t, void *))
{
	return destroy(id, RV_FTMONITOR, done);
}
