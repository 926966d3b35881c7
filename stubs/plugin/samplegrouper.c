/*
 * samplegrouper.c - a plain stand-in for the native grouping plug-in.
 *
 * This is NOT a real grouping engine. It is a small, self-contained library
 * that speaks the plug-in interface pGrouper.cs binds (cdecl exports,
 * interface version 11, protocol "JSON") so that the command-line grouper and
 * the tools can run end to end on Linux. Built by stubs/build.sh as
 * Plugins/SampleGrouper_x64.dll (an ELF shared object; the name ending is what
 * PluginManager asks for).
 *
 * What it does:
 * - CS_Prepare(dir) reads grouptable.csv from PluginData/SampleGrouper/:
 *   kind (D diagnosis / P procedure), code prefix, group, weight, cc flag, text.
 * - CS_Process(version, payload, buf, size) parses the payload JSON built by
 *   BatchProcessor.GenerateJSON or SpellToPayload:
 *     {"Group":"<mode>","Spell":{"SpellId":"..","Episodes":[{"Age":"..",
 *      "Days":"..","EpisodeNo":"..","Diagnosis":[..],"Procedure":[..]}]}}
 *   and groups each episode: the primary diagnosis (longest prefix in the
 *   table) gives the group, a known procedure overrides it (the heaviest one);
 *   a complexity score (secondary diagnoses with the cc flag, plus one for age
 *   70 or over) picks the last letter A/B/C and adds to the weight. Blank or
 *   unknown required values are errors and make the episode UZ01Z; unknown
 *   secondary codes are warnings. The spell takes the group of its heaviest
 *   grouped episode, the sum of the days and the episode count.
 * - The reply: spell outputs at the top level, "Errors" (only when there are
 *   any), and "Episodes" with one object per episode, in order.
 * Modes: SPELL (rows with the same spell key form one spell; MaxEpisodes 20)
 * and EPISODE (one row, one spell).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

#define PLUGIN_NAME "SampleGrouper"

/* ------------------------------------------------------------------ table */

typedef struct {
    char kind;          /* 'D' or 'P' */
    char code[16];      /* code prefix, e.g. I21 */
    char group[8];      /* group base, e.g. CA01 */
    int weight;
    int cc;             /* counts towards complexity as a secondary diagnosis */
} Entry;

typedef struct {
    Entry *entries;
    int count;
} Table;

/* The loaded table. Each host (and each thread) may call CS_Prepare while
   another groups, so a new table is built apart, then published in one atomic
   store; a replaced table is never freed, as a reader may still hold it. */
static Table *loaded = NULL;

static const Entry *lookup(char kind, const char *code)
{
    const Table *table = __atomic_load_n(&loaded, __ATOMIC_ACQUIRE);
    const Entry *best = NULL;
    size_t bestlen = 0;
    for (int i = 0; table && i < table->count; i++) {
        const Entry *t = &table->entries[i];
        size_t l = strlen(t->code);
        if (t->kind == kind && l > bestlen && strncmp(code, t->code, l) == 0) {
            best = t;
            bestlen = l;
        }
    }
    return best;
}

/* ------------------------------------------------------------ JSON reader */

enum { J_STR, J_OBJ, J_ARR, J_LIT };

typedef struct JNode {
    int type;
    char *key;              /* member name inside an object */
    char *str;              /* J_STR text or J_LIT text (number, true, null...) */
    struct JNode *child;    /* first member / element */
    struct JNode *next;     /* next sibling */
} JNode;

typedef struct {
    const char *p;
    int err;
} JP;

static void jfree(JNode *n)
{
    while (n) {
        JNode *next = n->next;
        jfree(n->child);
        free(n->key);
        free(n->str);
        free(n);
        n = next;
    }
}

static void skipws(JP *j)
{
    while (*j->p && isspace((unsigned char)*j->p))
        j->p++;
}

