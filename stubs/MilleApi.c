/* Stand-in for the host's native API library (MilleApi.dll), which cannot be had: only the entry
 * points that Utility.Schema.NativeBridge and Utility.RSS_API import.
 *
 * Memory area: a handle holding the last error ("" when none) and the result string of the last
 * call; both are handed out as malloc'd copies, which the caller frees.
 * Schema: the default data connection is the database named by the environment variable
 * MILLEAPI_DB, a text file that holds the schema version; this library updates it up to
 * ULTIMA_VERSIONE.
 * RRS: a session aligns with the server at sIpAddress, port sRpc, over TCP; the alignment runs
 * while the server keeps the connection open. API_IsServerListen checks that Address:EndPoint
 * accepts TCP connections. */
#define _GNU_SOURCE
#include <netdb.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define ULTIMA_VERSIONE 5
#define MAX_RRS 16

typedef struct { char *last_error; char *result; } mem_area;
typedef struct { char *path; } data_connection;
typedef struct { int used; int state; int fd; int filter; } rrs_session;

enum { RRS_ERRORE = -1, RRS_ATTIVO = 0, RRS_IN_CORSO = 1, RRS_DISABILITATO = 2 };
static rrs_session sessions[MAX_RRS];

static void set_text(char **field, const char *text)
{
    free(*field);
    *field = strdup(text);
}

void *mem_create_handle(void) { return calloc(1, sizeof(mem_area)); }

void mem_destroy_handle(void *handle)
{
    mem_area *m = handle;
    if (!m) return;
    free(m->last_error);
    free(m->result);
    free(m);
}

char *mem_get_last_error(void *handle)
{
    mem_area *m = handle;
    return strdup(m->last_error ? m->last_error : "");
}

char *mem_get_result_string(void *handle)
{
    mem_area *m = handle;
    return strdup(m->result ? m->result : "");
}

void *API_create_default_data_connection(void)
{
    const char *path = getenv("MILLEAPI_DB");
    data_connection *dc;
    if (!path || !*path || !(dc = malloc(sizeof *dc))) return NULL;
    dc->path = strdup(path);
    return dc;
}

void API_DCN_destroy(void *dataConnection)
{
    data_connection *dc = dataConnection;
    free(dc->path);
    free(dc);
}

/* Reads the schema version of the database; on failure sets the error and returns -1. */
static int read_version(mem_area *m, data_connection *dc)
{
    char msg[512];
    int version = -1;
    FILE *f = fopen(dc->path, "r");
    if (!f) {
        snprintf(msg, sizeof msg, "Database non raggiungibile: %s", dc->path);
        set_text(&m->last_error, msg);
        return -1;
    }
    if (fscanf(f, "%d", &version) != 1 || version < 0) {
        snprintf(msg, sizeof msg, "Versione dello schema non valida in %s", dc->path);
        set_text(&m->last_error, msg);
        version = -1;
    }
    fclose(f);
    return version;
}

void schema_dammi_versione_milleapi(void *handle, void *dataConnection)
{
    mem_area *m = handle;
    char text[16];
    int version = read_version(m, dataConnection);
    if (version < 0) return;
    snprintf(text, sizeof text, "%d", version);
    set_text(&m->result, text);
}

void schema_aggiorna_milleapi(void *handle, int do_it, void *dataConnection)
{
    mem_area *m = handle;
    data_connection *dc = dataConnection;
    FILE *f;
    int version = read_version(m, dc);
    if (version < 0) return;
    if (version > ULTIMA_VERSIONE) {
        set_text(&m->last_error, "Lo schema del database e' piu' recente di questa libreria");
        return;
    }
    /* do_it == 0 only checks that the schema can be updated. */
    if (!do_it || version == ULTIMA_VERSIONE) return;
    f = fopen(dc->path, "w");
    if (f) fprintf(f, "%d\n", ULTIMA_VERSIONE);
    if (!f || fclose(f) != 0) set_text(&m->last_error, "Aggiornamento dello schema non riuscito");
}

void schema_dammi_ultima_versione(void *handle)
{
    char text[16];
    snprintf(text, sizeof text, "%d", ULTIMA_VERSIONE);
    set_text(&((mem_area *)handle)->result, text);
}

/* Opens a TCP connection to host:port; -1 when nothing accepts it. */
static int connect_tcp(const char *host, const char *port)
{
    struct addrinfo hints = { 0 }, *res, *ai;
    int fd = -1;
    hints.ai_socktype = SOCK_STREAM;
    if (!host || !port || getaddrinfo(host, port, &hints, &res) != 0) return -1;
    for (ai = res; ai && fd < 0; ai = ai->ai_next) {
        fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
        if (fd >= 0 && connect(fd, ai->ai_addr, ai->ai_addrlen) != 0) {
            close(fd);
            fd = -1;
        }
    }
    freeaddrinfo(res);
    return fd;
}

static rrs_session *session(int h)
{
    return h >= 1 && h <= MAX_RRS && sessions[h - 1].used ? &sessions[h - 1] : NULL;
}

int API_RRS_New(void)
{
    for (int i = 0; i < MAX_RRS; i++)
        if (!sessions[i].used) {
            sessions[i] = (rrs_session){ 1, RRS_DISABILITATO, -1, 0 };
            return i + 1;
        }
    return 0;
}

void API_RRS_Delete(int h)
{
    rrs_session *s = session(h);
    if (!s) return;
    if (s->fd >= 0) close(s->fd);
    s->used = 0;
}

int API_RRS_GetInfo(int h)
{
    rrs_session *s = session(h);
    struct pollfd p;
    char buf[256];
    if (!s) return RRS_ERRORE;
    if (s->state == RRS_IN_CORSO) {
        p.fd = s->fd;
        p.events = POLLIN;
        /* The server closing the connection ends the alignment. */
        if (poll(&p, 1, 100) > 0) {
            ssize_t n = recv(s->fd, buf, sizeof buf, 0);
            if (n <= 0) {
                s->state = n == 0 ? RRS_ATTIVO : RRS_ERRORE;
                close(s->fd);
                s->fd = -1;
            }
        }
    }
    return s->state;
}

void API_RRS_start_allinea(int h, int tipo_server, const char *sUserId, const char *sPwd,
                           const char *sIpAddress, const char *sRpc, const char *sR)
{
    rrs_session *s = session(h);
    if (!s || s->state == RRS_IN_CORSO) return;
    s->fd = connect_tcp(sIpAddress, sRpc);
    s->state = s->fd >= 0 ? RRS_IN_CORSO : RRS_ERRORE;
}

void API_RRS_SetFilterBallonTip(int h, int filter)
{
    rrs_session *s = session(h);
    if (s) s->filter = filter;
}

int API_IsServerListen(int cooperativa, const char *Prot, const char *Address, const char *EndPoint,
                       const char *sUsr, const char *sPwd)
{
    int fd = connect_tcp(Address, EndPoint);
    if (fd < 0) return 0;
    close(fd);
    return 1;
}
