/*
 * Stand-in for a J2534 04.04 pass-through adapter and its driver DLL: a simulated device with a
 * simulated ECU behind its bus, exporting the PassThru functions that Driver calls. One device
 * may be open at a time; it holds channels with their filters, periodic messages, configuration
 * and receive queue. The ECU answers ISO 15765 (and single-frame raw CAN) requests: 0x22 with
 * 0x62 and four bytes per identifier, 0x3E with 0x7E (none when bit 7 is set), anything else with
 * 7F <service> 11. An ISO 15765 write is confirmed by a transmit indication, as adapters do.
 */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    unsigned int ProtocolID, RxStatus, TxFlags, Timestamp, DataSize, ExtraDataIndex;
    unsigned char Data[4128];
} PASSTHRU_MSG;
typedef struct { unsigned int Parameter, Value; } SCONFIG;
typedef struct { unsigned int NumOfParams; SCONFIG *ConfigPtr; } SCONFIG_LIST;

enum { OK = 0, NOT_SUPPORTED = 1, INVALID_CHANNEL = 2, INVALID_PROTOCOL = 3, NULL_PARAMETER = 4,
       FAILED = 7, TIMEOUT = 9, INVALID_MSG = 10, EXCEEDED_LIMIT = 12, INVALID_MSG_ID = 13,
       DEVICE_IN_USE = 14, INVALID_IOCTL = 15, BUFFER_EMPTY = 16, BUFFER_FULL = 17,
       PIN_INVALID = 19, INVALID_FILTER = 22, NO_FLOW_CONTROL = 23, INVALID_DEVICE = 26 };
enum { CAN = 5, ISO15765 = 6, PASS = 1, BLOCK = 2, FLOW = 3, TX_DONE = 8, FIRST_FRAME = 2,
       ID29 = 0x100, SLOTS = 10, QUEUE = 64, CHANNELS = 4 };

typedef struct { int used; unsigned int type; PASSTHRU_MSG mask, pattern, flow; } Filter;
typedef struct {
    int used; unsigned int id, protocol, flags, baud, loopback;
    Filter filters[SLOTS];
    int periodic[SLOTS]; PASSTHRU_MSG periodicMsg[SLOTS]; unsigned int interval[SLOTS];
    PASSTHRU_MSG queue[QUEUE]; int head, count;
} Channel;

static unsigned int device, nextId = 1, programmed;
static Channel channels[CHANNELS];
static char lastError[80] = "";
static unsigned int clockUs;

static int fail(int code, const char *text) {
    snprintf(lastError, sizeof lastError, "%s", text);
    return code;
}

static Channel *find(unsigned int id) {
    for (int i = 0; i < CHANNELS; i++) if (channels[i].used && channels[i].id == id) return &channels[i];
    return NULL;
}

static unsigned int canId(const PASSTHRU_MSG *m) {
    return (unsigned)m->Data[0] << 24 | m->Data[1] << 16 | m->Data[2] << 8 | m->Data[3];
}

static int matches(const PASSTHRU_MSG *m, const Filter *f) {
    for (unsigned int i = 0; i < f->mask.DataSize; i++)
        if (i >= m->DataSize || (m->Data[i] & f->mask.Data[i]) != (f->pattern.Data[i] & f->mask.Data[i])) return 0;
    return 1;
}

/* A message is received when a pass or flow-control filter matches it and no block filter does. */
static int passes(Channel *c, const PASSTHRU_MSG *m) {
    int pass = 0;
    for (int i = 0; i < SLOTS; i++) {
        if (!c->filters[i].used || !matches(m, &c->filters[i])) continue;
        if (c->filters[i].type == BLOCK) return 0;
        pass = 1;
    }
    return pass;
}