static char *jstring(JP *j)
{
    size_t cap = 32, n = 0;
    char *s = malloc(cap);
    j->p++; /* opening quote */
    while (*j->p && *j->p != '"') {
        char c = *j->p++;
        if (c == '\\') {
            c = *j->p++;
            switch (c) {
            case 'b': c = '\b'; break;
            case 'f': c = '\f'; break;
            case 'n': c = '\n'; break;
            case 'r': c = '\r'; break;
            case 't': c = '\t'; break;
            case 'u': {
                unsigned v = 0;
                for (int i = 0; i < 4 && isxdigit((unsigned char)*j->p); i++, j->p++)
                    v = v * 16 + (isdigit((unsigned char)*j->p) ? *j->p - '0' : (tolower((unsigned char)*j->p) - 'a' + 10));
                c = v < 128 ? (char)v : '?';
                break;
            }
            case '\0': j->err = 1; j->p--; c = 0; break;
            default: break; /* \" \\ \/ */
            }
        }
        if (n + 2 > cap)
            s = realloc(s, cap *= 2);
        s[n++] = c;
    }
    if (*j->p == '"')
        j->p++;
    else
        j->err = 1;
    s[n] = 0;
    return s;
}

static JNode *jvalue(JP *j)
{
    JNode *n = calloc(1, sizeof(JNode));
    skipws(j);
    if (*j->p == '{' || *j->p == '[') {
        char close = *j->p == '{' ? '}' : ']';
        JNode **tail = &n->child;
        n->type = *j->p == '{' ? J_OBJ : J_ARR;
        j->p++;
        skipws(j);
        if (*j->p == close) {
            j->p++;
            return n;
        }
        while (!j->err) {
            char *key = NULL;
            skipws(j);
            if (n->type == J_OBJ) {
                if (*j->p != '"') { j->err = 1; break; }
                key = jstring(j);
                skipws(j);
                if (*j->p != ':') { free(key); j->err = 1; break; }
                j->p++;
            }
            *tail = jvalue(j);
            (*tail)->key = key;
            tail = &(*tail)->next;
            skipws(j);
            if (*j->p == ',') { j->p++; continue; }
            if (*j->p == close) { j->p++; break; }
            j->err = 1;
        }
    } else if (*j->p == '"') {
        n->type = J_STR;
        n->str = jstring(j);
    } else {
        const char *start = j->p;
        while (*j->p && !isspace((unsigned char)*j->p) && !strchr(",}]", *j->p))
            j->p++;
        if (j->p == start)
            j->err = 1;
        n->type = J_LIT;
        n->str = strndup(start, j->p - start);
    }
    return n;
}

static JNode *jget(JNode *obj, const char *key)
{
    if (obj == NULL || obj->type != J_OBJ)
        return NULL;
    for (JNode *c = obj->child; c; c = c->next)
        if (c->key && strcmp(c->key, key) == 0)
            return c;
    return NULL;
}

/* Text of a string or literal node, else NULL. */
static const char *jtext(JNode *n)
{
    return (n && (n->type == J_STR || n->type == J_LIT)) ? n->str : NULL;
}

/* ----------------------------------------------------------- JSON writer */

typedef struct {
    char *s;
    size_t n, cap;
} Buf;

static void put(Buf *b, const char *s)
{
    size_t l = strlen(s);
    if (b->n + l + 1 > b->cap) {
        while (b->n + l + 1 > b->cap)
            b->cap = b->cap ? b->cap * 2 : 256;
        b->s = realloc(b->s, b->cap);
    }
    memcpy(b->s + b->n, s, l + 1);
    b->n += l;
}

static void putq(Buf *b, const char *s)
{
    char tmp[8];
    put(b, "\"");
    for (; s && *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') {
            tmp[0] = '\\'; tmp[1] = c; tmp[2] = 0;
        } else if (c < 32) {
            snprintf(tmp, sizeof tmp, "\\u%04x", c);
        } else {
            tmp[0] = c; tmp[1] = 0;
        }
        put(b, tmp);
    }
    put(b, "\"");
}

