/* Stand-in for msquic.dll (the msquic library), built off Windows into libmsquic.so beside
 * Program.exe. It is no QUIC: there is no TLS and no retransmission but for the hello, which is
 * enough on this machine's loopback. It has only what psnpn1117r2_quic.Ask calls, with the API
 * table's slots, layouts, parameter ids and event numbers of a 64-bit process. Events come from
 * one thread a connection, started by ConnectionStart.
 *
 * Its wire, over UDP, one message a datagram, the first byte saying what it is:
 *   'H', then for each ALPN a length byte and its bytes: the client's hello, sent every 500 ms
 *        until it is accepted
 *   'A'  the server accepts the hello, because it speaks one of the ALPNs offered
 *   'D', then bytes: the next bytes of the connection's one stream, in order, either way
 *   'C'  the client closes the connection
 */
#include <arpa/inet.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef struct { uint32_t length; uint8_t *buffer; } buf_t;
typedef int (*handler_t)(void *handle, void *context, void *event);
typedef struct stream stream_t;
typedef struct { int length; uint8_t bytes[256]; } hello_t;

typedef struct {
    handler_t handler;
    void *context;
    struct sockaddr_in local;
    int share, fd, started, closed;
    volatile int connected, shutdown;
    hello_t hello;
    stream_t *stream;
    pthread_t thread;
} conn_t;

struct stream {
    conn_t *conn;
    handler_t handler;
    void *context;
    void *volatile sent; /* the context of a send whose SEND_COMPLETE is still to come */
    uint64_t offset;
};

enum { CONNECTED = 0, CONNECTION_SHUTDOWN_COMPLETE = 3, RECEIVE = 1, SEND_COMPLETE = 2, STREAM_SHUTDOWN_COMPLETE = 7 };
#define PARAM_CONN_LOCAL_ADDRESS 0x05000001
#define PARAM_CONN_SHARE_UDP_BINDING 0x05000007
#define FAILED (-1)

/* The event's type is at offset 0, its fields from offset 8. */
static void deliver(handler_t handler, void *handle, void *context, uint32_t type, uint64_t a, uint64_t b, uint64_t c, uint64_t d)
{
    uint64_t event[6] = { type, a, b, c, d, 0 };
    handler(handle, context, event);
}

static void *run(void *arg)
{
    conn_t *c = arg;
    uint8_t data[65536];
    struct pollfd p = { c->fd, POLLIN, 0 };
    for (int tick = 0; !c->shutdown; tick++)
    {
        if (!c->connected && tick % 25 == 0) send(c->fd, c->hello.bytes, c->hello.length, 0);
        stream_t *s = c->stream;
        void *sent = s ? s->sent : NULL;
        if (sent)
        {
            s->sent = NULL;
            deliver(s->handler, s, s->context, SEND_COMPLETE, 0, (uint64_t)sent, 0, 0);
        }
        if (poll(&p, 1, 20) < 1) continue;
        ssize_t n = recv(c->fd, data, sizeof data, 0);
        s = c->stream; /* it may have been opened while this thread waited */
        /* A refusal from the peer's machine is ignored: the hello goes on until shutdown. */
        if (n < 1) continue;
        if (data[0] == 'A' && !c->connected)
        {
            c->connected = 1;
            deliver(c->handler, c, c->context, CONNECTED, 0, 0, 0, 0);
        }
        else if (data[0] == 'D' && s)
        {
            /* RECEIVE: absolute offset, total length, the buffer array, then the count. */
            buf_t b = { (uint32_t)(n - 1), data + 1 };
            deliver(s->handler, s, s->context, RECEIVE, s->offset, b.length, (uint64_t)&b, 1);
            s->offset += b.length;
        }
    }
    if (c->fd >= 0)
    {
        send(c->fd, "C", 1, 0);
        close(c->fd);
    }
    stream_t *s = c->stream;
    c->stream = NULL;
    if (s && s->sent) deliver(s->handler, s, s->context, SEND_COMPLETE, 1, (uint64_t)s->sent, 0, 0); /* canceled */
    if (s) deliver(s->handler, s, s->context, STREAM_SHUTDOWN_COMPLETE, 0, 0, 0, 0);
    deliver(c->handler, c, c->context, CONNECTION_SHUTDOWN_COMPLETE, 0, 0, 0, 0);
    /* The caller closes the connection from inside that event, so it is freed here. */
    if (c->closed) free(c);
    return NULL;
}

static int start(conn_t *c)
{
    if (pthread_create(&c->thread, NULL, run, c) != 0) return FAILED;
    pthread_detach(c->thread);
    c->started = 1;
    return 0;
}

