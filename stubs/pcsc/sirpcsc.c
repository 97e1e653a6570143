/*
 * libsirpcsc.so: stand-in for an Omnikey CardMan 5x21-CL contactless reader with its cards, and
 * for the Windows DLL calls the program makes. Mono loads it through the <dllmap> entries of
 * app.config in place of winscard.dll (PC/SC), kernel32.dll (LoadLibrary, GetProcAddress,
 * FreeLibrary, WTSGetActiveConsoleSessionId, ProcessIdToSessionId), user32.dll and Wtsapi32.dll.
 * The exports follow the program's DllImport declarations (NativeWin32Functions.cs, MainForm.cs,
 * NativeWindowsApi.cs) as Mono marshals them on 64-bit Linux: lengths and codes are 32-bit,
 * contexts and card handles pointer-sized (card handles above 32 bits), SCARD_READERSTATE is
 * {char *szReader; void *pvUserData; uint32 dwCurrentState, dwEventState, cbAtr;
 * uint8 rgbAtr[36]} (64 bytes), SCARD_IO_REQUEST is {uint32 dwProtocol; uint32 cbPciLength},
 * strings are UTF-8 char*. The window and session calls
 * only report success; GetForegroundWindow returns the last window given to SetForegroundWindow.
 *
 * The reader "OMNIKEY CardMan 5x21-CL 0" is present unless the environment variable
 * SIR_STUB_PCSC_READER is "0". A card lies on it while the file named by SIR_STUB_CARD (default
 * /tmp/sir-card.card) exists: creating or linking the file places the card, removing it lifts the
 * card (a changed file counts as a new card). Both are read at every call. SCardGetStatusChange
 * looks every 100 ms; SCardReleaseContext and SCardCancel end a wait on that context.
 *
 * The card file format is described in ../cards/cardfile.h.
 *
 * What the card answers, from its file and the APDU:
 *  - Reader commands (CLA FF): GET DATA UID (CA), LOAD KEY (82, 6-byte key into slot P2),
 *    GENERAL AUTHENTICATE (86, key A of the block's sector against the loaded key; 63 00 when
 *    wrong), READ BINARY (B0, absolute block sector*4+block, after authenticating its sector).
 *  - DESFire EV1 native commands wrapped as 90 cmd 00 00 [Lc data] 00, answered data + 91 status:
 *    GetVersion (60, in 91 AF frames), SelectApplication (5A; A0 when missing), AES Authenticate
 *    (AA/AF three-pass; AE for a wrong key), GetKeySettings (45), GetFileIds (6F), GetFileSettings
 *    (F5), ReadData (BD), GetCardUID (51).
 *    After authentication the card keeps the CMAC chaining vector: every command's CMAC advances
 *    it, plain and MACed answers carry the first 8 bytes of the CMAC over data + status 00,
 *    enciphered answers are AES-CBC of data + CRC32 (over data + status 00) + zero padding.
 *  - SCardControl of the Omnikey emulation-mode code 0x313234 sets the reader's Mifare emulation
 *    (second input word 00: on-card, 04: host-side; on-card at start), which a card file's
 *    `emulation` line may require before its sectors open.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
#include "../cards/cardfile.h"

#define EXPORT __attribute__((visibility("default")))

#define SCARD_S_SUCCESS 0
#define SCARD_E_CANCELLED 0x80100002
#define SCARD_E_INVALID_HANDLE 0x80100003
#define SCARD_E_INVALID_PARAMETER 0x80100004
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008
#define SCARD_E_UNKNOWN_READER 0x80100009
#define SCARD_E_TIMEOUT 0x8010000A
#define SCARD_E_NO_SMARTCARD 0x8010000C
#define SCARD_E_PROTO_MISMATCH 0x8010000F
#define SCARD_E_UNSUPPORTED_FEATURE 0x80100022
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E
#define SCARD_W_REMOVED_CARD 0x80100069

#define STATE_CHANGED 0x2
#define STATE_UNKNOWN 0x4
#define STATE_EMPTY 0x10
#define STATE_PRESENT 0x20

#define READER_NAME "OMNIKEY CardMan 5x21-CL 0"
#define EMULATION_MODE_CONTROL_CODE 0x313234
#define ATTR_ATR_STRING 0x90303
#define FRAME_MAX 59

typedef struct { uint32_t dwProtocol; uint32_t cbPciLength; } io_request;

typedef struct
{
    const char *szReader;
    void *pvUserData;
    uint32_t dwCurrentState;
    uint32_t dwEventState;
    uint32_t cbAtr;
    uint8_t rgbAtr[36];
} reader_state;

EXPORT const io_request g_rgSCardT0Pci = { 1, 8 };
EXPORT const io_request g_rgSCardT1Pci = { 2, 8 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wakeup = PTHREAD_COND_INITIALIZER;

static intptr_t contexts[64];       /* established contexts, 0 = free slot */
static int cancelled[64];
static intptr_t next_context = 0x5c000;

