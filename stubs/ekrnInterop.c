/* Stand-in for the security product's kernel interface (ekrnInterop.dll), which these machines
 * lack: not the product's kernel. It logs every call to the file named by EKRN_LOG (standard
 * error when unset), answers SHPIO's requests in the packet format of src/RawPacket.cs, and its
 * on-demand scan looks for the EICAR test string. The operator's pause, resume and stop are read
 * from the file named by EKRN_COMMAND. Built as libekrnInterop.so (see README.md). */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t u32;

enum { T_DWORD = 1, T_QWORD, T_STRING, T_BINARY };
enum { FILE_NAME = 0x03000002, FILE_ENCODED = 0x01000004, RESULT_ACTION = 0x0100000C,
       RESULT_VIRUSNAME = 0x0300000F, ONDEMAND_REPORT_TYPE = 0x0100001E,
       ONDEMAND_COMMAND = 0x01000025, STRUCTURE_DATA = 0x04000068 };
enum { STATUS_OK = 0, STATUS_BUFFER = 5, STATUS_FAILED = 14 };
enum { LEAVE = 1, CLEAN = 2, DELETE = 8 };
enum { REPORT_PAUSED = 3 };

static const char EICAR[] =
    "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
#define EICAR_LEN 68

/* The attribute names of src/SBC.cs, by the id's low 24 bits. */
static const char *const NAMES[105] = {
    [1] = "FILE_SIZE", [2] = "FILE_NAME", [3] = "FILE_DISPLAYNAME", [4] = "FILE_ENCODED",
    [5] = "FILE_CRC", [6] = "FILE_FLAGS", [7] = "FILE_VERSION", [10] = "RESULT_BUFFER_ID",
    [11] = "RESULT_BUFFER_SIZE", [12] = "RESULT_ACTION", [13] = "RESULT_MAJORSTATUS",
    [14] = "RESULT_MINORSTATUS", [15] = "RESULT_VIRUSNAME", [16] = "RESULT_VIRUSLOG",
    [30] = "ONDEMAND_REPORT_TYPE", [31] = "ONDEMAND_REPORT_PROGRESS",
    [32] = "ONDEMAND_REPORT_PROGRESS_TARGET", [35] = "ONDEMAND_REPORT_ERROR_CODE",
    [36] = "ONDEMAND_REPORT_ERROR_OBJECT", [37] = "ONDEMAND_COMMAND", [100] = "PROCESSED_SITES",
    [101] = "PROCESSED_WEBS", [102] = "UNATHORIZED_SITES", [103] = "UNATHORIZED_WEBS",
    [104] = "STRUCTURE_DATA" };

static u32 get32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (u32)p[3] << 24;
}

static void put32(unsigned char *p, u32 v)
{
    p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24;
}

/* UTF-16LE code units, up to a zero or the end, as UTF-8; returns the bytes read. */
static u32 utf8(const unsigned char *s, u32 size, char *out, size_t outSize)
{
    size_t o = 0;
    u32 i = 0;
    for (; i + 1 < size; i += 2) {
        unsigned c = s[i] | s[i + 1] << 8;
        if (c == 0) {
            i += 2;
            break;
        }
        if (o + 4 >= outSize)
            continue;
        if (c < 0x80) {
            out[o++] = c;
        } else if (c < 0x800) {
            out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F);
        } else {
            out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F);
        }
    }
    out[o] = 0;
    return i;
}

/* The next record at *pos: its id, size and value. */
static int next(const unsigned char *buf, u32 len, u32 *pos, u32 *id, u32 *size, const unsigned char **value)
{
    if (*pos + 8 > len)
        return 0;
    *id = get32(buf + *pos);
    *size = get32(buf + *pos + 4);
    if (*size > len - *pos - 8)
        return 0;
    *value = buf + *pos + 8;
    *pos += 8 + *size;
    return 1;
}

static const unsigned char *find(const unsigned char *buf, u32 len, u32 want, u32 *size)
{
    u32 pos = 0, id;
    const unsigned char *value;
    while (next(buf, len, &pos, &id, size, &value))
        if (id == want)
            return value;
    return NULL;
}

static int dword(const unsigned char *buf, u32 len, u32 want, u32 *out)
{
    u32 size;
    const unsigned char *v = find(buf, len, want, &size);
    if (v == NULL || size != 4)
        return 0;
    *out = get32(v);
    return 1;
}

