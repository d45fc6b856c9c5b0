/* Stand-in for the cubeSQL server and its client library cubeSQL.dll (ElveZo/src/CubeSQL.cs).
 * Exports the functions CubeSQL.cs declares and does their work over SQLite in this process: the
 * "server" is this machine and serves the database files of the folder CUBESQL_ROOT; a login must
 * give a host of this machine, port 4430 and the user and password in CUBESQL_USER / CUBESQL_PASSWORD.
 * Server commands: SHOW DATABASES, SHOW [MY] PRIVILEGES, USE / CREATE / DROP / RENAME DATABASE,
 * SHOW INFO (name/value rows, server_version 5.8.0), SHOW PREFERENCE name (none is set: no licence
 * key KEY_NAME), SHOW CONNECTIONS and CLOSE CONNECTION id (the open connections of this process);
 * a command also runs as a prepared statement, its ? bound like SQL values.
 * Also holds the two UTF-8 conversions CubeSQL.cs imports from kernel32.dll, for Mono on Linux
 * (ElveZo.exe.config maps them here); there a StringBuilder buffer holds UTF-8 bytes.
 * Build (.ci/run): SQLite linked in and hidden, so that it can't take the place of the SQLite that
 * System.Data.SQLite brings in the same process:
 *   cc -shared -fPIC -fvisibility=hidden -o libcubesql.so cubesql.c -Wl,--exclude-libs,ALL libsqlite3.a -lm */
#include <sqlite3.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <dirent.h>
#include <unistd.h>
#include <sys/stat.h>

#define API __attribute__((visibility("default")))
enum { kERR = -1, kTRUE = 1, kFALSE = 0, MAXCONN = 64, NTOK = 8 };

typedef struct { int ncols, nrows, cur, *types, *lens; char **cells; } cursor;   /* cells[row*ncols+col], row 0 = names */
typedef struct { int used, err, timeout; long seq; sqlite3 *db; char msg[512]; sqlite3_int64 changes;
                 cursor **curs; int ncurs; sqlite3_stmt **vms; char **vmcmds; int nvms; volatile int cancel; char user[128]; } conn;

static conn conns[MAXCONN];
static int last_err; static char last_msg[512];           /* errors of Connect and of unknown ids */
static long seq;
static void (*upload_cb)(double);
API void CursorFree(int id, int cid);

static int fail(conn *c, int code, const char *fmt, const char *arg) {
    int *e = c ? &c->err : &last_err; char *m = c ? c->msg : last_msg;
    *e = code; snprintf(m, 512, fmt, arg ? arg : "");
    return kERR;
}
static int sqlfail(conn *c) { return fail(c, sqlite3_errcode(c->db), "%s", sqlite3_errmsg(c->db)); }
static conn *get(int id) {
    if (id < 0 || id >= MAXCONN || !conns[id].used) { fail(NULL, kERR, "Invalid connection", NULL); return NULL; }
    return &conns[id];                                            /* an error stays until the next one: callers read it late */
}
static int need_db(conn *c) { return c->db ? 0 : fail(c, 1, "No database selected", NULL); }

/* ---- names and paths ---- */
static const char *root(void) { const char *r = getenv("CUBESQL_ROOT"); return r && *r ? r : NULL; }
static int path_of(conn *c, const char *name, char *out) {
    if (!root()) return fail(c, 1, "CUBESQL_ROOT names no folder", NULL);
    if (!*name || strchr(name, '/') || !strcmp(name, ".") || !strcmp(name, ".."))
        return fail(c, 1, "Invalid database name '%s'", name);
    snprintf(out, 4096, "%s/%s", root(), name);
    return 0;
}
static int exists(const char *p) { struct stat st; return !stat(p, &st) && S_ISREG(st.st_mode); }
static void unquote(const char *in, char *out) {                 /* 'O''Neil' -> O'Neil; bare names stay */
    size_t n = strlen(in);
    if (n >= 2 && in[0] == '\'' && in[n - 1] == '\'') {
        for (size_t i = 1; i < n - 1; i++) { *out++ = in[i]; if (in[i] == '\'' && in[i + 1] == '\'') i++; }
        *out = 0;
    } else strcpy(out, in);
}