static struct { uintptr_t handle; unsigned placement; } conns[256];
static uintptr_t next_handle = 0x100010001;

/* Card placement, as last seen. */
static int card_on;
static unsigned placement;
static struct stat card_stat;
static card_data card;
static uint8_t random_uid[4];

/* Reader and card state of a session: reset on placement and on a resetting disconnect. */
static uint8_t reader_keys[2][6];
static int reader_key_loaded[2];
static int classic_auth_sector = -1;
static int reader_emulation = 1;   /* the reader's Mifare emulation: 1 on-card, 2 host-side */
static uint32_t selected_aid;
static df_app *selected_app;
static int auth_step;              /* 0 none, 1 waiting for the second AES frame, 2 authenticated */
static uint8_t auth_key[16], rnd_b[16], session_key[16], cmac_k1[16], cmac_k2[16], iv[16];
static uint8_t pending[512];
static size_t pending_len, pending_pos;
static size_t pending_frames[8];
static int pending_frame_count, pending_frame;

static void *last_foreground_window;
static const char winscard_module[] = "winscard.dll";

static int reader_present(void)
{
    const char *p = getenv("SIR_STUB_PCSC_READER");
    return !(p && strcmp(p, "0") == 0);
}

static df_file *find_file(df_app *app, uint8_t no)
{
    for (int i = 0; app && i < app->nfiles; i++)
        if (app->files[i].no == no)
            return &app->files[i];
    return NULL;
}

static void reset_session(void)
{
    memset(reader_key_loaded, 0, sizeof reader_key_loaded);
    classic_auth_sector = -1;
    selected_aid = 0;
    selected_app = NULL;
    auth_step = 0;
    pending_len = pending_pos = 0;
    pending_frame_count = pending_frame = 0;
}

/* Looks at the reader and the card file; a new or changed file is a new placement. */
static void observe(void)
{
    struct stat st;
    int on = reader_present() && stat(card_path(), &st) == 0;
    if (on && (!card_on || st.st_ino != card_stat.st_ino || st.st_dev != card_stat.st_dev ||
               st.st_mtim.tv_sec != card_stat.st_mtim.tv_sec || st.st_mtim.tv_nsec != card_stat.st_mtim.tv_nsec ||
               st.st_size != card_stat.st_size))
    {
        card_stat = st;
        placement++;
        load_card(card_path(), &card);
        RAND_bytes(random_uid, 4);
        random_uid[0] = 0x08;
        reset_session();
    }
    else if (!on && card_on)
    {
        placement++;
        free_card(&card);
        reset_session();
    }
    card_on = on;
}

/* ---- crypto ---- */

static void aes(const uint8_t *key, const uint8_t *in, uint8_t *out, int encrypt)
{
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int n;
    EVP_CipherInit_ex(ctx, EVP_aes_128_ecb(), NULL, key, NULL, encrypt);
    EVP_CIPHER_CTX_set_padding(ctx, 0);
    EVP_CipherUpdate(ctx, out, &n, in, 16);
    EVP_CIPHER_CTX_free(ctx);
}

static void xor16(uint8_t *a, const uint8_t *b)
{
    for (int i = 0; i < 16; i++)
        a[i] ^= b[i];
}

static void shift_left(const uint8_t *in, uint8_t *out)
{
    for (int i = 0; i < 16; i++)
        out[i] = (uint8_t)(in[i] << 1 | (i < 15 ? in[i + 1] >> 7 : 0));
    if (in[0] & 0x80)
        out[15] ^= 0x87;
}

