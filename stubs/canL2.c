/*
 * Stand-in for the native CAN layer-2 driver library (canL2), for machines with no CAN board
 * or driver: not the real driver. Two channels, "CAN_1" and "CAN_2", each wired to itself: a
 * frame that a channel transmits is received by that channel. Nothing is signalled; the
 * wrapper's event thread polls.
 * Its own error codes: -1 unknown channel name, or a handle that is not an open channel;
 * -2 channel already open; -3 value out of range; -4 chip not started; -5 undefined object.
 * Frame types answered by CANL2_read_ac: 1 standard data, 2 extended data, 3 standard remote,
 * 4 extended remote. Object types: 0 receive, 1 transmit; an ident above 0x7FF is extended.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

#define E_HANDLE -1
#define E_OPEN -2
#define E_RANGE -3
#define E_STOPPED -4
#define E_OBJECT -5
#define CHANNELS 2
#define FIFO_MAX 256
#define FIFO_DEFAULT 64
#define OBJECTS 32
#define LED_STEPS 16

#pragma pack(push, 1)
typedef struct { uint32_t ident; int32_t len, rec_overrun, lost, ack_overrun, lost_acks, lost_remotes,
	bus_state, error_state; uint32_t can, time; uint8_t data[8]; } PARAM;
typedef struct { char name[20]; int32_t is_open; } SNAPSHOT;
typedef struct { int32_t presc, sjw, tseg1, tseg2, sam; uint32_t acc[4]; int32_t output_control, event; } CONFIG;
typedef struct { uint8_t live_time; uint32_t is_led_on; } SUBSTATE;
typedef struct { int32_t count; SUBSTATE steps[LED_STEPS]; } LED;
#pragma pack(pop)

typedef struct { uint32_t ident, time; int type, len; uint8_t data[8]; } FRAME;
typedef struct { uint32_t ident, time; int type, auto_remote, len, is_new; uint8_t data[8]; } OBJ;
typedef struct
{
	const char *name;
	int open, started, flags, fifo_size, head, count, lost, nobj, iface[10];
	CONFIG cfg;
	uint32_t sig_dir, sig_out;
	struct timespec opened;
	FRAME fifo[FIFO_MAX];
	OBJ obj[OBJECTS];
	LED red, green;
} CHAN;

static CHAN chans[CHANNELS] = { { "CAN_1" }, { "CAN_2" } };
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static void unlock(pthread_mutex_t **m) { pthread_mutex_unlock(*m); }

/* Every entry point holds the lock until it returns; OPEN also finds the open channel of h. */
#define LOCK pthread_mutex_t *lk __attribute__((cleanup(unlock))) = &mu; pthread_mutex_lock(lk)
#define OPEN(h) LOCK; CHAN *c = (h) - 1 < CHANNELS && chans[(h) - 1].open ? &chans[(h) - 1] : NULL; \
	if (!c) return E_HANDLE
#define OBJECT(n) if ((n) < 1 || (n) > c->nobj) return E_OBJECT; OBJ *o = &c->obj[(n) - 1]
#define SET(h, ...) { OPEN(h); __VA_ARGS__; return 0; }
#define RET(h, ...) { OPEN(h); return __VA_ARGS__; }
#define OBJ_RET(h, n, ...) { OPEN(h); OBJECT(n); return __VA_ARGS__; }

static uint32_t now_us(CHAN *c)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return (uint32_t)((t.tv_sec - c->opened.tv_sec) * 1000000LL + (t.tv_nsec - c->opened.tv_nsec) / 1000);
}

/* Clears all but the name, the open flag and the time it was opened. */
static void clear(CHAN *c)
{
	CHAN keep = *c;
	memset(c, 0, sizeof *c);
	c->name = keep.name, c->open = keep.open, c->opened = keep.opened;
}

/* The channel receives what it transmits: acceptance, FIFO, receive objects, auto remote. */
static int transmit(CHAN *c, uint32_t ident, int xtd, int rtr, int len, const uint8_t *data)
{
	if (!c->started)
		return E_STOPPED;
	if (len < 0 || len > 8)
		return E_RANGE;
	if ((ident ^ c->cfg.acc[2 * xtd]) & c->cfg.acc[2 * xtd + 1])
		return 0;
	FRAME f = { ident, now_us(c), 1 + xtd + 2 * rtr, len };
	if (!rtr && data)
		memcpy(f.data, data, len);
	if (c->count < (c->fifo_size ? c->fifo_size : FIFO_DEFAULT))
		c->fifo[(c->head + c->count++) % FIFO_MAX] = f;
	else
		c->lost++;
	for (int i = 0; i < c->nobj; i++)
	{
		OBJ *o = &c->obj[i];
		if (o->ident != ident)
			continue;
		if (!rtr && o->type == 0)
		{
			memcpy(o->data, f.data, 8);
			o->len = len, o->time = f.time, o->is_new = 1;
		}
		else if (rtr && o->type == 1 && o->auto_remote)
			transmit(c, ident, xtd, 0, o->len, o->data);
	}
	return 0;
}