/* "key":"value" with a leading comma unless first. */
static void putkv(Buf *b, int first, const char *key, const char *value)
{
    if (!first)
        put(b, ",");
    putq(b, key);
    put(b, ":");
    putq(b, value);
}

static void putkvi(Buf *b, int first, const char *key, int value)
{
    char tmp[24];
    snprintf(tmp, sizeof tmp, "%d", value);
    putkv(b, first, key, tmp);
}

/* Error list: entries with Field, Message, Index, Value, Section. */
typedef struct {
    Buf b;
    int count;      /* all entries */
    int errors;     /* entries that are not warnings */
} Errs;

static void adderr(Errs *e, const char *field, const char *msg, int index, const char *value, const char *section)
{
    char idx[16] = "";
    if (index >= 0)
        snprintf(idx, sizeof idx, "%d", index);
    if (e->count)
        put(&e->b, ",");
    put(&e->b, "{");
    putkv(&e->b, 1, "Field", field);
    putkv(&e->b, 0, "Message", msg);
    putkv(&e->b, 0, "Index", idx);
    putkv(&e->b, 0, "Value", value ? value : "");
    putkv(&e->b, 0, "Section", section);
    put(&e->b, "}");
    e->count++;
    if (strcmp(section, "Warning") != 0)
        e->errors++;
}

/* ---------------------------------------------------------------- grouping */

typedef struct {
    char group[12];     /* group base and complexity letter, or UZ01Z */
    char flag[2];
    int weight;
    int days;
    int ok;
} EpiResult;

/* Copy of s without leading/trailing blanks (the batch trims already; the single-spell tool may not). */
static void trimcopy(char *dst, size_t size, const char *s)
{
    size_t n;
    while (*s && isspace((unsigned char)*s))
        s++;
    n = strlen(s);
    while (n > 0 && isspace((unsigned char)s[n - 1]))
        n--;
    if (n >= size)
        n = size - 1;
    memcpy(dst, s, n);
    dst[n] = 0;
}

static int is_whole(const char *s)
{
    if (*s == 0 || strlen(s) > 6)
        return 0;
    for (; *s; s++)
        if (!isdigit((unsigned char)*s))
            return 0;
    return 1;
}