/* CMAC (SP 800-38B) under the session key, chained from iv; the result becomes iv. */
static void cmac_iv(const uint8_t *msg, size_t len)
{
    size_t blocks = len == 0 ? 1 : (len + 15) / 16;
    uint8_t x[16], last[16] = { 0 };
    memcpy(x, iv, 16);
    for (size_t i = 0; i + 1 < blocks; i++)
    {
        xor16(x, msg + 16 * i);
        aes(session_key, x, x, 1);
    }
    size_t rest = len - 16 * (blocks - 1);
    memcpy(last, msg + 16 * (blocks - 1), rest);
    if (rest < 16)
        last[rest] = 0x80;
    xor16(last, rest == 16 ? cmac_k1 : cmac_k2);
    xor16(x, last);
    aes(session_key, x, iv, 1);
}

/* DESFire CRC32: reflected 0xEDB88320, preset all ones, no final inversion, little-endian. */
static void crc32_le(const uint8_t *data, size_t len, uint8_t *out)
{
    uint32_t crc = 0xffffffff;
    for (size_t i = 0; i < len; i++)
    {
        crc ^= data[i];
        for (int j = 0; j < 8; j++)
            crc = (crc >> 1) ^ ((crc & 1) ? 0xedb88320 : 0);
    }
    for (int i = 0; i < 4; i++)
        out[i] = (uint8_t)(crc >> (8 * i));
}

/* Data + CRC32(data + status 00) + zero padding, AES-CBC from iv; the last block becomes iv. */
static size_t encipher(const uint8_t *data, size_t len, uint8_t *out)
{
    uint8_t *crc_in = malloc(len + 1);
    memcpy(crc_in, data, len);
    crc_in[len] = 0;
    size_t total = (len + 4 + 15) / 16 * 16;
    memset(out, 0, total);
    memcpy(out, data, len);
    crc32_le(crc_in, len + 1, out + len);
    free(crc_in);
    for (size_t i = 0; i < total; i += 16)
    {
        xor16(out + i, iv);
        aes(session_key, out + i, out + i, 1);
        memcpy(iv, out + i, 16);
    }
    return total;
}

/* Data followed by the first 8 bytes of the CMAC over data + status 00. */
static size_t add_mac(const uint8_t *data, size_t len, uint8_t *out)
{
    memcpy(out, data, len);
    out[len] = 0;
    cmac_iv(out, len + 1);
    memcpy(out + len, iv, 8);
    return len + 8;
}

/* A plain answer: the data, followed by its MAC once authenticated. */
static size_t plain_answer(const uint8_t *data, size_t len, uint8_t *out)
{
    if (auth_step == 2)
        return add_mac(data, len, out);
    memcpy(out, data, len);
    return len;
}

/* ---- DESFire ---- */

static size_t status(uint8_t *out, size_t len, uint8_t sw2)
{
    out[len] = 0x91;
    out[len + 1] = sw2;
    return len + 2;
}

/* Queues an answer longer than one frame and sends its first frame. */
static size_t send_frames(const uint8_t *data, size_t len, const size_t *frames, int nframes, uint8_t *out)
{
    memcpy(pending, data, len);
    pending_len = len;
    pending_pos = 0;
    pending_frame_count = nframes;
    pending_frame = 0;
    if (nframes == 0)
    {
        for (size_t off = 0; off < len || pending_frame_count == 0; off += FRAME_MAX)
            pending_frames[pending_frame_count++] = len - off < FRAME_MAX ? len - off : FRAME_MAX;
    }
    else
        memcpy(pending_frames, frames, nframes * sizeof *frames);
    size_t n = pending_frames[pending_frame++];
    memcpy(out, pending, n);
    pending_pos = n;
    return status(out, n, pending_frame < pending_frame_count ? 0xAF : 0x00);
}