static int send_obj(CHAN *c, OBJ *o, int len)
{
	o->len = len;
	return transmit(c, o->ident, o->ident > 0x7FF, 0, len, o->data);
}

static int supply(OBJ *o, int len, const uint8_t *data)
{
	if (len < 0 || len > 8)
		return E_RANGE;
	memcpy(o->data, data, len);
	o->len = len;
	return 0;
}

int INIL2_initialize_channel(int32_t *handle, const char *name)
{
	LOCK;
	for (int i = 0; i < CHANNELS; i++)
	{
		CHAN *c = &chans[i];
		if (strcmp(c->name, name))
			continue;
		if (c->open)
			return E_OPEN;
		c->open = 1;
		clock_gettime(CLOCK_MONOTONIC, &c->opened);
		clear(c);
		*handle = i + 1;
		return 0;
	}
	return E_HANDLE;
}

int CANL2_get_all_CAN_channels_dot_net(uint32_t *count, SNAPSHOT **snap)
{
	LOCK;
	for (uint32_t i = 0; i < *count && i < CHANNELS; i++)
	{
		strncpy(snap[i]->name, chans[i].name, sizeof snap[i]->name);
		snap[i]->is_open = chans[i].open;
	}
	*count = CHANNELS;
	return 0;
}

int INIL2_close_channel(uint32_t h) SET(h, c->open = 0)
int CANL2_reset_chip(uint32_t h) SET(h, c->started = 0)
int CANL2_start_chip(uint32_t h) SET(h, c->started = 1)
int CANL2_initialize_chip(uint32_t h, int presc, int sjw, int tseg1, int tseg2, int sam)
	SET(h, c->cfg.presc = presc; c->cfg.sjw = sjw; c->cfg.tseg1 = tseg1; c->cfg.tseg2 = tseg2; c->cfg.sam = sam)
int CANL2_set_acceptance(uint32_t h, uint32_t code_std, uint32_t mask_std, uint32_t code_xtd, uint32_t mask_xtd)
	SET(h, c->cfg.acc[0] = code_std; c->cfg.acc[1] = mask_std; c->cfg.acc[2] = code_xtd; c->cfg.acc[3] = mask_xtd)
int CANL2_set_output_control(uint32_t h, int value) SET(h, c->cfg.output_control = value)
int CANL2_set_interrupt_event(uint32_t h, int event) SET(h, c->cfg.event = event)
int CANL2_initialize_fifo_mode(uint32_t h, const CONFIG *cfg) SET(h, c->cfg = *cfg)
int CANL2_initialize_interface(uint32_t h, int a, int b, int d, int e, int f, int g, int i, int j, int k, int l)
	SET(h, int v[10] = { a, b, d, e, f, g, i, j, k, l }; memcpy(c->iface, v, sizeof v))
int CANL2_enable_fifo(uint32_t h) SET(h, c->flags |= 1)
int CANL2_enable_fifo_transmit_ack(uint32_t h) SET(h, c->flags |= 2)
int CANL2_enable_dyn_obj_buf(uint32_t h) SET(h, c->flags |= 4)
int CANL2_enable_error_frame_detection(uint32_t h) SET(h, c->flags |= 8)
int CANL2_reset_rcv_fifo(uint32_t h) SET(h, c->count = 0)
int CANL2_reset_xmt_fifo(uint32_t h) RET(h, 0)
int CANL2_reset_lost_msg_counter(uint32_t h) SET(h, c->lost = 0)
int CANL2_init_signals(uint32_t h, uint32_t dir, uint32_t defaults) SET(h, c->sig_dir = dir; c->sig_out = defaults & dir)
int CANL2_write_signals(uint32_t h, uint32_t value, uint32_t care)
	SET(h, uint32_t m = care & c->sig_dir; c->sig_out = (c->sig_out & ~m) | (value & m))