/* ---- cursors ---- */
static cursor *cur_new(int ncols) {
    cursor *k = calloc(1, sizeof *k);
    k->ncols = ncols; k->cur = 1; k->types = calloc(ncols + 1, sizeof(int));
    k->cells = calloc(ncols + 1, sizeof(char *)); k->lens = calloc(ncols + 1, sizeof(int));
    return k;
}
static void cur_set(cursor *k, int row, int col, const void *v, int len) {
    if (row > k->nrows) {
        k->nrows = row;
        k->cells = realloc(k->cells, sizeof(char *) * k->ncols * (row + 1));
        k->lens = realloc(k->lens, sizeof(int) * k->ncols * (row + 1));
        memset(k->cells + row * k->ncols, 0, sizeof(char *) * k->ncols);
        memset(k->lens + row * k->ncols, 0, sizeof(int) * k->ncols);
    }
    if (!v) return;
    char *s = malloc(len + 1); memcpy(s, v, len); s[len] = 0;
    k->cells[row * k->ncols + col] = s; k->lens[row * k->ncols + col] = len;
}
static void cur_free(cursor *k) {
    for (int i = 0; i < (k->nrows + 1) * k->ncols; i++) free(k->cells[i]);
    free(k->cells); free(k->lens); free(k->types); free(k);
}
static int decl_type(const char *d) {
    char u[64] = ""; for (int i = 0; d && d[i] && i < 63; i++) u[i] = toupper((unsigned char)d[i]);
    if (!*u) return -1;
    if (strstr(u, "INT")) return 1;
    if (strstr(u, "CHAR") || strstr(u, "CLOB") || strstr(u, "TEXT")) return 3;
    if (strstr(u, "BLOB")) return 4;
    if (strstr(u, "REAL") || strstr(u, "FLOA") || strstr(u, "DOUB")) return 2;
    if (strstr(u, "BOOL")) return 5;
    if (strstr(u, "TIMESTAMP") || strstr(u, "DATETIME")) return 8;
    if (strstr(u, "DATE")) return 6;
    if (strstr(u, "TIME")) return 7;
    if (strstr(u, "CURRENCY") || strstr(u, "MONEY")) return 9;
    return -1;
}
static int add_cursor(conn *c, cursor *k) {
    int i = 0;
    while (i < c->ncurs && c->curs[i]) i++;
    if (i == c->ncurs) { c->curs = realloc(c->curs, sizeof(cursor *) * ++c->ncurs); }
    c->curs[i] = k;
    return i;
}
static int fill(conn *c, sqlite3_stmt *st) {                     /* runs st, keeps every row in a new cursor */
    int n = sqlite3_column_count(st), rc; cursor *k = cur_new(n);
    for (int i = 0; i < n; i++) {
        const char *nm = sqlite3_column_name(st, i);
        cur_set(k, 0, i, nm, strlen(nm));
        k->types[i] = decl_type(sqlite3_column_decltype(st, i));
    }
    for (int r = 1; (rc = sqlite3_step(st)) == SQLITE_ROW; r++)
        for (int i = 0; i < n; i++) {
            int t = sqlite3_column_type(st, i);
            if (k->types[i] < 0 && t != SQLITE_NULL) k->types[i] = t == SQLITE_INTEGER ? 1 : t == SQLITE_FLOAT ? 2 : t == SQLITE_BLOB ? 4 : 3;
            const void *v = t == SQLITE_NULL ? NULL : t == SQLITE_BLOB ? sqlite3_column_blob(st, i) : (const void *)sqlite3_column_text(st, i);
            cur_set(k, r, i, v ? v : (t == SQLITE_NULL ? NULL : ""), sqlite3_column_bytes(st, i));
        }
    for (int i = 0; i < n; i++) if (k->types[i] < 0) k->types[i] = 0;
    sqlite3_reset(st);
    if (rc != SQLITE_DONE) { cur_free(k); return sqlfail(c); }
    return add_cursor(c, k);
}
static cursor *getcur(int id, int cid) {
    conn *c = get(id);
    if (!c || cid < 0 || cid >= c->ncurs || !c->curs[cid]) { if (c) fail(c, 1, "Invalid cursor", NULL); return NULL; }
    return c->curs[cid];
}
static const char *cell(cursor *k, int row, int col, int *len) {
    if (row == -1) row = k->cur;                                 /* kCUBESQL_CURROW */
    if (row < 0 || row > k->nrows || col < 1 || col > k->ncols) return NULL;
    if (len) *len = k->lens[row * k->ncols + col - 1];
    return k->cells[row * k->ncols + col - 1];
}