static size_t desfire_command(uint8_t cmd, const uint8_t *data, size_t len, uint8_t *out)
{
    uint8_t buf[512];
    if (cmd == 0xAF && auth_step == 1)
    {
        /* AES authentication, second pass: ek(RndA) ek(RndB') chained from ek(RndB). */
        auth_step = 0;
        if (len != 32)
            return status(out, 0, 0x7E);
        uint8_t rnd_a[16], rot_b[16];
        aes(auth_key, data, rnd_a, 0);
        xor16(rnd_a, iv);
        aes(auth_key, data + 16, rot_b, 0);
        xor16(rot_b, data);
        for (int i = 0; i < 16; i++)
            if (rot_b[i] != rnd_b[(i + 1) % 16])
                return status(out, 0, 0xAE);
        for (int i = 0; i < 16; i++)
            buf[i] = rnd_a[(i + 1) % 16];
        xor16(buf, data + 16);
        aes(auth_key, buf, out, 1);
        memcpy(session_key, rnd_a, 4);
        memcpy(session_key + 4, rnd_b, 4);
        memcpy(session_key + 8, rnd_a + 12, 4);
        memcpy(session_key + 12, rnd_b + 12, 4);
        uint8_t l[16] = { 0 };
        aes(session_key, l, l, 1);
        shift_left(l, cmac_k1);
        shift_left(cmac_k1, cmac_k2);
        memset(iv, 0, 16);
        auth_step = 2;
        return status(out, 16, 0x00);
    }
    if (cmd == 0xAF && pending_frame < pending_frame_count)
    {
        size_t n = pending_frames[pending_frame++];
        memcpy(out, pending + pending_pos, n);
        pending_pos += n;
        return status(out, n, pending_frame < pending_frame_count ? 0xAF : 0x00);
    }
    pending_frame = pending_frame_count = 0;
    if (auth_step == 1)
        auth_step = 0;

    /* An authenticated card chains the CMAC over each command it takes. */
    if (auth_step == 2 && cmd != 0x5A && cmd != 0xAA && cmd != 0xAF)
    {
        buf[0] = cmd;
        memcpy(buf + 1, data, len);
        cmac_iv(buf, len + 1);
    }

    switch (cmd)
    {
    case 0x60: /* GetVersion: hardware, software, then UID, batch, week and year */
    {
        static const uint8_t hw_sw[14] = { 0x04, 0x01, 0x01, 0x01, 0x00, 0x18, 0x05,
                                           0x04, 0x01, 0x01, 0x01, 0x04, 0x18, 0x05 };
        static const size_t frames[3] = { 7, 7, 14 };
        memcpy(buf, hw_sw, 14);
        memset(buf + 14, 0, 14);
        if (!card.random_uid)
            memcpy(buf + 14, card.uid, card.uid_len);
        memcpy(buf + 21, "\x12\x34\x56\x78\x90\x10\x26", 7);
        return send_frames(buf, 28, frames, 3, out);
    }
    case 0x5A: /* SelectApplication: 3-byte id, least significant first */
    {
        if (len != 3)
            return status(out, 0, 0x7E);
        uint32_t aid = data[0] | data[1] << 8 | (uint32_t)data[2] << 16;
        auth_step = 0;
        df_app *app = aid ? find_app(&card, aid) : NULL;
        if (aid && !app)
            return status(out, 0, 0xA0);
        selected_aid = aid;
        selected_app = app;
        return status(out, 0, 0x00);
    }
    case 0xAA: /* Authenticate AES, first pass: ek(RndB) */
        auth_step = 0;
        if (len != 1)
            return status(out, 0, 0x7E);
        if (!selected_app)
            return status(out, 0, 0xAE);
        if (data[0] != 0)
            return status(out, 0, 0x40);
        memcpy(auth_key, selected_app->key, 16);
        RAND_bytes(rnd_b, 16);
        aes(auth_key, rnd_b, out, 1);
        memcpy(iv, out, 16);
        auth_step = 1;
        return status(out, 16, 0xAF);
    case 0xF5: /* GetFileSettings: standard data file, mode, access rights, size */
    {
        df_file *file = len == 1 ? find_file(selected_app, data[0]) : NULL;
        if (!file)
            return status(out, 0, len == 1 ? 0xF0 : 0x7E);
        uint8_t settings[7] = { 0x00, (uint8_t)file->mode, 0x00, (uint8_t)(file->mode ? 0x00 : 0xE0),
                                (uint8_t)file->len, (uint8_t)(file->len >> 8), (uint8_t)(file->len >> 16) };
        return status(out, plain_answer(settings, 7, out), 0x00);
    }
    case 0x45: /* GetKeySettings: settings 0F, one AES key */
    {
        static const uint8_t settings[2] = { 0x0F, 0x81 };
        return status(out, plain_answer(settings, 2, out), 0x00);
    }
    case 0x6F: /* GetFileIds of the selected application */
    {
        uint8_t ids[MAX_FILES];
        int n = 0;
        for (int i = 0; selected_app && i < selected_app->nfiles; i++)
            ids[n++] = selected_app->files[i].no;
        return status(out, plain_answer(ids, n, out), 0x00);
    }
    case 0xBD: /* ReadData: file, 3-byte offset, 3-byte length (0 = to the end) */
    {
        if (len != 7)
            return status(out, 0, 0x7E);
        df_file *file = find_file(selected_app, data[0]);
        if (!file)
            return status(out, 0, 0xF0);
        size_t offset = data[1] | data[2] << 8 | (size_t)data[3] << 16;
        size_t count = data[4] | data[5] << 8 | (size_t)data[6] << 16;
        if (offset > file->len)
            return status(out, 0, 0xBE);
        if (count == 0)
            count = file->len - offset;
        if (offset + count > file->len || count > 400)
            return status(out, 0, 0xBE);
        if (file->mode != 0 && auth_step != 2)
            return status(out, 0, 0xAE);
        size_t n = count;
        if (auth_step != 2)
            memcpy(buf, file->data + offset, count);
        else if (file->mode == 3)
            n = encipher(file->data + offset, count, buf);
        else
            n = add_mac(file->data + offset, count, buf);
        return send_frames(buf, n, NULL, 0, out);
    }
    case 0x51: /* GetCardUID: the real 7-byte UID, enciphered */
    {
        if (auth_step != 2)
            return status(out, 0, 0xAE);
        uint8_t uid[7] = { 0 };
        memcpy(uid, card.uid, card.uid_len);
        return status(out, encipher(uid, 7, out), 0x00);
    }
    default:
        return status(out, 0, 0x1C);
    }
}