static void enqueue(Channel *c, unsigned int rx, unsigned int id, const unsigned char *data, unsigned int size) {
    if (c->count == QUEUE) return;
    PASSTHRU_MSG *m = &c->queue[(c->head + c->count++) % QUEUE];
    memset(m, 0, sizeof *m);
    m->ProtocolID = c->protocol; m->RxStatus = rx | (c->flags & ID29); m->Timestamp = clockUs += 1000;
    m->Data[0] = id >> 24; m->Data[1] = id >> 16; m->Data[2] = id >> 8; m->Data[3] = id;
    memcpy(m->Data + 4, data, size);
    m->DataSize = 4 + size; m->ExtraDataIndex = m->DataSize;
}

/* The ECU answers on its physical response ID: 11-bit requests + 8, 29-bit with source and target swapped. */
static unsigned int responseId(unsigned int id, int extended) {
    if (extended) return (id & 0xFFFF0000u) | (id & 0xFF) << 8 | (id >> 8 & 0xFF);
    return id == 0x7DF ? 0x7E8 : id + 8;
}

static unsigned int ecu(const unsigned char *q, unsigned int size, unsigned char *a) {
    if (size == 0) return 0;
    if (q[0] == 0x3E) {
        if (size > 1 && (q[1] & 0x80)) return 0;
        a[0] = 0x7E; a[1] = size > 1 ? q[1] : 0; return 2;
    }
    if (q[0] == 0x22 && size >= 3 && size % 2 == 1) {
        unsigned int n = 1; a[0] = 0x62;
        for (unsigned int i = 1; i + 1 < size; i += 2) {
            a[n++] = q[i]; a[n++] = q[i + 1];
            for (int k = 0; k < 4; k++) a[n++] = (unsigned char)(q[i] + q[i + 1] + k);
        }
        return n;
    }
    a[0] = 0x7F; a[1] = q[0]; a[2] = 0x11; return 3;
}

static int transmit(Channel *c, const PASSTHRU_MSG *m) {
    unsigned char answer[4096];
    unsigned int id = canId(m), size, reply;
    if (m->ProtocolID != c->protocol) return fail(INVALID_MSG, "Message protocol differs from the channel");
    if (m->DataSize > 4128 || (c->protocol == CAN && (m->DataSize < 4 || m->DataSize > 12)) ||
        (c->protocol == ISO15765 && (m->DataSize < 5 || m->DataSize > 4099)))
        return fail(INVALID_MSG, "Invalid DataSize");
    if (c->protocol == ISO15765) {
        int flow = 0;
        for (int i = 0; i < SLOTS; i++)
            if (c->filters[i].used && c->filters[i].type == FLOW && canId(&c->filters[i].flow) == id) flow = 1;
        if (!flow) return fail(NO_FLOW_CONTROL, "No flow control filter for this ID");
        enqueue(c, TX_DONE, id, NULL, 0);
        size = ecu(m->Data + 4, m->DataSize - 4, answer);
    } else if (c->protocol == CAN) {
        unsigned int length = m->DataSize > 4 ? m->Data[4] & 0x0F : 0;
        if ((m->Data[4] & 0xF0) != 0 || length == 0 || length + 5 > m->DataSize) return OK;
        size = ecu(m->Data + 5, length, answer + 1);
        if (size == 0 || size > 7) return OK;
        answer[0] = (unsigned char)size; memset(answer + size + 1, 0, 7 - size); size = 8;
    } else return OK;
    if (size == 0) return OK;
    PASSTHRU_MSG probe = *m;
    reply = responseId(id, (c->flags & ID29) != 0);
    probe.Data[0] = reply >> 24; probe.Data[1] = reply >> 16; probe.Data[2] = reply >> 8; probe.Data[3] = reply;
    if (!passes(c, &probe)) return OK;
    if (c->protocol == ISO15765 && size > 7) enqueue(c, FIRST_FRAME, reply, NULL, 0);
    enqueue(c, 0, reply, answer, size);
    return OK;
}

int PassThruOpen(void *name, unsigned int *id) {
    (void)name;
    if (!id) return fail(NULL_PARAMETER, "Null parameter");
    if (device) return fail(DEVICE_IN_USE, "Device already open");
    *id = device = nextId++;
    return OK;
}

