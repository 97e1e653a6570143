/*
 * The card files of stubs/cards/, read by the reader stand-ins (stubs/pcsc, stubs/gnetplus).
 *
 * Card file format: plain text, one statement per line, '#' starts a comment, hex digits without
 * spaces, case-insensitive.
 *     classic | desfire                 the card's kind (first statement)
 *     uid <hex>                         the card's real UID, 4 or 7 bytes, in the order the card
 *                                       sends it
 *     random-uid                        DESFire only: the UID APDU returns a random 4-byte UID
 *                                       (first byte 0x08, new random per placement); GetCardUID
 *                                       (0x51, after authentication to any application) returns
 *                                       the real uid
 *     sector <n> <key 12 hex>           Mifare Classic: key A of sector n (0..15)
 *     block <sector> <block> <32 hex>   Mifare Classic: the 16 bytes of block 0..3 of that sector
 *                                       (block numbers relative to the sector); unlisted blocks
 *                                       are zeros; a sector without a `sector` line refuses
 *                                       every key
 *     emulation <on-card|host-side>     Mifare Classic on the PC/SC stand-in: the sectors open
 *                                       only while the reader's Mifare emulation is in that mode
 *                                       (the Omnikey's on-card emulation enabled or disabled);
 *                                       without it, in either
 *     app <aid 6 hex> <key 32 hex>      DESFire: application with id <aid> (the 24-bit value as
 *                                       the C# uint, written big-endian, e.g. id 0xF51230 ->
 *                                       `app F51230`) and AES key 0
 *     file <aid> <fileno 2 hex> <plain|mac|enc> <hex data | @path>
 *                                       DESFire standard data file of that application,
 *                                       communication mode, content as hex or `@path` = bytes of
 *                                       a file relative to the card file's folder (the folder of
 *                                       the file a link points to; used for images)
 *
 * The card lies on the reader while the file named by SIR_STUB_CARD (default
 * /tmp/sir-card.card) exists.
 */
#ifndef CARDFILE_H
#define CARDFILE_H

#include <stddef.h>
#include <stdint.h>

#define CARD_SECTORS 16
#define MAX_APPS 16
#define MAX_FILES 32

typedef struct { uint8_t no; int mode; uint8_t *data; size_t len; } df_file; /* mode 0/1/3 */
typedef struct { uint32_t aid; uint8_t key[16]; int nfiles; df_file files[MAX_FILES]; } df_app;

/* The card as its file describes it. */
typedef struct
{
    int desfire;
    uint8_t uid[7];
    int uid_len;
    int random_uid;
    int has_key[CARD_SECTORS];
    uint8_t key_a[CARD_SECTORS][6];
    uint8_t blocks[CARD_SECTORS][4][16];
    int emulation; /* 0 either mode, 1 on-card, 2 host-side */
    int napps;
    df_app apps[MAX_APPS];
} card_data;

/* The card file's path: SIR_STUB_CARD, or /tmp/sir-card.card. */
const char *card_path(void);

/* Reads the card file into card, after freeing what it held; a line it cannot take is reported
   on stderr and skipped. Returns 0, or -1 when the file can't be read or has no 4- or 7-byte uid. */
int load_card(const char *path, card_data *card);

void free_card(card_data *card);

df_app *find_app(card_data *card, uint32_t aid);

#endif