static void log_attributes(FILE *log, const unsigned char *buf, u32 len)
{
    u32 pos = 0, id, size;
    const unsigned char *v;
    char text[2048];
    while (next(buf, len, &pos, &id, &size, &v)) {
        u32 low = id & 0xFFFFFF;
        const char *name = low < 105 ? NAMES[low] : NULL;
        if (name)
            fprintf(log, " %s=", name);
        else
            fprintf(log, " 0x%08X=", id);
        switch (id >> 24) {
        case T_DWORD:
            fprintf(log, "%u", size == 4 ? get32(v) : 0);
            break;
        case T_QWORD:
            fprintf(log, "%llu", size == 8 ? (unsigned long long)get32(v + 4) << 32 | get32(v) : 0ULL);
            break;
        case T_STRING:
            utf8(v, size, text, sizeof text);
            fprintf(log, "\"%s\"", text);
            break;
        default:
            fprintf(log, "<%u bytes>", size);
        }
    }
}

static FILE *open_log(void)
{
    const char *name = getenv("EKRN_LOG");
    FILE *log = name ? fopen(name, "a") : NULL;
    return log ? log : stderr;
}

static void close_log(FILE *log)
{
    fputc('\n', log);
    if (log != stderr)
        fclose(log);
}

/* The operator's command in EKRN_COMMAND: 1 pause, 2 resume, 3 stop, 0 none. */
static u32 operator_command(void)
{
    const char *name = getenv("EKRN_COMMAND");
    FILE *f = name ? fopen(name, "r") : NULL;
    char word[16] = "";
    if (f == NULL)
        return 0;
    if (fscanf(f, "%15s", word) != 1)
        word[0] = 0;
    fclose(f);
    return !strcmp(word, "pause") ? 1 : !strcmp(word, "resume") ? 2 : !strcmp(word, "stop") ? 3 : 0;
}

static u32 add_dword(unsigned char *out, u32 pos, u32 id, u32 value)
{
    put32(out + pos, id);
    put32(out + pos + 4, 4);
    put32(out + pos + 8, value);
    return pos + 12;
}

static u32 add_string(unsigned char *out, u32 pos, u32 id, const char *ascii)
{
    u32 n = strlen(ascii) + 1;
    put32(out + pos, id);
    put32(out + pos + 4, n * 2);
    for (u32 i = 0; i < n; i++) {
        out[pos + 8 + 2 * i] = ascii[i];
        out[pos + 9 + 2 * i] = 0;
    }
    return pos + 8 + n * 2;
}

/* Replies with the operator's command, if any, after the attributes already in reply. */
static u32 send_reply(FILE *log, unsigned char *reply, u32 n, void *out, u32 outSize, u32 *transferred)
{
    u32 command = operator_command();
    if (command)
        n = add_dword(reply, n, ONDEMAND_COMMAND, command);
    if (n > outSize)
        return STATUS_BUFFER;
    if (n > 0) {
        fprintf(log, "\n  reply:");
        log_attributes(log, reply, n);
    }
    memcpy(out, reply, n);
    *transferred = n;
    return STATUS_OK;
}

static void scramble(unsigned char *b, long n, int back)
{
    for (long i = 0; i < n; i++)
        b[i] = back ? (unsigned char)((b[i] ^ 0xA5) + 0x54) : (unsigned char)((b[i] - 0x54) ^ 0xA5);
}