/* ---- server commands: returns 0 for plain SQL, else 1 (2 when *rc is a new cursor) with the result in *rc ---- */
static int set_db(conn *c, const char *name) {                  /* a transaction still open is rolled back */
    char n[1024], p[4096]; sqlite3 *db;
    unquote(name, n);
    if (path_of(c, n, p)) return kERR;
    if (!exists(p)) return fail(c, 1, "Database '%s' does not exist", n);
    if (sqlite3_open_v2(p, &db, SQLITE_OPEN_READWRITE, NULL) != SQLITE_OK) { sqlite3_close(db); return fail(c, 1, "Unable to open database '%s'", n); }
    if (c->db) sqlite3_close_v2(c->db);
    c->db = db;
    sqlite3_busy_timeout(db, c->timeout * 1000);                 /* waits that long for another connection's transaction */
    return 0;
}
static void drop(conn *c);
static cursor *name_value(const char *a, const char *b) {        /* a cursor of two text columns */
    cursor *k = cur_new(2);
    cur_set(k, 0, 0, a, strlen(a)); cur_set(k, 0, 1, b, strlen(b)); k->types[0] = k->types[1] = 3;
    return k;
}
static int command(conn *c, const char *sql, int *rc) {
    char buf[4096], *t[NTOK] = {0}, *s = buf; int n = 0;
    snprintf(buf, sizeof buf, "%s", sql);
    while (n < NTOK) {                                            /* words and 'quoted' names */
        while (isspace((unsigned char)*s) || *s == ';') s++;
        if (!*s) break;
        t[n++] = s;
        if (*s == '\'') { for (s++; *s && !(*s == '\'' && s[1] != '\''); s += *s == '\'' ? 2 : 1); if (*s) s++; }
        else while (*s && !isspace((unsigned char)*s) && *s != ';') s++;
        if (*s) *s++ = 0;
    }
    if (n < 2) return 0;
    #define IS(i, w) (t[i] && !strcasecmp(t[i], w))
    char a[1024], b[1024], pa[4096], pb[4096];
    if (IS(0, "SHOW") && IS(1, "DATABASES") && n == 2) {
        DIR *d = root() ? opendir(root()) : NULL; struct dirent *e; cursor *k = cur_new(1); int r = 0;
        if (!d) { cur_free(k); *rc = fail(c, 1, "Unable to read the database folder", NULL); return 1; }
        cur_set(k, 0, 0, "databasename", 12); k->types[0] = 3;
        while ((e = readdir(d))) {
            size_t l = strlen(e->d_name);
            snprintf(pa, sizeof pa, "%s/%s", root(), e->d_name);
            if (e->d_name[0] == '.' || !exists(pa) || (l > 8 && !strcmp(e->d_name + l - 8, "-journal")) ||
                (l > 4 && (!strcmp(e->d_name + l - 4, "-wal") || !strcmp(e->d_name + l - 4, "-shm")))) continue;
            cur_set(k, ++r, 0, e->d_name, l);
        }
        closedir(d);
        *rc = add_cursor(c, k); return 2;
    }
    if (IS(0, "SHOW") && (IS(1, "PRIVILEGES") || (IS(1, "MY") && IS(2, "PRIVILEGES")))) {
        cursor *k = cur_new(3);                                   /* the one user of this server is its administrator */
        const char *h[] = {"privilege", "database", "table"}, *v[] = {"ADMIN", "*", "*"};
        for (int i = 0; i < 3; i++) { cur_set(k, 0, i, h[i], strlen(h[i])); cur_set(k, 1, i, v[i], strlen(v[i])); k->types[i] = 3; }
        *rc = add_cursor(c, k); return 2;
    }
    if (IS(0, "SHOW") && IS(1, "INFO") && n == 2) {
        cursor *k = name_value("name", "value");
        const char *nm[] = {"server_version", "server_name"}, *v[] = {"5.8.0", "cubeSQL stand-in"};
        for (int i = 0; i < 2; i++) { cur_set(k, i + 1, 0, nm[i], strlen(nm[i])); cur_set(k, i + 1, 1, v[i], strlen(v[i])); }
        *rc = add_cursor(c, k); return 2;
    }
    if (IS(0, "SHOW") && IS(1, "PREFERENCE") && n == 3) {       /* no preference is set */
        *rc = add_cursor(c, name_value("name", "value")); return 2;
    }
    if (IS(0, "SHOW") && IS(1, "CONNECTIONS") && n == 2) {
        cursor *k = name_value("id", "username"); int r = 0;
        k->types[0] = 1;
        for (int i = 0; i < MAXCONN; i++) {
            if (!conns[i].used) continue;
            snprintf(a, sizeof a, "%ld", conns[i].seq);
            cur_set(k, ++r, 0, a, strlen(a)); cur_set(k, r, 1, conns[i].user, strlen(conns[i].user));
        }
        *rc = add_cursor(c, k); return 2;
    }
    if (IS(0, "CLOSE") && IS(1, "CONNECTION") && n == 3) {
        long s = atol(t[2]); int i = 0;
        while (i < MAXCONN && !(conns[i].used && conns[i].seq == s)) i++;
        if (i == MAXCONN) *rc = fail(c, 1, "Connection %s does not exist", t[2]);
        else { drop(&conns[i]); *rc = 0; }
        return 1;
    }
    if (!IS(1, "DATABASE") || n < 3) return 0;
    unquote(t[2], a);
    if (IS(0, "USE") && n == 3) { *rc = set_db(c, t[2]); return 1; }
    if (IS(0, "CREATE") && (n == 3 || (n == 6 && IS(3, "IF") && IS(4, "NOT") && IS(5, "EXISTS")))) {
        sqlite3 *db;
        if (path_of(c, a, pa)) *rc = kERR;
        else if (exists(pa)) *rc = n == 6 ? 0 : fail(c, 1, "Database '%s' already exists", a);
        else if (sqlite3_open_v2(pa, &db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, NULL) != SQLITE_OK ||
                 sqlite3_exec(db, "PRAGMA user_version=0;", NULL, NULL, NULL) != SQLITE_OK) { sqlite3_close(db); *rc = fail(c, 1, "Unable to create database '%s'", a); }
        else *rc = sqlite3_close(db) == SQLITE_OK ? 0 : kERR;
        return 1;
    }
    if (IS(0, "DROP") && (n == 3 || (n == 5 && IS(3, "IF") && IS(4, "EXISTS")))) {
        if (path_of(c, a, pa)) *rc = kERR;
        else if (!exists(pa)) *rc = n == 5 ? 0 : fail(c, 1, "Database '%s' does not exist", a);
        else if (unlink(pa)) *rc = fail(c, 1, "Unable to drop database '%s'", a);
        else {
            const char *x[] = {"-journal", "-wal", "-shm"};
            for (int i = 0; i < 3; i++) { snprintf(pb, sizeof pb, "%s%s", pa, x[i]); unlink(pb); }
            *rc = 0;
        }
        return 1;
    }
    if (IS(0, "RENAME") && n == 5 && IS(3, "TO")) {
        unquote(t[4], b);
        if (path_of(c, a, pa) || path_of(c, b, pb)) *rc = kERR;
        else if (!exists(pa)) *rc = fail(c, 1, "Database '%s' does not exist", a);
        else if (exists(pb)) *rc = fail(c, 1, "Database '%s' already exists", b);
        else *rc = rename(pa, pb) ? fail(c, 1, "Unable to rename database '%s'", a) : 0;
        return 1;
    }
    return 0;
}

