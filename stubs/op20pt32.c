/* Stand-in for the OpenPort 2.0 J2534 driver (op20pt32.dll) and the Mitsubishi ECU behind the cable.
 * Built as libop20pt32.so beside Live_Tuner.exe, where Mono finds it for DllImport("op20pt32.dll").
 * It exports only the calls that J2534 (src/Live_Tuner.4.cs) makes.
 *
 * The ECU is memory and no more: a 16 MiB byte space, addressed by the 24-bit addresses of the requests.
 * When the cable is first plugged in, the ROM that the ECU was flashed with is loaded at 0 from the file
 * named by OP20_ECU_ROM, and the RAM image named by OP20_ECU_RAM, where there is one, at 0x800000.
 * Memory outlives PassThruClose (a powered ECU outlives the cable); it is loaded again only when
 * OP20_ECU_ROM names another file. While OP20_ECU_ROM names no readable file, the cable is unplugged.
 * While OP20_ECU_IGNITION is "off", the ECU is switched off: the cable takes requests and nothing answers.
 * The ROM's code is not run: RAM holds what was loaded or written. The ROM (below 0x800000) is flash: a write
 * there is answered and the flash keeps its bytes.
 *
 * Requests (data 00 00 07 E0, mode, 3 address bytes, length):
 *   0x23 reads:  answers 00 00 07 E8 63 and the bytes at the address.
 *   0x3D writes: stores the bytes after the length, answers 00 00 07 E8 7D. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define STATUS_NOERROR           0x00
#define ERR_DEVICE_NOT_CONNECTED 0x08
#define ERR_BUFFER_EMPTY         0x10
#define CLEAR_TX_BUFFER          7
#define CLEAR_RX_BUFFER          8
#define TX_IOCTL_GET_DEVICE_INSTANCES 0x70004

#define MEMORY_SIZE  0x1000000
#define RAM_ADDRESS  0x800000
#define QUEUE_SIZE   64
#define DATA_OFFSET  24

typedef struct
{
    unsigned int size;
    unsigned char data[300];
} answer;

static unsigned char memory[MEMORY_SIZE + 256];
static char loaded_rom[4096] = "";
static answer queue[QUEUE_SIZE];
static int queue_head = 0;
static int queue_count = 0;
static char last_error[256] = "";

static int plugged_in(void)
{
    const char *rom = getenv("OP20_ECU_ROM");
    FILE *f = (rom == NULL || rom[0] == 0) ? NULL : fopen(rom, "rb");
    if (f == NULL)
    {
        snprintf(last_error, sizeof(last_error), "OpenPort 2.0 not connected (OP20_ECU_ROM names no readable ROM file)");
        return 0;
    }
    fclose(f);
    return 1;
}

static int ignition_off(void)
{
    const char *ignition = getenv("OP20_ECU_IGNITION");
    return ignition != NULL && strcmp(ignition, "off") == 0;
}

static void load(const char *name, unsigned int address)
{
    FILE *f = fopen(name, "rb");
    if (f != NULL)
    {
        fread(memory + address, 1, MEMORY_SIZE - address, f);
        fclose(f);
    }
}

int PassThruOpen(void *name, unsigned int *device_id)
{
    const char *rom = getenv("OP20_ECU_ROM");
    const char *ram = getenv("OP20_ECU_RAM");
    if (!plugged_in())
        return ERR_DEVICE_NOT_CONNECTED;
    if (strcmp(rom, loaded_rom) != 0)
    {
        memset(memory, 0, MEMORY_SIZE);
        load(rom, 0);
        if (ram != NULL && ram[0] != 0)
            load(ram, RAM_ADDRESS);
        snprintf(loaded_rom, sizeof(loaded_rom), "%s", rom);
    }
    queue_count = 0;
    *device_id = 1;
    return STATUS_NOERROR;
}

int PassThruClose(unsigned int device_id)
{
    queue_count = 0;
    return STATUS_NOERROR;
}

int PassThruConnect(unsigned int device_id, unsigned int protocol_id, unsigned int flags, unsigned int baud_rate, unsigned int *channel_id)
{
    *channel_id = 1;
    return STATUS_NOERROR;
}

int PassThruDisconnect(unsigned int channel_id)
{
    queue_count = 0;
    return STATUS_NOERROR;
}

static void queue_answer(const unsigned char *data, unsigned int size)
{
    answer *a;
    if (queue_count == QUEUE_SIZE)
        return;
    a = &queue[(queue_head + queue_count) % QUEUE_SIZE];
    memcpy(a->data, data, size);
    a->size = size;
    queue_count++;
}

static unsigned int read_u32(const unsigned char *p)
{
    unsigned int v;
    memcpy(&v, p, 4);
    return v;
}

static void write_u32(unsigned char *p, unsigned int v)
{
    memcpy(p, &v, 4);
}

int PassThruWriteMsgs(unsigned int channel_id, unsigned char *msg, unsigned int *num_msgs, unsigned int timeout)
{
    unsigned int size = read_u32(msg + 16);
    unsigned char *data = msg + DATA_OFFSET;
    unsigned char reply[300] = { 0x00, 0x00, 0x07, 0xE8 };
    unsigned int address, length;

    *num_msgs = 1;
    usleep(1000); /* about the time that a request and its answer take on the CAN bus */
    if (!plugged_in())
        return ERR_DEVICE_NOT_CONNECTED;
    if (size < 9 || ignition_off())
        return STATUS_NOERROR;
    address = (data[5] << 16) | (data[6] << 8) | data[7];
    length = data[8];
    if (data[4] == 0x23)
    {
        reply[4] = 0x63;
        memcpy(reply + 5, memory + address, length);
        queue_answer(reply, length + 5);
    }
    else if (data[4] == 0x3D)
    {
        if (length > size - 9)
            length = size - 9;
        if (address >= RAM_ADDRESS)
            memcpy(memory + address, data + 9, length);
        reply[4] = 0x7D;
        queue_answer(reply, 5);
    }
    return STATUS_NOERROR;
}

int PassThruReadMsgs(unsigned int channel_id, unsigned char *msg, unsigned int *num_msgs, unsigned int timeout)
{
    answer *a;
    if (queue_count == 0)
    {
        *num_msgs = 0;
        return ERR_BUFFER_EMPTY;
    }
    a = &queue[queue_head];
    queue_head = (queue_head + 1) % QUEUE_SIZE;
    queue_count--;
    memset(msg, 0, DATA_OFFSET);
    write_u32(msg, 6);
    write_u32(msg + 16, a->size);
    memcpy(msg + DATA_OFFSET, a->data, a->size);
    *num_msgs = 1;
    return STATUS_NOERROR;
}

int PassThruStartMsgFilter(unsigned int channel_id, unsigned int filter_type, void *mask, void *pattern, void *flow_control, unsigned int *msg_id)
{
    *msg_id = 1;
    return STATUS_NOERROR;
}

int PassThruIoctl(unsigned int handle_id, unsigned int ioctl_id, void *input, void *output)
{
    if (ioctl_id == CLEAR_TX_BUFFER || ioctl_id == CLEAR_RX_BUFFER)
    {
        queue_count = 0;
    }
    else if (ioctl_id == TX_IOCTL_GET_DEVICE_INSTANCES)
    {
        if (!plugged_in())
            return ERR_DEVICE_NOT_CONNECTED;
        strcpy((char *)output, "OpenPort 2.0 (stand-in)");
    }
    return STATUS_NOERROR;
}

int PassThruGetLastError(char *error)
{
    strcpy(error, last_error);
    return STATUS_NOERROR;
}