/* ---- APDUs ---- */

static size_t sw(uint8_t *out, size_t len, uint8_t sw1, uint8_t sw2)
{
    out[len] = sw1;
    out[len + 1] = sw2;
    return len + 2;
}

static size_t apdu(const uint8_t *in, size_t n, uint8_t *out)
{
    if (n < 5)
        return sw(out, 0, 0x67, 0x00);
    size_t lc = n > 5 ? in[4] : 0;
    if (n > 5 && 5 + lc > n)
        return sw(out, 0, 0x67, 0x00);
    const uint8_t *data = in + 5;
    if (in[0] == 0x90 && card.desfire)
    {
        if (in[2] || in[3])
            return sw(out, 0, 0x6B, 0x00);
        return desfire_command(in[1], data, lc, out);
    }
    if (in[0] != 0xFF)
        return sw(out, 0, 0x6E, 0x00);
    switch (in[1])
    {
    case 0xCA: /* GET DATA: P1 00 = UID */
        if (in[2] != 0)
            return sw(out, 0, 0x6A, 0x81);
        if (card.desfire && card.random_uid)
        {
            memcpy(out, random_uid, 4);
            return sw(out, 4, 0x90, 0x00);
        }
        memcpy(out, card.uid, card.uid_len);
        return sw(out, card.uid_len, 0x90, 0x00);
    case 0x82: /* LOAD KEY into slot P2 */
        if (lc != 6 || in[3] > 1)
            return sw(out, 0, 0x69, 0x86);
        memcpy(reader_keys[in[3]], data, 6);
        reader_key_loaded[in[3]] = 1;
        return sw(out, 0, 0x90, 0x00);
    case 0x86: /* GENERAL AUTHENTICATE: 01, block MSB, block LSB, key type, key slot */
    {
        classic_auth_sector = -1;
        if (lc != 5 || data[0] != 0x01)
            return sw(out, 0, 0x67, 0x00);
        unsigned block = data[1] << 8 | data[2], sector = block / 4, slot = data[4];
        if (card.desfire || sector >= 16 || data[3] != 0x60 || slot > 1 || !reader_key_loaded[slot] ||
            !card.has_key[sector] || memcmp(reader_keys[slot], card.key_a[sector], 6) != 0 ||
            (card.emulation && card.emulation != reader_emulation))
            return sw(out, 0, 0x63, 0x00);
        classic_auth_sector = (int)sector;
        return sw(out, 0, 0x90, 0x00);
    }
    case 0xB0: /* READ BINARY of an absolute block */
    {
        unsigned block = in[2] << 8 | in[3];
        size_t le = in[4] == 0 || in[4] > 16 ? 16 : in[4];
        if (card.desfire || block >= 64)
            return sw(out, 0, 0x6A, 0x81);
        if (classic_auth_sector != (int)(block / 4))
            return sw(out, 0, 0x69, 0x82);
        memcpy(out, card.blocks[block / 4][block % 4], le);
        return sw(out, le, 0x90, 0x00);
    }
    default:
        return sw(out, 0, 0x6D, 0x00);
    }
}

