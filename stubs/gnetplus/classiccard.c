/*
 * Reads the Mifare Classic subset of a card file for the GnetPlus reader stand-in:
 * `uid <hex>`, `sector <n> <key>`, `block <sector> <block> <hex>`; other statements are skipped.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "classiccard.h"

/* Hex text to bytes; returns the byte count, or -1 for odd or non-hex text or more than max bytes. */
static int parse_hex(const char *text, unsigned char *out, int max)
{
    int len = (int)strlen(text);
    int i;

    if (len % 2 != 0 || len / 2 > max)
    {
        return -1;
    }
    for (i = 0; i < len / 2; i++)
    {
        unsigned int b;
        if (!isxdigit((unsigned char)text[2 * i]) || !isxdigit((unsigned char)text[2 * i + 1]) ||
            sscanf(text + 2 * i, "%2x", &b) != 1)
        {
            return -1;
        }
        out[i] = (unsigned char)b;
    }
    return len / 2;
}

int classic_card_load(const char *path, struct classic_card *card)
{
    char line[8192];
    FILE *f = fopen(path, "r");

    if (f == NULL)
    {
        return -1;
    }
    memset(card, 0, sizeof(*card));
    while (fgets(line, sizeof(line), f) != NULL)
    {
        char word[16], a[40], b[40], c[40];
        char *comment = strchr(line, '#');
        int n, sector, block;

        if (comment != NULL)
        {
            *comment = '\0';
        }
        n = sscanf(line, "%15s %39s %39s %39s", word, a, b, c);
        if (n >= 2 && strcmp(word, "uid") == 0)
        {
            card->uid_len = parse_hex(a, card->uid, 7);
        }
        else if (n >= 3 && strcmp(word, "sector") == 0)
        {
            sector = atoi(a);
            if (sector >= 0 && sector < CARD_SECTORS && parse_hex(b, card->key[sector], 6) == 6)
            {
                card->has_key[sector] = 1;
            }
        }
        else if (n >= 4 && strcmp(word, "block") == 0)
        {
            sector = atoi(a);
            block = atoi(b);
            if (sector >= 0 && sector < CARD_SECTORS && block >= 0 && block < 4)
            {
                parse_hex(c, card->block[sector][block], 16);
            }
        }
    }
    fclose(f);
    return card->uid_len == 4 || card->uid_len == 7 ? 0 : -1;
}