int PassThruClose(unsigned int id) {
    if (!device || id != device) return fail(INVALID_DEVICE, "Invalid device ID");
    memset(channels, 0, sizeof channels); programmed = 0;
    device = 0;
    return OK;
}

int PassThruConnect(unsigned int id, unsigned int protocol, unsigned int flags, unsigned int baud, unsigned int *channel) {
    if (!device || id != device) return fail(INVALID_DEVICE, "Invalid device ID");
    if (!channel) return fail(NULL_PARAMETER, "Null parameter");
    if (protocol < 1 || protocol > 10) return fail(INVALID_PROTOCOL, "Invalid protocol ID");
    for (int i = 0; i < CHANNELS; i++) {
        if (channels[i].used) continue;
        memset(&channels[i], 0, sizeof channels[i]);
        channels[i].used = 1; channels[i].protocol = protocol; channels[i].flags = flags; channels[i].baud = baud;
        *channel = channels[i].id = nextId++;
        return OK;
    }
    return fail(EXCEEDED_LIMIT, "No free channel");
}

int PassThruDisconnect(unsigned int channel) {
    Channel *c = find(channel);
    if (!c) return fail(INVALID_CHANNEL, "Invalid channel ID");
    c->used = 0;
    return OK;
}

int PassThruReadMsgs(unsigned int channel, PASSTHRU_MSG *msgs, unsigned int *count, unsigned int timeout) {
    Channel *c = find(channel);
    if (!c) return fail(INVALID_CHANNEL, "Invalid channel ID");
    if (!msgs || !count) return fail(NULL_PARAMETER, "Null parameter");
    unsigned int wanted = *count, n = 0;
    /* Nothing arrives on this bus unasked, so a short read waits out its timeout. */
    if ((unsigned int)c->count < wanted && timeout) usleep(timeout * 1000);
    for (; n < wanted && c->count; n++, c->count--, c->head = (c->head + 1) % QUEUE) msgs[n] = c->queue[c->head];
    *count = n;
    if (n == wanted) return OK;
    if (timeout) return TIMEOUT;
    return n ? OK : BUFFER_EMPTY;
}

int PassThruWriteMsgs(unsigned int channel, PASSTHRU_MSG *msgs, unsigned int *count, unsigned int timeout) {
    Channel *c = find(channel);
    (void)timeout;
    if (!c) return fail(INVALID_CHANNEL, "Invalid channel ID");
    if (!msgs || !count) return fail(NULL_PARAMETER, "Null parameter");
    unsigned int n = 0;
    for (int result; n < *count; n++)
        if ((result = transmit(c, &msgs[n])) != OK) { *count = n; return result; }
    return OK;
}

int PassThruStartPeriodicMsg(unsigned int channel, PASSTHRU_MSG *msg, unsigned int *id, unsigned int interval) {
    Channel *c = find(channel);
    if (!c) return fail(INVALID_CHANNEL, "Invalid channel ID");
    if (!msg || !id) return fail(NULL_PARAMETER, "Null parameter");
    if (interval < 5 || interval > 65535) return fail(11, "Invalid time interval");
    for (unsigned int i = 0; i < SLOTS; i++) {
        if (c->periodic[i]) continue;
        c->periodic[i] = 1; c->periodicMsg[i] = *msg; c->interval[i] = interval;
        *id = i;
        return OK;
    }
    return fail(EXCEEDED_LIMIT, "Too many periodic messages");
}

int PassThruStopPeriodicMsg(unsigned int channel, unsigned int id) {
    Channel *c = find(channel);
    if (!c) return fail(INVALID_CHANNEL, "Invalid channel ID");
    if (id >= SLOTS || !c->periodic[id]) return fail(INVALID_MSG_ID, "Invalid message ID");
    c->periodic[id] = 0;
    return OK;
}