/* Steps st to its end. The server does not commit on its own: a statement that writes opens a
 * transaction when none is open, and Commit / Rollback end it (statements SQLite can't run in one aside). */
static int run(conn *c, sqlite3_stmt *st) {
    const char *q = sqlite3_sql(st); int rc;
    while (isspace((unsigned char)*q)) q++;
    if (!sqlite3_stmt_readonly(st) && sqlite3_get_autocommit(c->db) && sqlite3_strnicmp(q, "VACUUM", 6) &&
        sqlite3_strnicmp(q, "PRAGMA", 6) && sqlite3_strnicmp(q, "ATTACH", 6) && sqlite3_strnicmp(q, "DETACH", 6) &&
        sqlite3_exec(c->db, "BEGIN;", NULL, NULL, NULL) != SQLITE_OK) return sqlfail(c);
    while ((rc = sqlite3_step(st)) == SQLITE_ROW);
    sqlite3_reset(st);
    if (rc != SQLITE_DONE) return sqlfail(c);
    c->changes = sqlite3_changes(c->db);
    return 0;
}

/* ---- connection ---- */
API int Connect(const char *host, int port, const char *user, const char *password, int timeout, int encryption, int *id) {
    char me[256] = ""; int i;
    gethostname(me, sizeof me - 1);
    if (!host || !(!strcasecmp(host, "localhost") || !strcmp(host, "127.0.0.1") || !strcmp(host, "::1") || !strcasecmp(host, me)) || port != 4430)
        return fail(NULL, 10061, "Connection refused by %s", host);
    const char *u = getenv("CUBESQL_USER"), *p = getenv("CUBESQL_PASSWORD");
    if (!u || !p || !user || !password || strcmp(u, user) || strcmp(p, password))
        return fail(NULL, 1, "Wrong user name or password", NULL);
    for (i = 0; i < MAXCONN && conns[i].used; i++);
    if (i == MAXCONN) return fail(NULL, 1, "The maximum number of allowed connections has been reached", NULL);
    memset(&conns[i], 0, sizeof(conn));
    conns[i].used = 1; conns[i].timeout = timeout > 0 ? timeout : 12; conns[i].seq = ++seq;
    snprintf(conns[i].user, sizeof conns[i].user, "%s", user);
    *id = i; last_err = 0; last_msg[0] = 0;
    return 0;
}