static void group_episode(JNode *ep, int pos, Buf *out, EpiResult *r)
{
    Errs e = { { NULL, 0, 0 }, 0, 0 };
    char v[64];
    const char *t;
    int age = -1, score = 0, i;
    const Entry *pdiag = NULL, *proc = NULL;
    JNode *list, *item;

    memset(r, 0, sizeof *r);

    t = jtext(jget(ep, "EpisodeNo"));
    if (t) {
        trimcopy(v, sizeof v, t);
        if (!is_whole(v))
            adderr(&e, "EpisodeNo", *v ? "is not a whole number" : "is blank", -1, v, "episode");
    }

    t = jtext(jget(ep, "Age"));
    trimcopy(v, sizeof v, t ? t : "");
    if (*v == 0)
        adderr(&e, "Age", "is blank", -1, v, "episode");
    else if (!is_whole(v) || atoi(v) > 120)
        adderr(&e, "Age", "is not an age from 0 to 120", -1, v, "episode");
    else
        age = atoi(v);

    t = jtext(jget(ep, "Days"));
    if (t) {
        trimcopy(v, sizeof v, t);
        if (*v && !is_whole(v))
            adderr(&e, "Days", "is not a whole number of days", -1, v, "episode");
        else
            r->days = atoi(v);
    }

    list = jget(ep, "Diagnosis");
    item = (list && list->type == J_ARR) ? list->child : NULL;
    t = jtext(item);
    trimcopy(v, sizeof v, t ? t : "");
    if (*v == 0)
        adderr(&e, "Diagnosis", "is blank", 0, v, "episode");
    else if ((pdiag = lookup('D', v)) == NULL)
        adderr(&e, "Diagnosis", "is not a known diagnosis code", 0, v, "episode");
    for (i = 1, item = item ? item->next : NULL; item; item = item->next, i++) {
        const Entry *d;
        t = jtext(item);
        trimcopy(v, sizeof v, t ? t : "");
        if (*v == 0)
            continue;
        if ((d = lookup('D', v)) == NULL)
            adderr(&e, "Diagnosis", "is not a known diagnosis code and was ignored", i, v, "Warning");
        else
            score += d->cc;
    }

    list = jget(ep, "Procedure");
    for (i = 0, item = (list && list->type == J_ARR) ? list->child : NULL; item; item = item->next, i++) {
        const Entry *p;
        t = jtext(item);
        trimcopy(v, sizeof v, t ? t : "");
        if (*v == 0)
            continue;
        if ((p = lookup('P', v)) == NULL)
            adderr(&e, "Procedure", "is not a known procedure code and was ignored", i, v, "Warning");
        else if (proc == NULL || p->weight > proc->weight)
            proc = p;
    }

    if (age >= 70)
        score++;

    if (e.errors == 0 && pdiag != NULL) {
        const Entry *base = proc ? proc : pdiag;
        snprintf(r->group, sizeof r->group, "%s%c", base->group, score >= 2 ? 'A' : score == 1 ? 'B' : 'C');
        strcpy(r->flag, proc ? "P" : "D");
        r->weight = base->weight + score;
        r->ok = 1;
    } else {
        strcpy(r->group, "UZ01Z");
        strcpy(r->flag, "U");
    }

    put(out, "{");
    t = jtext(jget(ep, "Id"));
    if (t)
        putkv(out, 1, "Id", t);
    else
        putkvi(out, 1, "Id", pos + 1);
    putkv(out, 0, "HRG", r->group);
    putkv(out, 0, "GroupingMethodFlag", r->flag);
    putkvi(out, 0, "Weight", r->weight);
    putkvi(out, 0, "Complexity", r->ok ? score : 0);
    if (e.count) {
        put(out, ",\"Errors\":[");
        put(out, e.b.s);
        put(out, "]");
    }
    put(out, "}");
    free(e.b.s);
}

/* Builds the whole reply for one payload into out. */
static void group_payload(const char *payload, Buf *out)
{
    JP j = { payload, 0 };
    JNode *root = jvalue(&j), *spell, *eps, *ep;
    Errs se = { { NULL, 0, 0 }, 0, 0 };
    Buf epi = { NULL, 0, 0 };
    const char *mode, *t;
    char v[64];
    int n = 0, days = 0, dominant = -1, best = -1, known;
    EpiResult r, dom;

    skipws(&j);
    if (j.err || *j.p || root->type != J_OBJ) {
        put(out, "{\"HRG\":\"UZ01Z\",\"GroupingMethodFlag\":\"U\",\"EpiCount\":\"0\",\"Errors\":[");
        adderr(&se, "Payload", "is not a JSON object this plug-in can read", -1, "", "spell");
        put(out, se.b.s);
        put(out, "],\"Episodes\":[]}");
        free(se.b.s);
        jfree(root);
        return;
    }

    mode = jtext(jget(root, "Group"));
    known = mode && (strcmp(mode, "SPELL") == 0 || strcmp(mode, "EPISODE") == 0);
    if (!known)
        adderr(&se, "Group", "is not a mode of this plug-in (SPELL, EPISODE)", -1, mode ? mode : "", "spell");

    spell = jget(root, "Spell");
    t = jtext(jget(spell, "SpellId"));
    trimcopy(v, sizeof v, t ? t : "");
    if (*v == 0)
        adderr(&se, "SpellId", "is blank", -1, v, "spell");

    eps = jget(spell, "Episodes");
    memset(&dom, 0, sizeof dom);
    for (ep = (eps && eps->type == J_ARR) ? eps->child : NULL; ep; ep = ep->next, n++) {
        if (n)
            put(&epi, ",");
        group_episode(ep, n, &epi, &r);
        days += r.days;
        if (r.ok && r.weight > best) {
            best = r.weight;
            dominant = n;
            dom = r;
        }
    }
    if (n == 0)
        adderr(&se, "Episodes", "is empty", -1, "", "spell");
    if (known && strcmp(mode, "EPISODE") == 0 && n > 1)
        adderr(&se, "Episodes", "holds more than one episode, which mode EPISODE does not take", -1, "", "spell");

    put(out, "{");
    if (se.errors == 0 && dominant >= 0) {
        putkv(out, 1, "HRG", dom.group);
        putkv(out, 0, "GroupingMethodFlag", dom.flag);
        putkvi(out, 0, "DominantEpisode", dominant + 1);
    } else {
        putkv(out, 1, "HRG", "UZ01Z");
        putkv(out, 0, "GroupingMethodFlag", "U");
        putkv(out, 0, "DominantEpisode", "");
    }
    putkvi(out, 0, "EpiCount", n);
    putkvi(out, 0, "SpellDays", days);
    if (se.count) {
        put(out, ",\"Errors\":[");
        put(out, se.b.s);
        put(out, "]");
    }
    put(out, ",\"Episodes\":[");
    if (epi.s)
        put(out, epi.s);
    put(out, "]}");

    free(se.b.s);
    free(epi.s);
    jfree(root);
}