/* ---- winscard ---- */

static int context_index(intptr_t ctx)
{
    for (int i = 0; ctx && i < 64; i++)
        if (contexts[i] == ctx)
            return i;
    return -1;
}

static int conn_index(uintptr_t handle)
{
    for (int i = 0; handle && i < 256; i++)
        if (conns[i].handle == handle)
            return i;
    return -1;
}

static uint32_t current_state(uint8_t *atr, uint32_t *atr_len)
{
    static const uint8_t atr_classic[] = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00,
                                           0x03, 0x06, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x6A };
    static const uint8_t atr_desfire[] = { 0x3B, 0x81, 0x80, 0x01, 0x80, 0x80 };
    observe();
    *atr_len = 0;
    if (!reader_present())
        return STATE_UNKNOWN;
    if (!card_on)
        return STATE_EMPTY;
    *atr_len = card.desfire ? sizeof atr_desfire : sizeof atr_classic;
    memcpy(atr, card.desfire ? atr_desfire : atr_classic, *atr_len);
    return STATE_PRESENT;
}

EXPORT int32_t SCardEstablishContext(uint32_t scope, void *reserved1, void *reserved2, intptr_t *context)
{
    pthread_mutex_lock(&lock);
    int i;
    for (i = 0; i < 64 && contexts[i]; i++)
        ;
    int32_t rc = SCARD_E_INVALID_PARAMETER;
    if (i < 64 && context)
    {
        contexts[i] = next_context++;
        cancelled[i] = 0;
        *context = contexts[i];
        rc = SCARD_S_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int32_t SCardReleaseContext(intptr_t context)
{
    pthread_mutex_lock(&lock);
    int i = context_index(context);
    if (i >= 0)
        contexts[i] = 0;
    pthread_cond_broadcast(&wakeup);
    pthread_mutex_unlock(&lock);
    return i >= 0 ? SCARD_S_SUCCESS : (int32_t)SCARD_E_INVALID_HANDLE;
}

EXPORT int32_t SCardCancel(intptr_t context)
{
    pthread_mutex_lock(&lock);
    int i = context_index(context);
    if (i >= 0)
        cancelled[i] = 1;
    pthread_cond_broadcast(&wakeup);
    pthread_mutex_unlock(&lock);
    return i >= 0 ? SCARD_S_SUCCESS : (int32_t)SCARD_E_INVALID_HANDLE;
}

EXPORT int32_t SCardListReadersA(intptr_t context, const char *groups, char *readers, int32_t *length)
{
    pthread_mutex_lock(&lock);
    int32_t rc = SCARD_S_SUCCESS;
    int32_t needed = (int32_t)sizeof READER_NAME + 1;
    if (context_index(context) < 0 || !length)
        rc = SCARD_E_INVALID_HANDLE;
    else if (!reader_present())
        rc = SCARD_E_NO_READERS_AVAILABLE;
    else if (readers && *length < needed)
        rc = SCARD_E_INSUFFICIENT_BUFFER;
    else if (readers)
        memcpy(readers, READER_NAME "\0", needed);
    if (length && (rc == SCARD_S_SUCCESS || rc == SCARD_E_INSUFFICIENT_BUFFER))
        *length = needed;
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int32_t SCardConnect(intptr_t context, const char *reader, uint32_t share_mode, uint32_t protocols,
                            uintptr_t *card_handle, uint32_t *active_protocol)
{
    pthread_mutex_lock(&lock);
    int32_t rc = SCARD_S_SUCCESS;
    int slot;
    observe();
    for (slot = 0; slot < 256 && conns[slot].handle; slot++)
        ;
    /* The program leaves some connections open; those to lifted cards make room. */
    for (int i = 0; slot == 256 && i < 256; i++)
        if (conns[i].placement != placement)
            slot = i;
    if (context_index(context) < 0 || !card_handle || !active_protocol || slot == 256)
        rc = SCARD_E_INVALID_HANDLE;
    else if (!reader || strcmp(reader, READER_NAME) || !reader_present())
        rc = SCARD_E_UNKNOWN_READER;
    else if (!card_on)
        rc = SCARD_E_NO_SMARTCARD;
    else if (!(protocols & 2))
        rc = SCARD_E_PROTO_MISMATCH;
    else
    {
        conns[slot].handle = next_handle++;
        conns[slot].placement = placement;
        *card_handle = conns[slot].handle;
        *active_protocol = 2;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int32_t SCardDisconnect(uintptr_t card_handle, uint32_t disposition)
{
    pthread_mutex_lock(&lock);
    int i = conn_index(card_handle);
    if (i >= 0)
    {
        if (disposition != 0 && conns[i].placement == placement)
            reset_session();
        conns[i].handle = 0;
    }
    pthread_mutex_unlock(&lock);
    return i >= 0 ? SCARD_S_SUCCESS : (int32_t)SCARD_E_INVALID_HANDLE;
}

/* Only the card's ATR (SCARD_ATTR_ATR_STRING). */
EXPORT int32_t SCardGetAttrib(uintptr_t card_handle, uint32_t attr_id, uint8_t *attr, uint32_t *length)
{
    pthread_mutex_lock(&lock);
    uint8_t atr[36];
    uint32_t atr_len;
    uint32_t state = current_state(atr, &atr_len);
    int i = conn_index(card_handle);
    int32_t rc = SCARD_S_SUCCESS;
    if (i < 0 || !length)
        rc = SCARD_E_INVALID_HANDLE;
    else if (state != STATE_PRESENT || conns[i].placement != placement)
        rc = SCARD_W_REMOVED_CARD;
    else if (attr_id != ATTR_ATR_STRING)
        rc = SCARD_E_UNSUPPORTED_FEATURE;
    else if (attr && *length < atr_len)
        rc = SCARD_E_INSUFFICIENT_BUFFER;
    else
    {
        if (attr)
            memcpy(attr, atr, atr_len);
        *length = atr_len;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* Only the Omnikey 5x21 emulation-mode switch, which the reader takes without an answer. */
EXPORT int32_t SCardControl(uintptr_t card_handle, uint32_t code, const int32_t *in, uint32_t in_size,
                            int32_t *out, uint32_t out_size, int32_t *returned)
{
    pthread_mutex_lock(&lock);
    observe();
    int i = conn_index(card_handle);
    int32_t rc = SCARD_S_SUCCESS;
    if (i < 0 || !returned)
        rc = SCARD_E_INVALID_HANDLE;
    else if (!card_on || conns[i].placement != placement)
        rc = SCARD_W_REMOVED_CARD;
    else if (code != EMULATION_MODE_CONTROL_CODE)
        rc = SCARD_E_UNSUPPORTED_FEATURE;
    else if (!in || in_size < 8)
        rc = SCARD_E_INVALID_PARAMETER;
    else
    {
        reader_emulation = in[1] == 0x04 ? 2 : 1;
        *returned = 0;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int32_t SCardTransmit(uintptr_t card_handle, const io_request *send_pci, const uint8_t *send,
                             uint32_t send_length, io_request *recv_pci, uint8_t *recv, uint32_t *recv_length)
{
    pthread_mutex_lock(&lock);
    observe();
    int i = conn_index(card_handle);
    int32_t rc = SCARD_S_SUCCESS;
    uint8_t answer[600];
    if (i < 0)
        rc = SCARD_E_INVALID_HANDLE;
    else if (!card_on || conns[i].placement != placement)
        rc = SCARD_W_REMOVED_CARD;
    else if (!send_pci || send_pci->dwProtocol != 2 || !send || !recv || !recv_length)
        rc = SCARD_E_INVALID_PARAMETER;
    else
    {
        size_t n = apdu(send, send_length, answer);
        if (n > *recv_length)
            rc = SCARD_E_INSUFFICIENT_BUFFER;
        else
            memcpy(recv, answer, n);
        *recv_length = (uint32_t)n;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/*
 * Returns as soon as a reader's state differs from dwCurrentState (UNAWARE: at once), or with
 * SCARD_E_TIMEOUT when the timeout (ms, 0xFFFFFFFF = none) passes, or SCARD_E_CANCELLED when the
 * context is released or cancelled meanwhile.
 */
EXPORT int32_t SCardGetStatusChange(intptr_t context, uint32_t timeout, reader_state *states, uint32_t count)
{
    struct timespec end;
    clock_gettime(CLOCK_REALTIME, &end);
    end.tv_sec += timeout / 1000;
    end.tv_nsec += (long)(timeout % 1000) * 1000000;
    if (end.tv_nsec >= 1000000000)
        end.tv_sec++, end.tv_nsec -= 1000000000;

    pthread_mutex_lock(&lock);
    int ctx = context_index(context);
    int32_t rc = ctx < 0 ? (int32_t)SCARD_E_INVALID_HANDLE : (int32_t)SCARD_E_TIMEOUT;
    while (ctx >= 0)
    {
        if (contexts[ctx] != context || cancelled[ctx])
        {
            cancelled[ctx] = 0;
            rc = SCARD_E_CANCELLED;
            break;
        }
        int changed = 0;
        for (uint32_t r = 0; r < count; r++)
        {
            uint8_t atr[36];
            uint32_t atr_len;
            uint32_t state = current_state(atr, &atr_len);
            if (!states[r].szReader || strcmp(states[r].szReader, READER_NAME))
                state = STATE_UNKNOWN;
            int differs = (states[r].dwCurrentState & ~STATE_CHANGED & 0xFFFF) != state;
            states[r].dwEventState = state | (differs ? STATE_CHANGED : 0);
            states[r].cbAtr = atr_len;
            memcpy(states[r].rgbAtr, atr, atr_len);
            changed |= differs;
        }
        if (changed)
        {
            rc = SCARD_S_SUCCESS;
            break;
        }
        struct timespec now, wait;
        clock_gettime(CLOCK_REALTIME, &now);
        if (timeout != 0xFFFFFFFF && (now.tv_sec > end.tv_sec || (now.tv_sec == end.tv_sec && now.tv_nsec >= end.tv_nsec)))
            break;
        wait = now;
        wait.tv_nsec += 100000000;
        if (wait.tv_nsec >= 1000000000)
            wait.tv_sec++, wait.tv_nsec -= 1000000000;
        if (timeout != 0xFFFFFFFF && (wait.tv_sec > end.tv_sec || (wait.tv_sec == end.tv_sec && wait.tv_nsec > end.tv_nsec)))
            wait = end;
        pthread_cond_timedwait(&wakeup, &lock, &wait);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* ---- kernel32: only the T=0/T=1 protocol blocks of winscard.dll are looked up ---- */

EXPORT void *LoadLibrary(const char *name)
{
    return name && !strcasecmp(name, winscard_module) ? (void *)winscard_module : NULL;
}

EXPORT void *GetProcAddress(void *module, const char *name)
{
    if (module != (void *)winscard_module || !name)
        return NULL;
    if (!strcmp(name, "g_rgSCardT0Pci"))
        return (void *)&g_rgSCardT0Pci;
    if (!strcmp(name, "g_rgSCardT1Pci"))
        return (void *)&g_rgSCardT1Pci;
    return NULL;
}

EXPORT int32_t FreeLibrary(void *module)
{
    return module == (void *)winscard_module;
}

EXPORT int32_t WTSGetActiveConsoleSessionId(void)
{
    return 1;
}

EXPORT int32_t ProcessIdToSessionId(uint32_t process_id, uint32_t *session_id)
{
    if (session_id)
        *session_id = 1;
    return 1;
}

/* ---- user32 and Wtsapi32 ---- */

EXPORT int32_t SetForegroundWindow(void *window)
{
    __atomic_store_n(&last_foreground_window, window, __ATOMIC_SEQ_CST);
    return 1;
}

EXPORT void *GetForegroundWindow(void)
{
    return __atomic_load_n(&last_foreground_window, __ATOMIC_SEQ_CST);
}

EXPORT int32_t SetWindowPos(void *window, void *insert_after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags)
{
    return 1;
}

EXPORT int32_t WTSRegisterSessionNotification(void *window, uint32_t flags)
{
    return 1;
}

EXPORT int32_t WTSUnRegisterSessionNotification(void *window)
{
    return 1;
}
