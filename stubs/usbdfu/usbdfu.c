/*
 * Stand-in for libusb-1.0 with USB devices in DFU mode attached. It is not libusb: it exports only
 * the libusb calls that Thorlabs.DFULib_32 makes, and behind them simulates the devices listed in
 * the environment variable USBDFU_DEVICES, one "VID:PID:serial:bcdDevice" entry (hex IDs) per
 * device, separated by ';'. Each device has one DFU interface (class 0xFE, subclass 1, protocol 2)
 * with a transfer size of 64 bytes that is not manifestation tolerant, and answers the DFU 1.1
 * requests by the DFU state machine. The image a device received is written, when it manifests, to
 * "<serial>.bin" in the folder named by USBDFU_IMAGES (default: the current folder).
 * Built with gcc into libusb-1.0.so beside the assemblies (Mono loads it for "libusb-1.0").
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_NO_DEVICE (-4)
#define ERROR_PIPE (-9)
#define MAX_DEVICES 16
#define TRANSFER_SIZE 64

enum { appIDLE, appDETACH, dfuIDLE, dfuDNLOAD_SYNC, dfuDNBUSY, dfuDNLOAD_IDLE, dfuMANIFEST_SYNC, dfuMANIFEST,
       dfuMANIFEST_WAIT_RESET, dfuUPLOAD_IDLE, dfuERROR };
enum { DFU_DNLOAD = 1, DFU_GETSTATUS = 3, DFU_CLRSTATUS = 4, DFU_GETSTATE = 5, DFU_ABORT = 6 };
#define errSTALLEDPKT 0x0F

struct libusb_device_descriptor {
    uint8_t bLength, bDescriptorType; uint16_t bcdUSB;
    uint8_t bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
    uint16_t idVendor, idProduct, bcdDevice;
    uint8_t iManufacturer, iProduct, iSerialNumber, bNumConfigurations;
};

typedef struct {
    uint16_t vid, pid, bcd;
    char serial[64];
    int present, state, status, next_block;
    unsigned char *image; size_t size;
} device_t;

static device_t devices[MAX_DEVICES];
static int ndevices;
static char env_cache[2048] = "\1";
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void scan(void)
{
    const char *env = getenv("USBDFU_DEVICES");
    if (!env) env = "";
    if (strcmp(env, env_cache) == 0) return;
    snprintf(env_cache, sizeof env_cache, "%s", env);
    for (int i = 0; i < ndevices; i++) devices[i].present = 0;
    char buf[2048], *save = NULL;
    snprintf(buf, sizeof buf, "%s", env);
    for (char *entry = strtok_r(buf, ";", &save); entry; entry = strtok_r(NULL, ";", &save)) {
        unsigned vid, pid, bcd; char serial[64];
        if (sscanf(entry, "%x:%x:%63[^:]:%x", &vid, &pid, serial, &bcd) != 4) continue;
        device_t *d = NULL;
        for (int i = 0; i < ndevices; i++) if (strcmp(devices[i].serial, serial) == 0) d = &devices[i];
        if (!d) {
            if (ndevices == MAX_DEVICES) continue;
            d = &devices[ndevices++];
            memset(d, 0, sizeof *d);
            snprintf(d->serial, sizeof d->serial, "%s", serial);
            d->state = dfuIDLE;
        }
        d->vid = (uint16_t)vid; d->pid = (uint16_t)pid; d->bcd = (uint16_t)bcd; d->present = 1;
    }
}

int libusb_init(void **ctx) { static int context; if (ctx) *ctx = &context; return 0; }
void libusb_exit(void *ctx) { (void)ctx; }

long libusb_get_device_list(void *ctx, device_t ***list)
{
    (void)ctx;
    pthread_mutex_lock(&lock); scan();
    *list = calloc(MAX_DEVICES + 1, sizeof **list);
    long n = 0;
    for (int i = 0; i < ndevices; i++) if (devices[i].present) (*list)[n++] = &devices[i];
    pthread_mutex_unlock(&lock);
    return n;
}

void libusb_free_device_list(device_t **list, int unref) { (void)unref; free(list); }

int libusb_get_device_descriptor(device_t *d, struct libusb_device_descriptor *desc)
{
    memset(desc, 0, sizeof *desc);
    desc->bLength = 18; desc->bDescriptorType = 1; desc->bcdUSB = 0x0200; desc->bMaxPacketSize0 = 64;
    desc->idVendor = d->vid; desc->idProduct = d->pid; desc->bcdDevice = d->bcd;
    desc->iManufacturer = 1; desc->iProduct = 2; desc->iSerialNumber = 3; desc->bNumConfigurations = 1;
    return 0;
}

static int gone(device_t *d) { scan(); return !d->present; }

int libusb_open(device_t *d, device_t **handle)
{
    pthread_mutex_lock(&lock);
    int r = gone(d) ? ERROR_NO_DEVICE : 0;
    *handle = r ? NULL : d;
    pthread_mutex_unlock(&lock);
    return r;
}

void libusb_close(device_t *h) { (void)h; }

int libusb_get_string_descriptor_ascii(device_t *h, uint8_t index, unsigned char *data, int length)
{
    const char *text = index == 1 ? "Thorlabs" : index == 2 ? "DFU device" : index == 3 ? h->serial : NULL;
    if (!text) return ERROR_PIPE;
    int n = (int)strlen(text);
    if (n > length) n = length;
    memcpy(data, text, n);
    return n;
}

int libusb_claim_interface(device_t *h, int number) { return number == 0 ? 0 : -5; }
int libusb_release_interface(device_t *h, int number) { (void)h; return number == 0 ? 0 : -5; }

static void write_image(device_t *d)
{
    const char *dir = getenv("USBDFU_IMAGES");
    char path[1024];
    snprintf(path, sizeof path, "%s/%s.bin", dir && *dir ? dir : ".", d->serial);
    FILE *f = fopen(path, "wb");
    if (f) { fwrite(d->image, 1, d->size, f); fclose(f); }
}

static int stall(device_t *d) { d->state = dfuERROR; d->status = errSTALLEDPKT; return ERROR_PIPE; }

/* DFU 1.1 state machine, with the configuration descriptor for GET_DESCRIPTOR. */
static int request(device_t *d, uint8_t type, uint8_t req, uint16_t value, uint16_t index, unsigned char *data, uint16_t length)
{
    static const unsigned char config[] = {
        9, 2, 27, 0, 1, 1, 0, 0x80, 50,             /* configuration */
        9, 4, 0, 0, 0, 0xFE, 1, 2, 0,               /* interface: DFU mode */
        9, 0x21, 0x01, 0xE8, 0x03, TRANSFER_SIZE, 0, 0x10, 0x01 /* DFU functional: can download */
    };
    if (type == 0x80 && req == 6 && value == 0x0200) {
        int n = length < sizeof config ? length : (int)sizeof config;
        memcpy(data, config, n);
        return n;
    }
    if (index != 0 || d->state == dfuMANIFEST_WAIT_RESET) return ERROR_PIPE;
    if (type == 0x21 && req == DFU_DNLOAD) {
        if (length == 0) {
            if (d->state != dfuDNLOAD_IDLE) return stall(d);
            d->state = dfuMANIFEST_SYNC;
            return 0;
        }
        if (length > TRANSFER_SIZE || (d->state != dfuIDLE && d->state != dfuDNLOAD_IDLE)) return stall(d);
        if (d->state == dfuIDLE) { d->size = 0; d->next_block = 0; }
        if (value != d->next_block) return stall(d);
        d->image = realloc(d->image, d->size + length);
        memcpy(d->image + d->size, data, length);
        d->size += length; d->next_block++; d->state = dfuDNLOAD_SYNC;
        return length;
    }
    if (type == 0xA1 && req == DFU_GETSTATUS && length >= 6) {
        int poll = 0;
        switch (d->state) {
        case dfuDNLOAD_SYNC: d->state = dfuDNBUSY; poll = 1; break;
        case dfuDNBUSY: d->state = dfuDNLOAD_IDLE; break;
        case dfuMANIFEST_SYNC: write_image(d); d->state = dfuMANIFEST; poll = 10; break;
        case dfuMANIFEST: d->state = dfuMANIFEST_WAIT_RESET; return ERROR_PIPE;
        }
        unsigned char status[6] = {(unsigned char)d->status, (unsigned char)poll, 0, 0, (unsigned char)d->state, 0};
        memcpy(data, status, 6);
        return 6;
    }
    if (type == 0x21 && req == DFU_CLRSTATUS) {
        if (d->state != dfuERROR) return stall(d);
        d->state = dfuIDLE; d->status = 0;
        return 0;
    }
    if (type == 0xA1 && req == DFU_GETSTATE && length >= 1) { data[0] = (unsigned char)d->state; return 1; }
    if (type == 0x21 && req == DFU_ABORT) {
        if (d->state == dfuERROR) return stall(d);
        d->state = dfuIDLE;
        return 0;
    }
    return stall(d);
}

int libusb_control_transfer(device_t *h, uint8_t type, uint8_t req, uint16_t value, uint16_t index,
                            unsigned char *data, uint16_t length, unsigned int timeout)
{
    (void)timeout;
    pthread_mutex_lock(&lock);
    int r = gone(h) ? ERROR_NO_DEVICE : request(h, type, req, value, index, data, length);
    pthread_mutex_unlock(&lock);
    return r;
}

int libusb_reset_device(device_t *h)
{
    pthread_mutex_lock(&lock);
    int r = gone(h) ? ERROR_NO_DEVICE : 0;
    if (!r) { h->state = dfuIDLE; h->status = 0; h->next_block = 0; }
    pthread_mutex_unlock(&lock);
    return r;
}
