/*
 * The Mifare Classic subset of a card file (stubs/cards/, one statement a line): the uid,
 * key A of each sector and the blocks. Used by the GnetPlus reader stand-in.
 */
#ifndef CLASSICCARD_H
#define CLASSICCARD_H

#define CARD_SECTORS 16

struct classic_card
{
    unsigned char uid[7];
    int uid_len;
    int has_key[CARD_SECTORS];
    unsigned char key[CARD_SECTORS][6];
    unsigned char block[CARD_SECTORS][4][16];
};

/* Reads the card file at path; returns 0, or -1 if it can't be read or has no 4- or 7-byte uid.
   DESFire statements are skipped, so a DESFire card has only its uid and refuses every key. */
int classic_card_load(const char *path, struct classic_card *card);

#endif
