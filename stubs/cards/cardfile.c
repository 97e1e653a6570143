/*
 * Reads the card files of stubs/cards/ for the reader stand-ins; the format is in cardfile.h.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "cardfile.h"

const char *card_path(void)
{
    const char *p = getenv("SIR_STUB_CARD");
    return (p && *p) ? p : "/tmp/sir-card.card";
}

static int parse_hex(const char *s, uint8_t *out, size_t max)
{
    size_t n = strlen(s);
    if (n % 2 || n / 2 > max)
        return -1;
    for (size_t i = 0; i < n / 2; i++)
    {
        unsigned v;
        if (!isxdigit((unsigned char)s[2 * i]) || !isxdigit((unsigned char)s[2 * i + 1]) ||
            sscanf(s + 2 * i, "%2x", &v) != 1)
            return -1;
        out[i] = (uint8_t)v;
    }
    return (int)(n / 2);
}

df_app *find_app(card_data *card, uint32_t aid)
{
    for (int i = 0; i < card->napps; i++)
        if (card->apps[i].aid == aid)
            return &card->apps[i];
    return NULL;
}

void free_card(card_data *card)
{
    for (int a = 0; a < card->napps; a++)
        for (int f = 0; f < card->apps[a].nfiles; f++)
            free(card->apps[a].files[f].data);
    memset(card, 0, sizeof *card);
}

static uint8_t *read_content(const char *dir, const char *spec, size_t *len)
{
    if (spec[0] != '@')
    {
        size_t n = strlen(spec) / 2;
        uint8_t *data = malloc(n + 1);
        if (parse_hex(spec, data, n) != (int)n)
        {
            free(data);
            return NULL;
        }
        *len = n;
        return data;
    }
    char path[PATH_MAX * 2];
    snprintf(path, sizeof path, "%s/%s", dir, spec + 1);
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *data = malloc(n > 0 ? n : 1);
    *len = fread(data, 1, n, f);
    fclose(f);
    return data;
}

int load_card(const char *path, card_data *card)
{
    free_card(card);
    char real[PATH_MAX], dir[PATH_MAX];
    if (!realpath(path, real))
        snprintf(real, sizeof real, "%s", path);
    snprintf(dir, sizeof dir, "%s", real);
    dirname(dir);
    FILE *f = fopen(path, "r");
    if (!f)
        return -1;
    char *line = NULL;
    size_t cap = 0;
    int lineno = 0;
    while (getline(&line, &cap, f) > 0)
    {
        lineno++;
        char *hash = strchr(line, '#');
        if (hash)
            *hash = 0;
        char *tok[6];
        int n = 0;
        for (char *t = strtok(line, " \t\r\n"); t && n < 6; t = strtok(NULL, " \t\r\n"))
            tok[n++] = t;
        if (n == 0)
            continue;
        int ok = 0;
        unsigned a, b;
        uint8_t aid[3];
        if (n == 1 && !strcasecmp(tok[0], "classic"))
            card->desfire = 0, ok = 1;
        else if (n == 1 && !strcasecmp(tok[0], "desfire"))
            card->desfire = 1, ok = 1;
        else if (n == 1 && !strcasecmp(tok[0], "random-uid"))
            card->random_uid = 1, ok = 1;
        else if (n == 2 && !strcasecmp(tok[0], "uid"))
        {
            int len = parse_hex(tok[1], card->uid, 7);
            ok = len == 4 || len == 7;
            card->uid_len = ok ? len : 0;
        }
        else if (n == 3 && !strcasecmp(tok[0], "sector") && sscanf(tok[1], "%u", &a) == 1 && a < 16)
            ok = card->has_key[a] = parse_hex(tok[2], card->key_a[a], 6) == 6;
        else if (n == 2 && !strcasecmp(tok[0], "emulation"))
            ok = (card->emulation = !strcasecmp(tok[1], "on-card") ? 1 : !strcasecmp(tok[1], "host-side") ? 2 : 0) != 0;
        else if (n == 4 && !strcasecmp(tok[0], "block") && sscanf(tok[1], "%u", &a) == 1 && a < 16 &&
                 sscanf(tok[2], "%u", &b) == 1 && b < 4)
            ok = parse_hex(tok[3], card->blocks[a][b], 16) == 16;
        else if (n == 3 && !strcasecmp(tok[0], "app") && card->napps < MAX_APPS && parse_hex(tok[1], aid, 3) == 3)
        {
            df_app *app = &card->apps[card->napps];
            app->aid = (uint32_t)aid[0] << 16 | aid[1] << 8 | aid[2];
            if ((ok = parse_hex(tok[2], app->key, 16) == 16))
                card->napps++;
        }
        else if (n == 5 && !strcasecmp(tok[0], "file") && parse_hex(tok[1], aid, 3) == 3)
        {
            df_app *app = find_app(card, (uint32_t)aid[0] << 16 | aid[1] << 8 | aid[2]);
            int mode = !strcasecmp(tok[3], "plain") ? 0 : !strcasecmp(tok[3], "mac") ? 1 : !strcasecmp(tok[3], "enc") ? 3 : -1;
            uint8_t no;
            if (app && app->nfiles < MAX_FILES && mode >= 0 && parse_hex(tok[2], &no, 1) == 1)
            {
                df_file *file = &app->files[app->nfiles];
                file->no = no;
                file->mode = mode;
                if ((file->data = read_content(dir, tok[4], &file->len)))
                    app->nfiles++, ok = 1;
            }
        }
        if (!ok)
            fprintf(stderr, "%s:%d: line not understood\n", path, lineno);
    }
    free(line);
    fclose(f);
    return card->uid_len == 4 || card->uid_len == 7 ? 0 : -1;
}