static void drop(conn *c) {
    for (int i = 0; i < c->ncurs; i++) if (c->curs[i]) cur_free(c->curs[i]);
    for (int i = 0; i < c->nvms; i++) { if (c->vms[i]) sqlite3_finalize(c->vms[i]); free(c->vmcmds[i]); }
    free(c->curs); free(c->vms); free(c->vmcmds);
    if (c->db) sqlite3_close_v2(c->db);
    memset(c, 0, sizeof(conn));
}

API void Disconnect(void) {                                      /* takes no id: closes the newest open connection */
    conn *c = NULL;
    for (int i = 0; i < MAXCONN; i++) if (conns[i].used && (!c || conns[i].seq > c->seq)) c = &conns[i];
    if (c) drop(c);
}

API int SetDatabase(int id, const char *name) { conn *c = get(id); return c ? set_db(c, name ? name : "") : kERR; }
API int Ping(int id) { return get(id) ? 0 : kERR; }
API void Cancel(int id) { conn *c = get(id); if (c && c->db) sqlite3_interrupt(c->db); }
API int Errcode(int id) { return id >= 0 && id < MAXCONN && conns[id].used ? conns[id].err : last_err; }
API const char *Errmsg(int id) { return id >= 0 && id < MAXCONN && conns[id].used ? conns[id].msg : last_msg; }
API sqlite3_int64 Changes(int id) { conn *c = get(id); return c ? c->changes : 0; }

static int end_tx(int id, const char *sql) {
    conn *c = get(id);
    if (!c) return kERR;
    if (!c->db || sqlite3_get_autocommit(c->db)) return 0;       /* no open transaction: nothing to do */
    return sqlite3_exec(c->db, sql, NULL, NULL, NULL) == SQLITE_OK ? 0 : sqlfail(c);
}
API int Commit(int id) { return end_tx(id, "COMMIT;"); }
API int Rollback(int id) { return end_tx(id, "ROLLBACK;"); }

API int Execute(int id, const char *sql) {
    conn *c = get(id); int rc, r;
    if (!c) return kERR;
    if ((r = command(c, sql, &rc))) { if (r == 2 && rc >= 0) CursorFree(id, rc); return rc < 0 ? rc : 0; }
    if (need_db(c)) return kERR;
    for (const char *rest; *sql; sql = rest) {                   /* statement by statement */
        sqlite3_stmt *st;
        if (sqlite3_prepare_v2(c->db, sql, -1, &st, &rest) != SQLITE_OK) return sqlfail(c);
        rc = st ? run(c, st) : 0;
        sqlite3_finalize(st);
        if (rc) return rc;
    }
    return 0;
}

API int Select(int id, const char *sql) {
    conn *c = get(id); int rc, r; sqlite3_stmt *st;
    if (!c) return kERR;
    if ((r = command(c, sql, &rc))) return r == 2 || rc < 0 ? rc : add_cursor(c, cur_new(0));
    if (need_db(c)) return kERR;
    if (sqlite3_prepare_v2(c->db, sql, -1, &st, NULL) != SQLITE_OK) return sqlfail(c);
    if (!st) return fail(c, 1, "Empty statement", NULL);
    rc = fill(c, st);
    sqlite3_finalize(st);
    return rc;
}