int PassThruStartMsgFilter(unsigned int channel, unsigned int type, PASSTHRU_MSG *mask, PASSTHRU_MSG *pattern,
                           PASSTHRU_MSG *flow, unsigned int *id) {
    Channel *c = find(channel);
    if (!c) return fail(INVALID_CHANNEL, "Invalid channel ID");
    if (!mask || !pattern || !id || (type == FLOW && !flow)) return fail(NULL_PARAMETER, "Null parameter");
    if (type < PASS || type > FLOW || (type == FLOW) != (c->protocol == ISO15765))
        return fail(NOT_SUPPORTED, "Filter type not supported on this protocol");
    if (mask->DataSize > 12 || mask->DataSize != pattern->DataSize) return fail(INVALID_MSG, "Invalid filter size");
    for (unsigned int i = 0; i < SLOTS; i++) {
        if (c->filters[i].used) continue;
        Filter *f = &c->filters[i];
        f->used = 1; f->type = type; f->mask = *mask; f->pattern = *pattern;
        if (flow) f->flow = *flow;
        *id = i;
        return OK;
    }
    return fail(EXCEEDED_LIMIT, "Too many filters");
}

int PassThruStopMsgFilter(unsigned int channel, unsigned int id) {
    Channel *c = find(channel);
    if (!c) return fail(INVALID_CHANNEL, "Invalid channel ID");
    if (id >= SLOTS || !c->filters[id].used) return fail(INVALID_FILTER, "Invalid filter ID");
    c->filters[id].used = 0;
    return OK;
}

int PassThruReadVersion(unsigned int id, char *firmware, char *dll, char *api) {
    if (!device || id != device) return fail(INVALID_DEVICE, "Invalid device ID");
    if (!firmware || !dll || !api) return fail(NULL_PARAMETER, "Null parameter");
    strcpy(firmware, "SIM 1.0"); strcpy(dll, "J2534 stand-in 1.0"); strcpy(api, "04.04");
    return OK;
}

int PassThruGetLastError(char *text) {
    if (!text) return NULL_PARAMETER;
    strcpy(text, lastError);
    return OK;
}

static int config(Channel *c, unsigned int ioctl, SCONFIG_LIST *list) {
    if (!list || !list->ConfigPtr) return fail(NULL_PARAMETER, "Null parameter");
    for (unsigned int i = 0; i < list->NumOfParams; i++) {
        SCONFIG *p = &list->ConfigPtr[i];
        unsigned int *value = p->Parameter == 1 ? &c->baud : p->Parameter == 3 ? &c->loopback : NULL;
        if (!value) return fail(NOT_SUPPORTED, "Configuration parameter not supported");
        if (ioctl == 1) p->Value = *value; else *value = p->Value;
    }
    return OK;
}

int PassThruIoctl(unsigned int handle, unsigned int ioctl, void *input, void *output) {
    Channel *c = find(handle);
    switch (ioctl) {
    case 3:
    case 14:
        if (!device || handle != device) return fail(INVALID_DEVICE, "Invalid device ID");
        if (!output) return fail(NULL_PARAMETER, "Null parameter");
        *(unsigned int *)output = ioctl == 3 ? 12600 : programmed;
        return OK;
    case 1:
    case 2:
        if (!c) return fail(INVALID_CHANNEL, "Invalid channel ID");
        return config(c, ioctl, (SCONFIG_LIST *)input);
    case 7: case 8: case 9: case 10:
        if (!c) return fail(INVALID_CHANNEL, "Invalid channel ID");
        if (ioctl == 8) c->count = 0;
        if (ioctl == 9) memset(c->periodic, 0, sizeof c->periodic);
        if (ioctl == 10) memset(c->filters, 0, sizeof c->filters);
        return OK;
    default:
        return fail(INVALID_IOCTL, "Invalid IOCTL ID");
    }
}

int PassThruSetProgrammingVoltage(unsigned int id, unsigned int pin, unsigned int voltage) {
    if (!device || id != device) return fail(INVALID_DEVICE, "Invalid device ID");
    if (pin > 15) return fail(PIN_INVALID, "Invalid pin");
    programmed = voltage >= 0xFFFFFFFEu ? 0 : voltage;
    return OK;
}