static int SetParam(void *handle, uint32_t param, uint32_t length, const void *value)
{
    conn_t *c = handle;
    if (param == PARAM_CONN_SHARE_UDP_BINDING && length == 1) c->share = *(const uint8_t *)value;
    else if (param == PARAM_CONN_LOCAL_ADDRESS && length >= sizeof c->local) memcpy(&c->local, value, sizeof c->local);
    else return FAILED;
    return 0;
}

static int RegistrationOpen(const void *config, void **registration)
{
    *registration = malloc(1);
    return 0;
}

static void Free(void *handle) { free(handle); }

/* The configuration is the hello the connection sends, with the ALPNs it offers. */
static int ConfigurationOpen(void *registration, const buf_t *alpns, uint32_t count, const void *settings, uint32_t size, void *context, void **configuration)
{
    hello_t *hello = calloc(1, sizeof *hello);
    hello->bytes[hello->length++] = 'H';
    for (uint32_t i = 0; i < count; i++)
    {
        if (alpns[i].length > 255 || hello->length + 1 + alpns[i].length > sizeof hello->bytes) { free(hello); return FAILED; }
        hello->bytes[hello->length++] = (uint8_t)alpns[i].length;
        memcpy(hello->bytes + hello->length, alpns[i].buffer, alpns[i].length);
        hello->length += alpns[i].length;
    }
    *configuration = hello;
    return 0;
}

/* Nothing is encrypted, so there is no credential to load. */
static int ConfigurationLoadCredential(void *configuration, const void *credential) { return 0; }

static int ConnectionOpen(void *registration, handler_t handler, void *context, void **connection)
{
    conn_t *c = calloc(1, sizeof *c);
    c->handler = handler;
    c->context = context;
    c->fd = -1;
    c->local.sin_family = AF_INET;
    *connection = c;
    return 0;
}

static void ConnectionClose(void *connection) { ((conn_t *)connection)->closed = 1; }

static void ConnectionShutdown(void *connection, uint32_t flags, uint64_t code)
{
    conn_t *c = connection;
    c->shutdown = 1;
    /* One that never started still gets its shutdown events from a thread of its own. */
    if (!c->started) start(c);
}

static int ConnectionStart(void *connection, void *configuration, uint16_t family, const char *server, uint16_t port)
{
    conn_t *c = connection;
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons(port) };
    int one = 1;
    if (family != AF_INET || inet_pton(AF_INET, server, &to.sin_addr) != 1) return FAILED;
    c->hello = *(const hello_t *)configuration;
    c->fd = socket(AF_INET, SOCK_DGRAM, 0);
    if (c->fd < 0) return FAILED;
    if ((c->share && setsockopt(c->fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one) != 0)
        || bind(c->fd, (struct sockaddr *)&c->local, sizeof c->local) != 0
        || connect(c->fd, (struct sockaddr *)&to, sizeof to) != 0
        || start(c) != 0)
    {
        close(c->fd);
        c->fd = -1;
        return FAILED;
    }
    return 0;
}

static int StreamOpen(void *connection, uint32_t flags, handler_t handler, void *context, void **stream)
{
    conn_t *c = connection;
    stream_t *s = calloc(1, sizeof *s);
    s->conn = c;
    s->handler = handler;
    s->context = context;
    c->stream = s;
    *stream = s;
    return 0;
}

static int StreamStart(void *stream, uint32_t flags) { return 0; }

/* The bytes leave at once, in datagrams of at most 1200; SEND_COMPLETE follows from the
 * connection's thread. */
static int StreamSend(void *stream, const buf_t *buffers, uint32_t count, uint32_t flags, void *context)
{
    stream_t *s = stream;
    uint8_t datagram[1201] = { 'D' };
    if (s->sent || !s->conn->connected || s->conn->shutdown) return FAILED;
    for (uint32_t i = 0; i < count; i++)
        for (uint32_t at = 0; at < buffers[i].length; at += 1200)
        {
            uint32_t n = buffers[i].length - at < 1200 ? buffers[i].length - at : 1200;
            memcpy(datagram + 1, buffers[i].buffer + at, n);
            if (send(s->conn->fd, datagram, n + 1, 0) < 0) return FAILED;
        }
    s->sent = context;
    return 0;
}

static void *table[26];

int MsQuicOpenVersion(uint32_t version, const void **api)
{
    if (version != 2) return FAILED;
    table[3] = SetParam;
    table[5] = RegistrationOpen;
    table[6] = Free;
    table[8] = ConfigurationOpen;
    table[9] = Free;
    table[10] = ConfigurationLoadCredential;
    table[15] = ConnectionOpen;
    table[16] = ConnectionClose;
    table[17] = ConnectionShutdown;
    table[18] = ConnectionStart;
    table[21] = StreamOpen;
    table[22] = Free;
    table[23] = StreamStart;
    table[25] = StreamSend;
    *api = table;
    return 0;
}

void MsQuicClose(const void *api) { }