/* ------------------------------------------------------------------ schema */

#define EPISODE_OUTPUTS \
    "\"OutputEpisodeFields\":[" \
    "{\"Name\":\"HRG\",\"Type\":\"string\"}," \
    "{\"Name\":\"GroupingMethodFlag\",\"Type\":\"string\"}," \
    "{\"Name\":\"Weight\",\"Type\":\"int\"}," \
    "{\"Name\":\"Complexity\",\"Type\":\"int\"}," \
    "{\"Name\":\"Errors\",\"Type\":\"stringarray\"}," \
    "{\"Name\":\"Warnings\",\"Type\":\"stringarray\"}]"

#define SPELL_OUTPUTS \
    "\"OutputSpellFields\":[" \
    "{\"Name\":\"HRG\",\"Type\":\"string\"}," \
    "{\"Name\":\"GroupingMethodFlag\",\"Type\":\"string\"}," \
    "{\"Name\":\"DominantEpisode\",\"Type\":\"int\"}," \
    "{\"Name\":\"EpiCount\",\"Type\":\"int\"}," \
    "{\"Name\":\"SpellDays\",\"Type\":\"int\"}," \
    "{\"Name\":\"Errors\",\"Type\":\"stringarray\"}]"

#define EPISODE_INPUTS_COMMON \
    "{\"Name\":\"Age\",\"Type\":\"int\",\"required\":true,\"persistOnCopy\":true}," \
    "{\"Name\":\"Days\",\"Type\":\"int\",\"default\":\"0\"}," \
    "{\"Name\":\"Diagnosis\",\"Type\":\"stringarray\",\"required\":true,\"requiredLimit\":1}," \
    "{\"Name\":\"Procedure\",\"Type\":\"stringarray\"}"

