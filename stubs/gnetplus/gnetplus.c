/*
 * Stands in for a GigaTms GnetPlus serial Mifare reader, on the far end of a pseudo-terminal
 * pair made by socat (start.sh), whose near end the program opens as a serial port.
 *
 *   gnetplus-standin <tty>
 *
 * Frames both ways: 01 ADDR CMD LEN DATA CRC, the CRC-16 (preset 0xFFFF, reflected polynomial
 * 0xA001) over ADDR..DATA, low byte first; frames with a bad CRC are dropped. Commands answered
 * with ACK (06) or NACK (15): 00 poll, 01 version (its text), 3F event mode, 20 request,
 * 21 anticollision (the uid), 22 select (SAK), 23 authenticate [60 sector] with the key the
 * reader holds for the sector, 2B save key [60 sector key], 24 read [block of the sector].
 * The uid goes out as the reader's serial number, last byte first (select takes it back in that
 * order), so the program gets the same card id as from the PC/SC reader.
 * The key store starts empty. A card is on the reader while the card file (SIR_STUB_CARD,
 * default /tmp/sir-card.card) exists; in event mode its coming and going is sent as the event
 * 12 'I' / 12 'R'.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>
#include "../cards/cardfile.h"

#define ACK 0x06
#define NACK 0x15
#define EVENT 0x12
#define VERSION "GNetPlus stand-in 1.0"

static int tty;

static card_data card;
static int card_selected;
static int auth_sector = -1;
static int event_mode;
static int card_reported;

static int key_stored[CARD_SECTORS];
static unsigned char stored_key[CARD_SECTORS][6];

static unsigned short crc16(const unsigned char *buf, int count)
{
    unsigned short crc = 0xFFFF;
    int i, bit;

    for (i = 0; i < count; i++)
    {
        crc ^= buf[i];
        for (bit = 0; bit < 8; bit++)
        {
            crc = (crc & 1) ? (unsigned short)((crc >> 1) ^ 0xA001) : (unsigned short)(crc >> 1);
        }
    }
    return crc;
}

static void send_frame(unsigned char cmd, const unsigned char *data, int len)
{
    unsigned char frame[4 + 255 + 2];
    unsigned short crc;

    frame[0] = 0x01;
    frame[1] = 0x00;
    frame[2] = cmd;
    frame[3] = (unsigned char)len;
    memcpy(frame + 4, data, len);
    crc = crc16(frame + 1, 3 + len);
    frame[4 + len] = (unsigned char)crc;
    frame[5 + len] = (unsigned char)(crc >> 8);
    if (write(tty, frame, 6 + len) < 0)
    {
        perror("gnetplus-standin: write");
    }
}

/* The card's uid, last byte first. */
static void serial_number(unsigned char *out)
{
    int i;

    for (i = 0; i < card.uid_len; i++)
    {
        out[i] = card.uid[card.uid_len - 1 - i];
    }
}

static int card_present(void)
{
    return access(card_path(), F_OK) == 0;
}

static void handle(unsigned char cmd, const unsigned char *data, int len)
{
    int sector;
    unsigned char sn[7];

    serial_number(sn);
    switch (cmd)
    {
    case 0x00:
        send_frame(ACK, NULL, 0);
        return;
    case 0x01:
        send_frame(ACK, (const unsigned char *)VERSION, strlen(VERSION));
        return;
    case 0x3F:
        event_mode = 1;
        send_frame(ACK, NULL, 0);
        return;
    case 0x20:
        card_selected = 0;
        auth_sector = -1;
        if (card_present() && load_card(card_path(), &card) == 0)
        {
            unsigned char atqa[2] = {0x04, 0x00};
            send_frame(ACK, atqa, 2);
            return;
        }
        free_card(&card);
        break;
    case 0x21:
        if (card.uid_len > 0 && card_present())
        {
            send_frame(ACK, sn, card.uid_len);
            return;
        }
        break;
    case 0x22:
        /* The serial number, zero-padded to 8 bytes. */
        if (card.uid_len > 0 && len >= card.uid_len && memcmp(data, sn, card.uid_len) == 0)
        {
            unsigned char sak = 0x08;
            card_selected = 1;
            send_frame(ACK, &sak, 1);
            return;
        }
        break;
    case 0x23:
        auth_sector = -1;
        if (len == 2 && data[0] == 0x60 && card_selected && data[1] < CARD_SECTORS)
        {
            sector = data[1];
            if (key_stored[sector] && card.has_key[sector] &&
                memcmp(stored_key[sector], card.key_a[sector], 6) == 0)
            {
                auth_sector = sector;
                send_frame(ACK, NULL, 0);
                return;
            }
        }
        break;
    case 0x2B:
        if (len == 8 && data[0] == 0x60 && data[1] < CARD_SECTORS)
        {
            key_stored[data[1]] = 1;
            memcpy(stored_key[data[1]], data + 2, 6);
            send_frame(ACK, NULL, 0);
            return;
        }
        break;
    case 0x24:
        if (len == 1 && auth_sector >= 0 && data[0] < 4 && card_present())
        {
            send_frame(ACK, card.blocks[auth_sector][data[0]], 16);
            return;
        }
        break;
    }
    send_frame(NACK, NULL, 0);
}

/* Sends the card-in or card-removed event when the card file has come or gone. */
static void watch_card(void)
{
    int present = card_present();

    if (!present)
    {
        card_selected = 0;
        auth_sector = -1;
    }
    if (event_mode && present != card_reported)
    {
        unsigned char what = present ? 'I' : 'R';
        card_reported = present;
        send_frame(EVENT, &what, 1);
    }
}

int main(int argc, char **argv)
{
    unsigned char frame[3 + 255 + 2];
    int pos = -1, need = 0;
    struct termios tio;

    if (argc != 2)
    {
        fprintf(stderr, "usage: %s <tty>\n", argv[0]);
        return 2;
    }
    tty = open(argv[1], O_RDWR | O_NOCTTY);
    if (tty < 0)
    {
        perror(argv[1]);
        return 1;
    }
    if (tcgetattr(tty, &tio) == 0)
    {
        cfmakeraw(&tio);
        tcsetattr(tty, TCSANOW, &tio);
    }

    for (;;)
    {
        struct pollfd pfd = {tty, POLLIN, 0};
        unsigned char buf[256];
        int n, i;

        watch_card();
        n = poll(&pfd, 1, 100);
        if (n < 0 && errno != EINTR)
        {
            return 1;
        }
        if (n <= 0)
        {
            continue;
        }
        n = read(tty, buf, sizeof(buf));
        if (n <= 0)
        {
            return n < 0 ? 1 : 0;
        }
        for (i = 0; i < n; i++)
        {
            if (pos < 0)
            {
                pos = buf[i] == 0x01 ? 0 : -1;
                continue;
            }
            frame[pos++] = buf[i];
            if (pos == 3)
            {
                need = 3 + frame[2] + 2;
            }
            if (pos >= 3 && pos == need)
            {
                unsigned short crc = crc16(frame, need - 2);
                pos = -1;
                if (frame[need - 2] == (unsigned char)crc && frame[need - 1] == (unsigned char)(crc >> 8))
                {
                    handle(frame[1], frame + 3, frame[2]);
                }
            }
        }
    }
}