/* Scans the file for the EICAR string; cleans it in place where other bytes remain. */
static u32 scan_file(FILE *log, const unsigned char *in, u32 inSize, void *out, u32 outSize, u32 *transferred)
{
    u32 size, encoded = 0, action = LEAVE, n = 0;
    const unsigned char *nameValue = find(in, inSize, FILE_NAME, &size);
    char name[2048];
    unsigned char reply[256];
    if (nameValue == NULL)
        return STATUS_FAILED;
    utf8(nameValue, size, name, sizeof name);
    dword(in, inSize, FILE_ENCODED, &encoded);

    FILE *f = fopen(name, "rb");
    if (f == NULL) {
        fprintf(log, "\n  cannot read %s", name);
        return STATUS_FAILED;
    }
    fseek(f, 0, SEEK_END);
    long length = ftell(f);
    unsigned char *data = malloc(length > 0 ? length : 1);
    fseek(f, 0, SEEK_SET);
    length = (long)fread(data, 1, length, f);
    fclose(f);

    if (encoded == 1)
        scramble(data, length, 0);
    unsigned char *hit;
    int found = 0;
    while ((hit = memmem(data, length, EICAR, EICAR_LEN)) != NULL) {
        memmove(hit, hit + EICAR_LEN, data + length - hit - EICAR_LEN);
        length -= EICAR_LEN;
        found = 1;
    }
    if (found && length > 0) {
        if (encoded == 1)
            scramble(data, length, 1);
        f = fopen(name, "wb");
        if (f == NULL || fwrite(data, 1, length, f) != (size_t)length) {
            fprintf(log, "\n  cannot clean %s", name);
            action = DELETE;
        } else {
            action = CLEAN;
        }
        if (f)
            fclose(f);
    } else if (found) {
        action = DELETE;
    }
    free(data);

    n = add_dword(reply, n, RESULT_ACTION, action);
    if (action != LEAVE)
        n = add_string(reply, n, RESULT_VIRUSNAME, "Eicar test file");
    return send_reply(log, reply, n, out, outSize, transferred);
}

uint32_t Init(void)
{
    return STATUS_OK;
}

void Shutdown(void)
{
}

uint32_t Request(uint32_t pluginId, uint32_t code, const unsigned char *in, uint32_t inSize,
                 void *out, uint32_t outSize, uint32_t *transferred)
{
    FILE *log = open_log();
    u32 status = STATUS_OK, type = 0;
    unsigned char reply[16];
    *transferred = 0;
    fprintf(log, "Request plugin=0x%08X code=0x%X", pluginId, code);
    switch (code) {
    case 0x30005: /* SHAREPOINT_AVE_SETTINGS_CALLBACK: a SHAREPOINT_AVE_CONFIG */
        if (inSize < 28) {
            status = STATUS_FAILED;
            break;
        }
        fprintf(log, " m_dwAVAllowDownload=%u m_dwAVCleaningEnabled=%u m_dwAVDownloadScanEnabled=%u"
                " m_dwAVNumberOfThreads=%u m_dwAVTimeout=%u m_dwAVUploadScanEnabled=%u"
                " m_dwSearchCrawlScanEnabled=%u", get32(in), get32(in + 4), get32(in + 8),
                get32(in + 12), get32(in + 16), get32(in + 20), get32(in + 24));
        break;
    case 0x30006: /* SHAREPOINT_ONDEMAND_SCAN_FILE */
        log_attributes(log, in, inSize);
        status = scan_file(log, in, inSize, out, outSize, transferred);
        break;
    case 0x30007: /* SHAREPOINT_ONDEMAND_REPORT */
        log_attributes(log, in, inSize);
        if (dword(in, inSize, ONDEMAND_REPORT_TYPE, &type) && type == REPORT_PAUSED)
            status = send_reply(log, reply, 0, out, outSize, transferred);
        break;
    default:
        log_attributes(log, in, inSize);
        status = STATUS_FAILED;
    }
    if (status != STATUS_OK)
        fprintf(log, " status=%u", status);
    close_log(log);
    return status;
}

uint32_t ShpSvcRequest(uint32_t code, const unsigned char *in, uint32_t inSize,
                       void *out, uint32_t outSize, uint32_t *transferred)
{
    FILE *log = open_log();
    u32 status = STATUS_OK, size, pos = 0;
    char name[1024], url[2048];
    (void)out;
    (void)outSize;
    *transferred = 0;
    fprintf(log, "ShpSvcRequest code=%u", code);
    log_attributes(log, in, inSize);
    const unsigned char *data = find(in, inSize, STRUCTURE_DATA, &size);
    if (code != 2) { /* REPORT_STRUCTURE */
        status = STATUS_FAILED;
        fprintf(log, " status=%u", status);
    } else if (data != NULL) {
        /* Records: a 4-byte level, then the name and the url, each UTF-16 ending in a zero. */
        while (pos + 4 <= size) {
            u32 level = get32(data + pos);
            pos += 4;
            pos += utf8(data + pos, size - pos, name, sizeof name);
            pos += utf8(data + pos, size - pos, url, sizeof url);
            fprintf(log, "\n  structure level=%u name=\"%s\" url=\"%s\"", level, name, url);
        }
    }
    close_log(log);
    return status;
}