/* SpellId has a default: the single-spell tool (SingleSpellGUI) shows no spell input but "Id" and sends the others with their default. */
static const char *schema_json =
    "{\"SchemaHeader\":{\"Format\":\"SpellEpisode\",\"Name\":\"" PLUGIN_NAME "\"},"
    "\"SpellEpisode\":{\"Modes\":["
    "{\"Name\":\"SPELL\",\"Description\":\"Stand-in: rows with the same spell key form one spell\","
    "\"MaxEpisodes\":20,\"HideSpellOutput\":false,"
    "\"InputSpellFields\":[{\"Name\":\"SpellId\",\"Type\":\"string\",\"required\":true,\"default\":\"1\"}],"
    "\"InputEpisodeFields\":[{\"Name\":\"EpisodeNo\",\"Type\":\"int\",\"required\":true,\"default\":\"1\",\"incrementOnCopy\":\"1\"},"
    EPISODE_INPUTS_COMMON "],"
    SPELL_OUTPUTS "," EPISODE_OUTPUTS "},"
    "{\"Name\":\"EPISODE\",\"Description\":\"Stand-in: each row is a spell of one episode\","
    "\"MaxEpisodes\":1,\"HideSpellOutput\":false,"
    "\"InputSpellFields\":[{\"Name\":\"SpellId\",\"Type\":\"string\",\"required\":true,\"default\":\"1\"}],"
    "\"InputEpisodeFields\":[" EPISODE_INPUTS_COMMON "],"
    SPELL_OUTPUTS "," EPISODE_OUTPUTS "}"
    "]}}";

/* ---------------------------------------------------------------- exports */

/* Writes text into buf when it fits (with its NUL); returns its length either way. */
static int reply(const char *text, char *buf, int size)
{
    int len = (int)strlen(text);
    if (buf && len < size)
        memcpy(buf, text, len + 1);
    else if (buf && size > 0)
        buf[0] = 0;
    return len;
}

int GetVersion(void) { return 11; }
const char *CS_PluginName(void) { return PLUGIN_NAME; }
int CS_VersionMjr(void) { return 1; }
int CS_VersionMnr(void) { return 0; }
const char *CS_Description(void) { return "SampleGrouper: a plain stand-in grouping plug-in (not a real grouper)"; }
const char *CS_ProtocolFormat(void) { return "JSON"; }

int CS_GetSchema(char *buf, int size)
{
    return reply(schema_json, buf, size);
}

/* dir is PluginData/SampleGrouper/ (with its trailing separator). Returns a 4-byte BOOL. */
int CS_Prepare(const char *dir)
{
    char path[4096], line[512];
    size_t l = strlen(dir);
    FILE *f;
    Table *table;

    snprintf(path, sizeof path, "%s%sgrouptable.csv", dir, (l && (dir[l - 1] == '/' || dir[l - 1] == '\\')) ? "" : "/");
    f = fopen(path, "r");
    if (f == NULL) {
        fprintf(stderr, PLUGIN_NAME ": cannot read %s\n", path);
        return 0;
    }
    table = calloc(1, sizeof *table);
    while (fgets(line, sizeof line, f)) {
        char *fld[6];
        int nf = 0;
        char *s = line;
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || line[0] == 0)
            continue;
        while (nf < 6) {
            fld[nf++] = s;
            s = strchr(s, ',');
            if (s == NULL)
                break;
            *s++ = 0;
        }
        if (nf < 5 || (fld[0][0] != 'D' && fld[0][0] != 'P'))
            continue;
        Entry *e;
        table->entries = realloc(table->entries, (table->count + 1) * sizeof(Entry));
        e = &table->entries[table->count++];
        e->kind = fld[0][0];
        trimcopy(e->code, sizeof e->code, fld[1]);
        trimcopy(e->group, sizeof e->group, fld[2]);
        e->weight = atoi(fld[3]);
        e->cc = atoi(fld[4]);
    }
    fclose(f);
    if (table->count == 0) {
        free(table);
        return 0;
    }
    __atomic_store_n(&loaded, table, __ATOMIC_RELEASE);
    return 1;
}

/* Returns the reply length; when size is too small, the length it needs (buf gets ""). */
int CS_Process(int version, const char *payload, char *buf, int size)
{
    Buf out = { NULL, 0, 0 };
    int len;
    (void)version;
    group_payload(payload ? payload : "", &out);
    len = reply(out.s, buf, size);
    free(out.s);
    return len;
}