int CANL2_read_signals(uint32_t h, uint32_t *value) SET(h, *value = c->sig_out)
int CANL2_get_time(uint32_t h, uint32_t *time) SET(h, *time = now_us(c))
int CANL2_get_serial_number(uint32_t h, int32_t *serial) SET(h, *serial = 1000 + (int)h)
int CANL2_get_version(uint32_t h, int32_t *sw, int32_t *fw, int32_t *hw, int32_t *license, int32_t *chip)
	SET(h, *sw = 100; *fw = 100; *hw = 100; *license = 0; *chip = 0)
int CANL2_get_bus_state(uint32_t h) RET(h, 0)
int CANL2_read_xmt_fifo_level(uint32_t h) RET(h, 0)
int CANL2_reinitialize(uint32_t h) SET(h, clear(c))
int CANL2_read_rcv_fifo_level(uint32_t h) RET(h, c->count)

int CANL2_set_rcv_fifo_size(uint32_t h, int size)
{
	OPEN(h);
	if (size < 1 || size > FIFO_MAX)
		return E_RANGE;
	c->fifo_size = size;
	return 0;
}

int CANL2_read_ac(uint32_t h, PARAM *p)
{
	OPEN(h);
	if (!c->count)
		return 0;
	FRAME *f = &c->fifo[c->head];
	c->head = (c->head + 1) % FIFO_MAX, c->count--;
	memset(p, 0, sizeof *p);
	p->ident = f->ident, p->len = f->len, p->time = f->time, p->lost = c->lost, p->can = h;
	memcpy(p->data, f->data, 8);
	return f->type;
}

int CANL2_send_data(uint32_t h, uint32_t ident, int xtd, int len, const uint8_t *data)
	RET(h, transmit(c, ident, !!xtd, 0, len, data))
int CANL2_send_remote(uint32_t h, uint32_t ident, int xtd, int len) RET(h, transmit(c, ident, !!xtd, 1, len, NULL))

int CANL2_define_object(uint32_t h, uint32_t ident, int32_t *number, int type, int rcv_int, int auto_remote, int ack)
{
	OPEN(h);
	if (c->nobj == OBJECTS)
		return E_OBJECT;
	if (type != 0 && type != 1)
		return E_RANGE;
	c->obj[c->nobj] = (OBJ){ ident, 0, type, auto_remote };
	*number = ++c->nobj;
	return 0;
}

int CANL2_supply_object_data(uint32_t h, int n, int len, const uint8_t *data) OBJ_RET(h, n, supply(o, len, data))
int CANL2_supply_rcv_object_data(uint32_t h, int n, int len, const uint8_t *data) OBJ_RET(h, n, supply(o, len, data))
int CANL2_send_object(uint32_t h, int n, int len) OBJ_RET(h, n, send_obj(c, o, len))
int CANL2_send_remote_object(uint32_t h, int n, int len) OBJ_RET(h, n, transmit(c, o->ident, o->ident > 0x7FF, 1, len, NULL))

int CANL2_write_object(uint32_t h, int n, int len, const uint8_t *data)
{
	OPEN(h);
	OBJECT(n);
	int ret = supply(o, len, data);
	return ret ? ret : send_obj(c, o, len);
}

int CANL2_define_cyclic(uint32_t h, int n, uint32_t rate, uint32_t cycles)
{
	OPEN(h);
	OBJECT(n);
	int ret = 0;
	for (uint32_t i = 0; i < cycles && !ret; i++)
		ret = send_obj(c, o, o->len);
	return ret;
}

int CANL2_read_rcv_data(uint32_t h, int n, uint8_t *data, uint32_t *time)
{
	OPEN(h);
	OBJECT(n);
	int was_new = o->is_new;
	memcpy(data, o->data, o->len);
	*time = o->time, o->is_new = 0;
	return was_new;
}

int CANL2_read_xmt_data(uint32_t h, int n, int32_t *len, uint8_t *data)
{
	OPEN(h);
	OBJECT(n);
	memcpy(data, o->data, o->len);
	*len = o->len;
	return 0;
}

static int set_led(uint32_t h, const LED *p, int red)
{
	OPEN(h);
	if (p->count < 0 || p->count > LED_STEPS)
		return E_RANGE;
	*(red ? &c->red : &c->green) = *p;
	return 0;
}

int CANL2_set_red_led_feature(uint32_t h, const LED *p) { return set_led(h, p, 1); }
int CANL2_set_green_led_feature(uint32_t h, const LED *p) { return set_led(h, p, 0); }