static int bind(conn *c, sqlite3_stmt *st, int i, int type, const char *v, int size) {
    int rc;
    switch (type) {
    case 1: rc = sqlite3_bind_int(st, i, v ? atoi(v) : 0); break;
    case 2: rc = sqlite3_bind_double(st, i, v ? atof(v) : 0); break;
    case 4: rc = sqlite3_bind_blob(st, i, v, size, SQLITE_TRANSIENT); break;
    case 5: rc = sqlite3_bind_null(st, i); break;
    case 8: rc = sqlite3_bind_int64(st, i, v ? atoll(v) : 0); break;
    case 9: rc = sqlite3_bind_zeroblob(st, i, size); break;
    default: rc = v ? sqlite3_bind_text(st, i, v, size, SQLITE_TRANSIENT) : sqlite3_bind_null(st, i);
    }
    return rc == SQLITE_OK ? 0 : sqlfail(c);
}

API int Bind(int id, const char *sql, const char **values, const int *sizes, const int *types, int n) {
    conn *c = get(id); sqlite3_stmt *st; int rc = 0;
    if (!c || need_db(c)) return kERR;
    if (sqlite3_prepare_v2(c->db, sql, -1, &st, NULL) != SQLITE_OK) return sqlfail(c);
    for (int i = 0; i < n && !rc; i++)
        rc = bind(c, st, i + 1, types ? types[i] : 3, values[i], sizes ? sizes[i] : -1);
    if (!rc) rc = run(c, st);
    sqlite3_finalize(st);
    return rc;
}

/* ---- cursor functions; columns count from 1, row 0 holds the names ---- */
API int CursorNumRows(int id, int cid) { cursor *k = getcur(id, cid); return k ? k->nrows : kERR; }
API int CursorNumColumns(int id, int cid) { cursor *k = getcur(id, cid); return k ? k->ncols : kERR; }
API int CursorCurrentRow(int id, int cid) { cursor *k = getcur(id, cid); return k ? k->cur : kERR; }
API int CursorIsEOF(int id, int cid) { cursor *k = getcur(id, cid); return !k || k->cur < 1 || k->cur > k->nrows; }
API int CursorSeek(int id, int cid, int index) {
    cursor *k = getcur(id, cid); int r;
    if (!k) return kFALSE;
    r = index == -2 ? k->cur + 1 : index == -3 ? 1 : index == -4 ? k->nrows : index == -5 ? k->cur - 1 : index;
    if (r < 1 || r > k->nrows) { if (index == -2) k->cur = k->nrows + 1; return kFALSE; }
    k->cur = r;
    return kTRUE;
}
API int CursorColumntype(int id, int cid, int col) { cursor *k = getcur(id, cid); return k && col >= 1 && col <= k->ncols ? k->types[col - 1] : kERR; }
API const char *CursorField(int id, int cid, int row, int col, int len) { cursor *k = getcur(id, cid); return k ? cell(k, row, col, NULL) : NULL; }
API const char *CursorCstring(int id, int cid, int row, int col) { cursor *k = getcur(id, cid); return k ? cell(k, row, col, NULL) : NULL; }
API sqlite3_int64 CursorInt64(int id, int cid, int row, int col, sqlite3_int64 dflt) {
    cursor *k = getcur(id, cid); const char *v = k ? cell(k, row, col, NULL) : NULL;
    return v ? strtoll(v, NULL, 10) : dflt;
}
API int CursorInt(int id, int cid, int row, int col, int dflt) { return (int)CursorInt64(id, cid, row, col, dflt); }
API double CursorDouble(int id, int cid, int row, int col, double dflt) {
    cursor *k = getcur(id, cid); const char *v = k ? cell(k, row, col, NULL) : NULL;
    return v ? strtod(v, NULL) : dflt;
}
API sqlite3_int64 CursorRowid(int id, int cid, int row) {         /* the row's "rowid" column, when it selects one */
    cursor *k = getcur(id, cid);
    for (int i = 1; k && i <= k->ncols; i++)
        if (!strcasecmp(k->cells[i - 1], "rowid")) return CursorInt64(id, cid, row, i, 0);
    return 0;
}
API void CursorFree(int id, int cid) {
    if (!getcur(id, cid)) return;
    cur_free(conns[id].curs[cid]); conns[id].curs[cid] = NULL;
}

/* ---- virtual machines (prepared statements) ---- */
static sqlite3_stmt *getvm(int id, int vm, conn **pc) {
    conn *c = *pc = get(id);
    if (!c || vm < 0 || vm >= c->nvms || !c->vms[vm]) { if (c) fail(c, 1, "Invalid virtual machine", NULL); return NULL; }
    return c->vms[vm];
}
/* A server command is prepared as "SELECT ?, ?, ..." on a database of its own, which holds the
 * bound values until VMExecute puts them in place of the command's ? marks. */
static sqlite3 *binds;
static int is_command(const char *sql) {
    char w[2][16] = {"", ""};
    sscanf(sql, " %15[A-Za-z] %15[A-Za-z]", w[0], w[1]);
    return !strcasecmp(w[0], "SHOW") || !strcasecmp(w[0], "CLOSE") || !strcasecmp(w[1], "DATABASE");
}
API int VMPrepare(int id, const char *sql) {
    conn *c = get(id); sqlite3_stmt *st; int i = 0; char sel[4096] = "SELECT NULL";
    if (!c) return kERR;
    if (is_command(sql)) {
        int n = 0;
        for (const char *q = sql; *q; q++) if (*q == '?') n++;
        for (int k = 0; k < n && strlen(sel) < sizeof sel - 4; k++) strcat(sel, ", ?");
        if (!binds && sqlite3_open(":memory:", &binds) != SQLITE_OK) return fail(c, 1, "Out of memory", NULL);
        if (sqlite3_prepare_v2(binds, sel, -1, &st, NULL) != SQLITE_OK) return fail(c, 1, "%s", sqlite3_errmsg(binds));
    } else {
        if (need_db(c)) return kERR;
        if (sqlite3_prepare_v2(c->db, sql, -1, &st, NULL) != SQLITE_OK) return sqlfail(c);
        if (!st) return fail(c, 1, "Empty statement", NULL);
    }
    while (i < c->nvms && c->vms[i]) i++;
    if (i == c->nvms) {
        c->vms = realloc(c->vms, sizeof(sqlite3_stmt *) * ++c->nvms);
        c->vmcmds = realloc(c->vmcmds, sizeof(char *) * c->nvms);
    }
    c->vms[i] = st;
    c->vmcmds[i] = is_command(sql) ? strdup(sql) : NULL;
    return i;
}
static int vm_command(int id, conn *c, int vm, int *rc) {      /* runs a prepared server command */
    char text[4096] = ""; const char *q = c->vmcmds[vm]; int k = 1; sqlite3_stmt *st = c->vms[vm];
    if (sqlite3_step(st) != SQLITE_ROW) { sqlite3_reset(st); return fail(c, 1, "%s", sqlite3_errmsg(binds)); }
    for (; *q && strlen(text) < sizeof text - 1; q++) {
        size_t l = strlen(text);
        if (*q != '?') { text[l] = *q; text[l + 1] = 0; continue; }
        const char *v = (const char *)sqlite3_column_text(st, k++);
        snprintf(text + l, sizeof text - l, sqlite3_column_type(st, k - 1) == SQLITE_TEXT ? "'%s'" : "%s", v ? v : "NULL");
    }
    sqlite3_reset(st);
    return command(c, text, rc);
}
#define VMBIND(call) conn *c; sqlite3_stmt *st = getvm(id, vm, &c); if (!st) return kERR; return call == SQLITE_OK ? 0 : sqlfail(c)
API int VMBindInt(int id, int vm, int i, int v) { VMBIND(sqlite3_bind_int(st, i, v)); }
API int VMBindDouble(int id, int vm, int i, double v) { VMBIND(sqlite3_bind_double(st, i, v)); }
API int VMBindText(int id, int vm, int i, const char *v, int len) { VMBIND(sqlite3_bind_text(st, i, v, len, SQLITE_TRANSIENT)); }
API int VMBindNull(int id, int vm, int i) { VMBIND(sqlite3_bind_null(st, i)); }
API int VMBindInt64(int id, int vm, int i, sqlite3_int64 v) { VMBIND(sqlite3_bind_int64(st, i, v)); }
API int VMExecute(int id, int vm) {
    conn *c; sqlite3_stmt *st = getvm(id, vm, &c); int rc, r;
    if (st && c->vmcmds[vm]) {
        if (!(r = vm_command(id, c, vm, &rc))) return fail(c, 1, "Unknown command", NULL);
        if (r == 2 && rc >= 0) CursorFree(id, rc);
        return rc < 0 ? rc : 0;
    }
    return st ? run(c, st) : kERR;
}
API int VMSelect(int id, int vm) {
    conn *c; sqlite3_stmt *st = getvm(id, vm, &c); int rc, r;
    if (st && c->vmcmds[vm]) {
        if (!(r = vm_command(id, c, vm, &rc))) return fail(c, 1, "Unknown command", NULL);
        return r == 2 || rc < 0 ? rc : add_cursor(c, cur_new(0));
    }
    return st ? fill(c, st) : kERR;
}
API int VMClose(int id, int vm) {
    conn *c; sqlite3_stmt *st = getvm(id, vm, &c);
    if (!st) return kERR;
    sqlite3_finalize(st); c->vms[vm] = NULL; free(c->vmcmds[vm]); c->vmcmds[vm] = NULL;
    return 0;
}

/* ---- upload of a local database file into the served folder ---- */
API void SetUploadCallback(void (*cb)(double)) { upload_cb = cb; }
API void CancelUpload(int id) { if (id >= 0 && id < MAXCONN && conns[id].used) conns[id].cancel = 1; }
API int Upload(int id, const char *source, const char *target) {
    conn *c = get(id); char name[1024], p[4096], tmp[4200], buf[65536], head[16] = "";
    FILE *in, *out; long size, done = 0; size_t n;
    if (!c) return kERR;
    unquote(target ? target : "", name);
    if (path_of(c, name, p)) return kERR;
    if (exists(p)) return fail(c, 1, "Database '%s' already exists", name);
    if (!(in = fopen(source, "rb"))) return fail(c, 1, "Unable to read '%s'", source);
    if (fread(head, 1, 16, in) != 16 || memcmp(head, "SQLite format 3", 16)) { fclose(in); return fail(c, 26, "'%s' is not a database", source); }
    fseek(in, 0, SEEK_END); size = ftell(in); rewind(in);
    snprintf(tmp, sizeof tmp, "%s.upload", p);
    if (!(out = fopen(tmp, "wb"))) { fclose(in); return fail(c, 1, "Unable to write database '%s'", name); }
    c->cancel = 0;
    while (!c->cancel && (n = fread(buf, 1, sizeof buf, in)) > 0) {
        if (fwrite(buf, 1, n, out) != n) break;
        done += n;
        if (upload_cb) upload_cb(100.0 * done / size);
    }
    fclose(in);
    if (fclose(out) || done != size || c->cancel) { unlink(tmp); return fail(c, 1, c->cancel ? "Upload of '%s' cancelled" : "Upload of '%s' failed", name); }
    return rename(tmp, p) ? fail(c, 1, "Upload of '%s' failed", name) : 0;
}

/* ---- kernel32 UTF-8 conversions as CubeSQL.cs calls them (code page 65001) under Mono ---- */
API int MultiByteToWideChar(int cp, int flags, const char *utf8, int len, char *buf, int buflen) {
    size_t n = len < 0 ? strlen(utf8) + 1 : (size_t)len;     /* the buffer is Mono's UTF-8 StringBuilder buffer, */
    if (!buf) return (int)n;                                  /* so its size is counted in bytes */
    if ((int)n > buflen) return 0;
    memcpy(buf, utf8, n);
    return (int)n;
}
API int WideCharToMultiByte(unsigned cp, unsigned flags, const unsigned short *w, int wlen, char *buf, int cb, void *dflt, void *used) {
    int n = 0, prev = 0;                                      /* wlen -1: up to and with the terminating NUL */
    for (int i = 0; wlen < 0 || i < wlen; i++) {
        unsigned u = w[i], k; unsigned char e[4];
        if (u >= 0xD800 && u < 0xDC00 && (wlen < 0 || i + 1 < wlen) && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            u = 0x10000 + ((u - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (u < 0x80) { e[0] = u; k = 1; }
        else if (u < 0x800) { e[0] = 0xC0 | u >> 6; e[1] = 0x80 | (u & 63); k = 2; }
        else if (u < 0x10000) { e[0] = 0xE0 | u >> 12; e[1] = 0x80 | (u >> 6 & 63); e[2] = 0x80 | (u & 63); k = 3; }
        else { e[0] = 0xF0 | u >> 18; e[1] = 0x80 | (u >> 12 & 63); e[2] = 0x80 | (u >> 6 & 63); e[3] = 0x80 | (u & 63); k = 4; }
        if (buf && cb) {
            if (n + (int)k > cb) { buf[n < cb ? n : prev] = 0; return 0; }  /* too small: fails, keeps whole characters */
            memcpy(buf + n, e, k);
        }
        prev = n; n += k;
        if (wlen < 0 && !u) break;
    }
    return n;
}
