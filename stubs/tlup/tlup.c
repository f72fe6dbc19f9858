/*
 * Stand-in for the TLUP instrument driver (TLUP_32.dll / TLUP_64.dll), which talks to real upTEMP,
 * upTEC and upLED instruments over USB. It is not the driver: it simulates the instruments listed in
 * the environment variable TLUP_DEVICES, so that the wrappers in 002/003 and the plug-ins can run.
 *
 *   TLUP_DEVICES="upTEMP,M00111,USB0::0x1313::0x80F8::M00111::INSTR[,12345678];upTEC,M00222,..."
 *
 * One entry per instrument: model name, serial number, resource name and, optionally, the digits of
 * the temperature channels that have a sensor fitted (default all eight). The variable is read again
 * whenever it changes, so an instrument that leaves the list is "unplugged".
 *
 * Every setter keeps its value per instrument; every getter reads it back, Minima/Maxima/Default come
 * from fixed ranges. Measured values follow the set values: the TEC temperature moves toward its set
 * point, temperature channels give a slowly varying value plus their offset, -999 C where no sensor
 * is fitted. Measurement state Log records a data set (name, start time, interval, channel list,
 * sensor configuration); its columns are the samples, 1-based, each holding one value per measured
 * channel. Temperatures are kept in Celsius and converted to the selected unit at the interface.
 * Built with gcc into libTLUP_32.so and libTLUP_64.so (Mono loads libNAME.so for NAME.dll).
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>

typedef intptr_t HANDLE;
typedef int32_t STATUS;

#define OK 0
#define ERR_PARAM1 ((STATUS)0xBFFC0902)
#define ERR_PARAM2 ((STATUS)0xBFFC0903)
#define ERR_NOT_SUPP ((STATUS)0xBFFC0901)
#define ERR_USB ((STATUS)0xBFFC0913)
#define ERR_DATETIME_UNSET ((STATUS)0xBFFC0916)
#define ERR_MEAS_INVAL ((STATUS)0xBFFC091E)
#define ERR_NOT_IDLE ((STATUS)0xBFFC0941)
#define ERR_NO_DATASET ((STATUS)0xBFFC094B)
#define ERR_RANGE ((STATUS)0xBFFC0950)
#define VI_ERROR_INV_OBJECT ((STATUS)0xBFFF000E)
#define VI_ERROR_RSRC_NFOUND ((STATUS)0xBFFF0011)

#define MAX_INSTR 16
#define CHANNELS 8
#define MAX_SETS 32
#define NONE 255
#define NO_SENSOR_C (-999.0)

enum { TEMP, TEC, LED };
enum { KELVIN, CELSIUS, FAHRENHEIT };
enum { SETPOINT, MINIMA, MAXIMA, DEFAULT };

typedef struct { double min, max, def; } range_t;
/* Fixed ranges; temperatures in Celsius, window in Kelvin steps, times in seconds. */
static const range_t R_TEC_TEMP = {5, 45, 25}, R_CURR = {0.1, 2.0, 1.0}, R_VOLT = {0.5, 5.0, 5.0},
    R_WINDOW = {0.1, 10, 2}, R_DELAY = {1, 600, 10}, R_SHARE = {0, 1, 0.5}, R_PERIOD = {0.2, 4, 1},
    R_GAIN = {0, 100, 10}, R_TCRIT = {0, 1000, 20}, R_LED = {0, 1000, 100}, R_INTERVAL = {1000, 86400000, 1000};

typedef struct {
    char name[81];
    double start;              /* device time of the first sample, seconds since the epoch */
    uint32_t interval_ms;
    uint8_t chans[CHANNELS];   /* measured channels, NONE padded */
    uint16_t sens_config;
    uint32_t columns;          /* fixed once the set has stopped */
    int running;
    double offsets[CHANNELS];
} dataset_t;

typedef struct {
    char model[64], serial[64], resource[256];
    int kind, present, open, sensors[CHANNELS];
    uint16_t unit, line_freq, meas_state, sens_config, therm_range[CHANNELS], rtd_type[CHANNELS],
        rtd_curve[CHANNELS], tc_type[CHANNELS], led_source, led_out, tec_out;
    double therm[CHANNELS][6], offsets[CHANNELS];
    uint8_t chans[CHANNELS];
    double clock_offset; int clock_set;
    /* TEC */
    double tec_set, curr_lim, volt_lim, window, delay, pid[4], gain, tcrit, tec_temp, tec_time;
    int polarity; uint32_t safety_mask;
    /* LED */
    double led_set, led_startup, led_limit; int led_on_start, led_off_disc, led_non_thorlabs;
    /* logging */
    char next_name[81]; uint32_t next_interval;
    dataset_t sets[MAX_SETS]; int nsets, selected;
    long last_tick_single[CHANNELS], last_tick_all;
} instr_t;

static instr_t instr[MAX_INSTR];
static int ninstr;
static char env_cache[4096] = "\1";
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static double now_s(void) { struct timeval tv; gettimeofday(&tv, NULL); return tv.tv_sec + tv.tv_usec / 1e6; }

static void defaults(instr_t *d)
{
    d->unit = CELSIUS; d->line_freq = 1; d->meas_state = 1; d->sens_config = 0; d->led_source = 1;
    d->led_out = 0; d->tec_out = 1; d->clock_set = 0; d->clock_offset = 0;
    for (int c = 0; c < CHANNELS; c++) {
        static const double sh[6] = {1.129148e-3, 2.34125e-4, 0, 8.76741e-8, 0, 0};
        memcpy(d->therm[c], sh, sizeof sh);
        d->therm_range[c] = 4; d->rtd_type[c] = 1; d->rtd_curve[c] = 1; d->tc_type[c] = 2;
        d->offsets[c] = 0; d->chans[c] = (uint8_t)(c + 1);
    }
    d->tec_set = R_TEC_TEMP.def; d->curr_lim = R_CURR.def; d->volt_lim = R_VOLT.def; d->window = R_WINDOW.def;
    d->delay = R_DELAY.def; d->pid[0] = 0.5; d->pid[1] = 0.1; d->pid[2] = 0; d->pid[3] = R_PERIOD.def;
    d->gain = R_GAIN.def; d->tcrit = R_TCRIT.def; d->polarity = 1; d->safety_mask = 7;
    d->tec_temp = 22; d->tec_time = now_s();
    d->led_set = R_LED.def; d->led_startup = 0; d->led_limit = R_LED.max;
    d->led_on_start = d->led_off_disc = d->led_non_thorlabs = 0;
    strcpy(d->next_name, "DataSet"); d->next_interval = (uint32_t)R_INTERVAL.def;
}

/* Re-reads TLUP_DEVICES when it changed; state is kept per resource name across re-reads. */
static void scan(void)
{
    const char *env = getenv("TLUP_DEVICES");
    if (!env) env = "";
    if (strcmp(env, env_cache) == 0) return;
    snprintf(env_cache, sizeof env_cache, "%s", env);
    for (int i = 0; i < ninstr; i++) instr[i].present = 0;
    char buf[4096]; snprintf(buf, sizeof buf, "%s", env);
    char *save = NULL;
    for (char *entry = strtok_r(buf, ";", &save); entry; entry = strtok_r(NULL, ";", &save)) {
        char *f[4] = {0}, *s2 = NULL; int n = 0;
        for (char *tok = strtok_r(entry, ",", &s2); tok && n < 4; tok = strtok_r(NULL, ",", &s2)) f[n++] = tok;
        if (n < 3) continue;
        instr_t *d = NULL;
        for (int i = 0; i < ninstr; i++) if (strcmp(instr[i].resource, f[2]) == 0) d = &instr[i];
        if (!d) {
            if (ninstr == MAX_INSTR) continue;
            d = &instr[ninstr++];
            memset(d, 0, sizeof *d);
            snprintf(d->resource, sizeof d->resource, "%s", f[2]);
            defaults(d);
        }
        snprintf(d->model, sizeof d->model, "%s", f[0]);
        snprintf(d->serial, sizeof d->serial, "%s", f[1]);
        d->kind = strstr(f[0], "TEC") ? TEC : strstr(f[0], "LED") ? LED : TEMP;
        for (int c = 0; c < CHANNELS; c++) d->sensors[c] = f[3] ? strchr(f[3], '1' + c) != NULL : 1;
        d->present = 1;
    }
}

/* Index of a present, open instrument for a handle (index + 1), or a negative status. */
static STATUS get(HANDLE h, instr_t **out, int kind)
{
    scan();
    if (h < 1 || h > ninstr || !instr[h - 1].open) return VI_ERROR_INV_OBJECT;
    if (!instr[h - 1].present) return ERR_USB;
    if (kind >= 0 && instr[h - 1].kind != kind) return ERR_NOT_SUPP;
    *out = &instr[h - 1];
    return OK;
}

#define BEGIN(kind) instr_t *d; STATUS st; pthread_mutex_lock(&lock); if ((st = get(h, &d, kind)) == OK) {
#define END } pthread_mutex_unlock(&lock); return st;

static double to_unit(const instr_t *d, double c) { return d->unit == KELVIN ? c + 273.15 : d->unit == FAHRENHEIT ? c * 9 / 5 + 32 : c; }
static double from_unit(const instr_t *d, double v) { return d->unit == KELVIN ? v - 273.15 : d->unit == FAHRENHEIT ? (v - 32) * 5 / 9 : v; }
static double delta_to_unit(const instr_t *d, double k) { return d->unit == FAHRENHEIT ? k * 9 / 5 : k; }
static double delta_from_unit(const instr_t *d, double v) { return d->unit == FAHRENHEIT ? v * 5 / 9 : v; }

static STATUS attr_value(int16_t attr, double set, range_t r, double *out)
{
    switch (attr) {
    case SETPOINT: *out = set; return OK;
    case MINIMA: *out = r.min; return OK;
    case MAXIMA: *out = r.max; return OK;
    case DEFAULT: *out = r.def; return OK;
    }
    return ERR_PARAM1;
}

static STATUS set_checked(double v, range_t r, double *field)
{
    if (!(v >= r.min - 1e-9 && v <= r.max + 1e-9)) return ERR_PARAM1;
    *field = v;
    return OK;
}

static double device_time(const instr_t *d) { return now_s() + d->clock_offset; }

/* Celsius value of a temperature channel at device time t, with the given offsets. */
static double channel_c(const instr_t *d, int ch, double t, const double *offsets)
{
    if (!d->sensors[ch]) return NO_SENSOR_C;
    return 20.0 + 0.5 * ch + 0.3 * sin(t / 10.0 + ch) + offsets[ch];
}

static int chan_count(const uint8_t *list) { int n = 0; for (int i = 0; i < CHANNELS; i++) if (list[i] != NONE) n++; return n; }

static int logging(const instr_t *d) { return d->meas_state == 2; }

static uint32_t columns(const dataset_t *s, const instr_t *d)
{
    if (!s->running) return s->columns;
    double elapsed = device_time(d) - s->start;
    return elapsed < 0 ? 1 : (uint32_t)(elapsed * 1000 / s->interval_ms) + 1;
}

static void advance_tec(instr_t *d)
{
    double t = now_s(), dt = t - d->tec_time;
    d->tec_time = t;
    d->tec_temp += (d->tec_set - d->tec_temp) * (1 - exp(-dt / 3.0));
}

static double tec_current(const instr_t *d)
{
    double i = (d->tec_temp - d->tec_set) * 0.5;   /* positive current cools when polarity is set */
    if (i > d->curr_lim) i = d->curr_lim;
    if (i < -d->curr_lim) i = -d->curr_lim;
    return d->polarity ? i : -i;
}

static void copy_str(char *dst, const char *src, size_t cap) { snprintf(dst, cap, "%s", src); }

/* ---------------------------------------------------------------- resources and sessions */

STATUS TLUP_findRsrc(HANDLE h, uint32_t *count)
{
    (void)h; pthread_mutex_lock(&lock); scan();
    uint32_t n = 0; for (int i = 0; i < ninstr; i++) n += instr[i].present;
    *count = n; pthread_mutex_unlock(&lock); return OK;
}

static instr_t *present_at(uint32_t idx)
{
    for (int i = 0; i < ninstr; i++) if (instr[i].present && idx-- == 0) return &instr[i];
    return NULL;
}

STATUS TLUP_getRsrcName(HANDLE h, uint32_t idx, char *name)
{
    (void)h; pthread_mutex_lock(&lock); scan();
    instr_t *d = present_at(idx); if (d) copy_str(name, d->resource, 256);
    pthread_mutex_unlock(&lock); return d ? OK : ERR_PARAM1;
}

STATUS TLUP_getRsrcInfo(HANDLE h, uint32_t idx, char *model, char *serial, char *manufacturer, uint16_t *available)
{
    (void)h; pthread_mutex_lock(&lock); scan();
    instr_t *d = present_at(idx);
    if (d) { copy_str(model, d->model, 256); copy_str(serial, d->serial, 256); copy_str(manufacturer, "Thorlabs", 256); *available = 1; }
    pthread_mutex_unlock(&lock); return d ? OK : ERR_PARAM1;
}

STATUS TLUP_init(const char *resource, uint16_t id_query, uint16_t reset, HANDLE *h)
{
    (void)id_query; pthread_mutex_lock(&lock); scan();
    STATUS st = VI_ERROR_RSRC_NFOUND; *h = 0;
    for (int i = 0; i < ninstr && resource; i++)
        if (instr[i].present && strcmp(instr[i].resource, resource) == 0) {
            if (reset) defaults(&instr[i]);
            instr[i].open = 1; *h = i + 1; st = OK;
        }
    pthread_mutex_unlock(&lock); return st;
}

STATUS TLUP_close(HANDLE h)
{
    pthread_mutex_lock(&lock); scan();
    STATUS st = (h >= 1 && h <= ninstr && instr[h - 1].open) ? OK : VI_ERROR_INV_OBJECT;
    if (st == OK) instr[h - 1].open = 0;
    pthread_mutex_unlock(&lock); return st;
}

STATUS TLUP_reset(HANDLE h) { BEGIN(-1) defaults(d); END }

STATUS TLUP_self_test(HANDLE h, int16_t *result, char *msg) { BEGIN(-1) *result = 0; copy_str(msg, "Self test passed", 256); END }

STATUS TLUP_error_query(HANDLE h, int32_t *code, char *msg) { BEGIN(-1) *code = 0; copy_str(msg, "No error", 256); END }

STATUS TLUP_revision_query(HANDLE h, char *driver, char *firmware)
{ BEGIN(-1) copy_str(driver, "1.0.0 (stand-in)", 256); copy_str(firmware, "1.2.3", 256); END }

STATUS TLUP_identificationQuery(HANDLE h, char *manufacturer, char *device, char *serial, char *firmware)
{ BEGIN(-1) copy_str(manufacturer, "Thorlabs", 256); copy_str(device, d->model, 256); copy_str(serial, d->serial, 256); copy_str(firmware, "1.2.3", 256); END }

STATUS TLUP_getCalibrationMsg(HANDLE h, char *msg) { BEGIN(-1) copy_str(msg, "Factory calibration", 256); END }

STATUS TLUP_getLogMessage(HANDLE h, char *msg) { BEGIN(-1) msg[0] = 0; END }

STATUS TLUP_getOpMode(HANDLE h, uint32_t *flag, char *desc)
{ BEGIN(-1) *flag = d->kind == LED && d->led_out ? 9 : 5; copy_str(desc, *flag == 9 ? "LED on, remote" : "Connected", 256); END }

STATUS TLUP_getExtendedOperationModes(HANDLE h, uint8_t *modes) { BEGIN(-1) memset(modes, 0, 32); END }

STATUS TLUP_saveToNVMEM(HANDLE h, int16_t group) { BEGIN(-1) if (group < 0 || group > 5) st = ERR_PARAM1; END }

STATUS TLUP_errorMessage(HANDLE h, int32_t code, char *msg)
{
    static const struct { STATUS code; const char *text; } texts[] = {
        {0, "Success"},
        {(STATUS)0xBFFC0901, "Function not supported by this instrument"},
        {(STATUS)0xBFFC0902, "Parameter 1 out of range"}, {(STATUS)0xBFFC0903, "Parameter 2 out of range"},
        {(STATUS)0xBFFC0904, "Parameter 3 out of range"}, {(STATUS)0xBFFC0905, "Parameter 4 out of range"},
        {(STATUS)0xBFFC0906, "Unexpected end of command"}, {(STATUS)0xBFFC0907, "Service mode needed"},
        {(STATUS)0xBFFC0908, "Not in service mode"}, {(STATUS)0xBFFC0909, "Adjustment calculation failed"},
        {(STATUS)0xBFFC090A, "Adjustment invalid"}, {(STATUS)0xBFFC090B, "Parameter parsing failed"},
        {(STATUS)0xBFFC090F, "Hardware abstraction layer error"}, {(STATUS)0xBFFC0910, "Hardware abstraction layer busy"},
        {(STATUS)0xBFFC0911, "Hardware abstraction layer timeout"}, {(STATUS)0xBFFC0912, "String conversion failed"},
        {(STATUS)0xBFFC0913, "USB communication failed"}, {(STATUS)0xBFFC0914, "Authentication needed"},
        {(STATUS)0xBFFC0915, "Authentication failed"}, {(STATUS)0xBFFC0916, "Date and time not set"},
        {(STATUS)0xBFFC0917, "Real time OS error"}, {(STATUS)0xBFFC091E, "Temperature measurement invalid"},
        {(STATUS)0xBFFC091F, "Temperature measurement hard fault"}, {(STATUS)0xBFFC0920, "ADC hard fault"},
        {(STATUS)0xBFFC0921, "Cold junction hard fault"}, {(STATUS)0xBFFC0922, "Cold junction soft fault"},
        {(STATUS)0xBFFC0923, "Temperature outside limit"}, {(STATUS)0xBFFC0924, "ADC soft fault"},
        {(STATUS)0xBFFC0928, "NVM boot error"}, {(STATUS)0xBFFC0929, "NVM uninitialized"},
        {(STATUS)0xBFFC092A, "NVM checksum error"}, {(STATUS)0xBFFC0932, "DAC out of range"},
        {(STATUS)0xBFFC0933, "ADC out of range"}, {(STATUS)0xBFFC093C, "Buffer overflow"},
        {(STATUS)0xBFFC093D, "Buffer underflow"}, {(STATUS)0xBFFC093E, "Command buffer overflow"},
        {(STATUS)0xBFFC0941, "Temperature measurement not in idle state"}, {(STATUS)0xBFFC0946, "Flash corrupt"},
        {(STATUS)0xBFFC0947, "Flash full"}, {(STATUS)0xBFFC0948, "Orphaned data set"},
        {(STATUS)0xBFFC0949, "Data sets still open"}, {(STATUS)0xBFFC094A, "Uninitialized data set"},
        {(STATUS)0xBFFC094B, "No data set"}, {(STATUS)0xBFFC094C, "Missing data set"},
        {(STATUS)0xBFFC094D, "Flash sector full"}, {(STATUS)0xBFFC094E, "Too many data sets"},
        {(STATUS)0xBFFC0950, "Value out of range"}, {(STATUS)0xBFFC095A, "Adjustment error"},
        {(STATUS)0xBFFC0964, "Setup error"}, {(STATUS)0xBFFC096F, "LED timeout"}, {(STATUS)0xBFFC0970, "No LED connected"},
        {(STATUS)0x3FFC0901, "Warning: overflow"}, {(STATUS)0x3FFC0902, "Warning: underrun"},
        {(STATUS)0x3FFC0903, "Warning: value is not a number"},
        {VI_ERROR_INV_OBJECT, "Invalid session handle"}, {VI_ERROR_RSRC_NFOUND, "Resource not found"},
    };
    (void)h;
    for (size_t i = 0; i < sizeof texts / sizeof texts[0]; i++)
        if (texts[i].code == code) { copy_str(msg, texts[i].text, 512); return OK; }
    snprintf(msg, 512, "Unknown status code 0x%08X", (unsigned)code);
    return OK;
}

/* ---------------------------------------------------------------- common settings */

STATUS TLUP_setTempUnit(HANDLE h, uint16_t unit) { BEGIN(-1) if (unit > 2) st = ERR_PARAM1; else d->unit = unit; END }
STATUS TLUP_getTempUnit(HANDLE h, uint16_t *unit) { BEGIN(-1) *unit = d->unit; END }
STATUS TLUP_setLineFreqReject(HANDLE h, uint16_t v) { BEGIN(-1) if (v > 2) st = ERR_PARAM1; else d->line_freq = v; END }
STATUS TLUP_getLineFreqReject(HANDLE h, uint16_t *v) { BEGIN(-1) *v = d->line_freq; END }

STATUS TLUP_setTimeAndDate(HANDLE h, uint16_t y, uint16_t mo, uint16_t da, uint16_t hh, uint16_t mi, uint16_t ss)
{
    BEGIN(-1)
    struct tm tm = {0};
    tm.tm_year = y - 1900; tm.tm_mon = mo - 1; tm.tm_mday = da; tm.tm_hour = hh; tm.tm_min = mi; tm.tm_sec = ss;
    if (mo < 1 || mo > 12 || da < 1 || da > 31 || hh > 23 || mi > 59 || ss > 59) st = ERR_PARAM1;
    else { d->clock_offset = (double)timegm(&tm) - now_s(); d->clock_set = 1; }
    END
}

static void split_time(double t, uint16_t *y, uint16_t *mo, uint16_t *da, uint16_t *hh, uint16_t *mi, uint16_t *ss)
{
    time_t s = (time_t)t; struct tm tm; gmtime_r(&s, &tm);
    *y = tm.tm_year + 1900; *mo = tm.tm_mon + 1; *da = tm.tm_mday; *hh = tm.tm_hour; *mi = tm.tm_min; *ss = tm.tm_sec;
}

STATUS TLUP_getTimeAndDate(HANDLE h, uint16_t *y, uint16_t *mo, uint16_t *da, uint16_t *hh, uint16_t *mi, uint16_t *ss)
{ BEGIN(-1) split_time(device_time(d), y, mo, da, hh, mi, ss); END }

STATUS TLUP_measDeviceTemperature(HANDLE h, double *v) { BEGIN(-1) *v = 35.0; END }
STATUS TLUP_measSupplyVoltage(HANDLE h, double *v) { BEGIN(-1) *v = 5000.0; END }

/* ---------------------------------------------------------------- LED */

STATUS TLUP_getLedInfo(HANDLE h, char *name, char *serial, double *limit, double *forward, double *wavelength)
{ BEGIN(LED) copy_str(name, "Simulated LED", 256); copy_str(serial, "L0001", 256); *limit = R_LED.max; *forward = 3.2; *wavelength = 530; END }
STATUS TLUP_switchLedOutput(HANDLE h, uint16_t on) { BEGIN(LED) d->led_out = on != 0; END }
STATUS TLUP_getLedOutputState(HANDLE h, uint16_t *on) { BEGIN(LED) *on = d->led_out; END }
STATUS TLUP_measureLedCurrent(HANDLE h, double *v)
{ BEGIN(LED) *v = d->led_out ? fmin(d->led_set, d->led_limit) / 1000.0 : 0; END }
STATUS TLUP_measureLedVoltage(HANDLE h, double *v) { BEGIN(LED) *v = d->led_out ? 3.2 : 0; END }
STATUS TLUP_measurePotiValue(HANDLE h, double *v) { BEGIN(LED) *v = 0.5; END }
STATUS TLUP_setLedCurrentLimitUser(HANDLE h, double v) { BEGIN(LED) st = set_checked(v, R_LED, &d->led_limit); END }
STATUS TLUP_getLedCurrentLimitUser(HANDLE h, int16_t a, double *v) { BEGIN(LED) st = attr_value(a, d->led_limit, R_LED, v); END }
STATUS TLUP_setLedCurrentSetpointStartup(HANDLE h, double v) { BEGIN(LED) st = set_checked(v, R_LED, &d->led_startup); END }
STATUS TLUP_getLedCurrentSetpointStartup(HANDLE h, int16_t a, double *v) { BEGIN(LED) st = attr_value(a, d->led_startup, R_LED, v); END }
STATUS TLUP_setLedCurrentSetpoint(HANDLE h, double v) { BEGIN(LED) st = set_checked(v, R_LED, &d->led_set); END }
STATUS TLUP_getLedCurrentSetpoint(HANDLE h, int16_t a, double *v) { BEGIN(LED) st = attr_value(a, d->led_set, R_LED, v); END }
STATUS TLUP_setLedSwitchOnAtStartup(HANDLE h, int32_t v) { BEGIN(LED) d->led_on_start = v != 0; END }
STATUS TLUP_getLedSwitchOnAtStartup(HANDLE h, int32_t *v) { BEGIN(LED) *v = d->led_on_start; END }
STATUS TLUP_setLedSwitchOffAtDisconnect(HANDLE h, int32_t v) { BEGIN(LED) d->led_off_disc = v != 0; END }
STATUS TLUP_getLedSwitchOffAtDisconnect(HANDLE h, int32_t *v) { BEGIN(LED) *v = d->led_off_disc; END }
STATUS TLUP_setLedUseNonThorlabsLed(HANDLE h, int32_t v) { BEGIN(LED) d->led_non_thorlabs = v != 0; END }
STATUS TLUP_getLedUseNonThorlabsLed(HANDLE h, int32_t *v) { BEGIN(LED) *v = d->led_non_thorlabs; END }
STATUS TLUP_setLedCurrentSetpointSource(HANDLE h, uint16_t v) { BEGIN(LED) if (v > 2) st = ERR_PARAM1; else d->led_source = v; END }
STATUS TLUP_getLedCurrentSetpointSource(HANDLE h, uint16_t *v) { BEGIN(LED) *v = d->led_source; END }

/* ---------------------------------------------------------------- TEC */

STATUS TLUP_switchTecOutput(HANDLE h, uint16_t on) { BEGIN(TEC) d->tec_out = on != 0; END }
STATUS TLUP_getTecOutputState(HANDLE h, uint16_t *on) { BEGIN(TEC) *on = d->tec_out; END }
STATUS TLUP_measTecTemperature(HANDLE h, double *v) { BEGIN(TEC) advance_tec(d); *v = to_unit(d, d->tec_temp); END }
STATUS TLUP_measTecCurrent(HANDLE h, double *v) { BEGIN(TEC) advance_tec(d); *v = tec_current(d); END }
STATUS TLUP_measTecVoltage(HANDLE h, double *v)
{ BEGIN(TEC) advance_tec(d); *v = fmax(-d->volt_lim, fmin(d->volt_lim, tec_current(d) * 2.0)); END }
STATUS TLUP_getTecCurrent(HANDLE h, int16_t a, double *v) { BEGIN(TEC) advance_tec(d); st = attr_value(a, tec_current(d), (range_t){-R_CURR.max, R_CURR.max, 0}, v); END }
STATUS TLUP_getTecVoltage(HANDLE h, int16_t a, double *v) { BEGIN(TEC) advance_tec(d); st = attr_value(a, tec_current(d) * 2.0, (range_t){-R_VOLT.max, R_VOLT.max, 0}, v); END }
STATUS TLUP_setTecCurrLimit(HANDLE h, double v) { BEGIN(TEC) st = set_checked(v, R_CURR, &d->curr_lim); END }
STATUS TLUP_getTecCurrLimit(HANDLE h, int16_t a, double *v) { BEGIN(TEC) st = attr_value(a, d->curr_lim, R_CURR, v); END }
STATUS TLUP_setTecVoltLimit(HANDLE h, double v) { BEGIN(TEC) st = set_checked(v, R_VOLT, &d->volt_lim); END }
STATUS TLUP_getTecVoltLimit(HANDLE h, int16_t a, double *v) { BEGIN(TEC) st = attr_value(a, d->volt_lim, R_VOLT, v); END }

STATUS TLUP_setTecTempSetpoint(HANDLE h, double v)
{ BEGIN(TEC) advance_tec(d); st = set_checked(from_unit(d, v), R_TEC_TEMP, &d->tec_set); END }
STATUS TLUP_getTecTempSetpoint(HANDLE h, int16_t a, double *v)
{ BEGIN(TEC) double c; if ((st = attr_value(a, d->tec_set, R_TEC_TEMP, &c)) == OK) *v = to_unit(d, c); END }
STATUS TLUP_setTecTempProtWindow(HANDLE h, double v) { BEGIN(TEC) st = set_checked(delta_from_unit(d, v), R_WINDOW, &d->window); END }
STATUS TLUP_getTecTempProtWindow(HANDLE h, int16_t a, double *v)
{ BEGIN(TEC) double k; if ((st = attr_value(a, d->window, R_WINDOW, &k)) == OK) *v = delta_to_unit(d, k); END }
STATUS TLUP_setTecTempProtDelay(HANDLE h, double v) { BEGIN(TEC) st = set_checked(v, R_DELAY, &d->delay); END }
STATUS TLUP_getTecTempProtDelay(HANDLE h, int16_t a, double *v) { BEGIN(TEC) st = attr_value(a, d->delay, R_DELAY, v); END }

STATUS TLUP_setTecPidParams(HANDLE h, double p, double i, double dd, double period)
{
    BEGIN(TEC)
    double in[4] = {p, i, dd, period}, tmp;
    for (int k = 0; k < 4 && st == OK; k++) if (set_checked(in[k], k < 3 ? R_SHARE : R_PERIOD, &tmp) != OK) st = ERR_PARAM1 + k;
    if (st == OK) memcpy(d->pid, in, sizeof in);
    END
}
STATUS TLUP_getTecPidParams(HANDLE h, int16_t a, double *p, double *i, double *dd, double *period)
{
    BEGIN(TEC)
    double *out[4] = {p, i, dd, period};
    for (int k = 0; k < 4 && st == OK; k++) st = attr_value(a, d->pid[k], k < 3 ? R_SHARE : R_PERIOD, out[k]);
    END
}
STATUS TLUP_setTecCritGainAndOscillationPeriod(HANDLE h, double gain, double period)
{
    BEGIN(TEC) double t;
    if (set_checked(gain, R_GAIN, &t) != OK) st = ERR_PARAM1;
    else if (set_checked(period, R_TCRIT, &t) != OK) st = ERR_PARAM2;
    else { d->gain = gain; d->tcrit = period; }
    END
}
STATUS TLUP_getTecCritGainAndOscillationPeriod(HANDLE h, int16_t a, double *gain, double *period)
{ BEGIN(TEC) if ((st = attr_value(a, d->gain, R_GAIN, gain)) == OK) st = attr_value(a, d->tcrit, R_TCRIT, period); END }
STATUS TLUP_setTecPolarity(HANDLE h, int32_t v) { BEGIN(TEC) advance_tec(d); d->polarity = v != 0; END }
STATUS TLUP_getTecPolarity(HANDLE h, int32_t *v) { BEGIN(TEC) *v = d->polarity; END }
STATUS TLUP_setTecSafetyMask(HANDLE h, uint32_t v) { BEGIN(TEC) if (v > 7) st = ERR_PARAM1; else d->safety_mask = v; END }
STATUS TLUP_getTecSafetyMask(HANDLE h, int16_t a, uint32_t *v)
{ BEGIN(TEC) if (a < 0 || a > 3) st = ERR_PARAM1; else *v = a == MINIMA ? 0 : a == SETPOINT ? d->safety_mask : 7; END }
STATUS TLUP_clearTecError(HANDLE h) { BEGIN(TEC) END }

/* ---------------------------------------------------------------- temperature logger */

#define IDLE_ONLY if (logging(d)) st = ERR_NOT_IDLE; else

STATUS TLUP_setTempMeasurementState(HANDLE h, uint16_t state)
{
    BEGIN(TEMP)
    if (state > 2) st = ERR_PARAM1;
    else if (state == 2 && !logging(d)) {
        if (!d->clock_set) st = ERR_DATETIME_UNSET;
        else if (d->nsets == MAX_SETS) st = (STATUS)0xBFFC094E;
        else {
            dataset_t *s = &d->sets[d->nsets++];
            memset(s, 0, sizeof *s);
            copy_str(s->name, d->next_name, sizeof s->name);
            s->start = floor(device_time(d)); s->interval_ms = d->next_interval; s->sens_config = d->sens_config;
            memcpy(s->chans, d->chans, CHANNELS); memcpy(s->offsets, d->offsets, sizeof s->offsets);
            s->running = 1; d->selected = d->nsets - 1; d->meas_state = 2;
        }
    } else if (state != 2 && logging(d)) {
        dataset_t *s = &d->sets[d->nsets - 1];
        s->columns = columns(s, d); s->running = 0; d->meas_state = state;
    } else d->meas_state = state;
    END
}
STATUS TLUP_getTempMeasurementState(HANDLE h, uint16_t *state) { BEGIN(TEMP) *state = d->meas_state; END }

STATUS TLUP_setTempSensConfig(HANDLE h, uint16_t v)
{
    BEGIN(TEMP) IDLE_ONLY if (v > 2) st = ERR_PARAM1;
    else { d->sens_config = v; if (v == 2) for (int i = 0; i < CHANNELS; i++) if (d->chans[i] > 4) d->chans[i] = NONE; }
    END
}
STATUS TLUP_getTempSensConfig(HANDLE h, uint16_t *v) { BEGIN(TEMP) *v = d->sens_config; END }

/* 1/T = A + B ln R + C ln^2 R + D ln^3 R + E ln^4 R + F ln^5 R with T in Kelvin and R in Ohm. */
static double shh_temperature_k(const double *p, double r)
{
    double l = log(r), inv = 0, pw = 1;
    for (int k = 0; k < 6; k++) { inv += p[k] * pw; pw *= l; }
    return 1 / inv;
}

STATUS TLUP_getSteinhartHartParameterFromExponentialParameterConvertion(HANDLE h, double t0, double r0, double beta,
    double *a, double *b, double *c, double *dd, double *e, double *f)
{
    BEGIN(TEMP)
    if (!(t0 > 0)) st = ERR_PARAM1; else if (!(r0 > 0)) st = ERR_PARAM2; else if (!(beta > 0)) st = (STATUS)0xBFFC0904;
    else { *a = 1 / t0 - log(r0) / beta; *b = 1 / beta; *c = *dd = *e = *f = 0; }
    END
}

STATUS TLUP_getTemperatureRangesFromSteinhartHartParameters(HANDLE h, double a, double b, double c, double dd, double e,
    double f, double *mins, double *maxs)
{
    /* For each of the first seven excitation current ranges, the resistance window that the ADC can
       measure (0.05 V .. 2 V) gives a temperature window through the Steinhart-Hart equation. */
    static const double amps[7] = {250e-9, 500e-9, 1e-6, 5e-6, 10e-6, 25e-6, 50e-6};
    BEGIN(TEMP)
    double p[6] = {a, b, c, dd, e, f};
    for (int i = 0; i < 7; i++) {
        double t1 = shh_temperature_k(p, 0.05 / amps[i]), t2 = shh_temperature_k(p, 2.0 / amps[i]);
        mins[i] = to_unit(d, fmin(t1, t2) - 273.15); maxs[i] = to_unit(d, fmax(t1, t2) - 273.15);
    }
    END
}

/* Every channel keeps a configuration of each sensor kind; with RTD sensors only channels 1 to 4 measure. */
static int bad_channel(uint16_t ch) { return ch < 1 || ch > CHANNELS; }
static int bad_measured_channel(const instr_t *d, uint16_t ch) { return ch < 1 || ch > (d->sens_config == 2 ? 4 : CHANNELS); }

STATUS TLUP_setThermSensConfig(HANDLE h, uint16_t ch, uint16_t range, double a, double b, double c, double dd, double e, double f)
{
    BEGIN(TEMP) IDLE_ONLY if (bad_channel(ch)) st = ERR_PARAM1; else if (range > 8) st = ERR_PARAM2;
    else { double p[6] = {a, b, c, dd, e, f}; memcpy(d->therm[ch - 1], p, sizeof p); d->therm_range[ch - 1] = range; }
    END
}
STATUS TLUP_getThermSensConfig(HANDLE h, uint16_t ch, uint16_t *range, double *a, double *b, double *c, double *dd, double *e, double *f)
{
    BEGIN(TEMP) if (bad_channel(ch)) st = ERR_PARAM1;
    else { double *p = d->therm[ch - 1]; *range = d->therm_range[ch - 1]; *a = p[0]; *b = p[1]; *c = p[2]; *dd = p[3]; *e = p[4]; *f = p[5]; }
    END
}
STATUS TLUP_setRtdSensConfig(HANDLE h, uint16_t ch, uint16_t type, uint16_t curve)
{
    BEGIN(TEMP) IDLE_ONLY if (bad_channel(ch)) st = ERR_PARAM1; else if (type < 1 || type > 4) st = ERR_PARAM2;
    else if (curve < 1 || curve > 4) st = (STATUS)0xBFFC0904; else { d->rtd_type[ch - 1] = type; d->rtd_curve[ch - 1] = curve; }
    END
}
STATUS TLUP_getRtdSensConfig(HANDLE h, uint16_t ch, uint16_t *type, uint16_t *curve)
{ BEGIN(TEMP) if (bad_channel(ch)) st = ERR_PARAM1; else { *type = d->rtd_type[ch - 1]; *curve = d->rtd_curve[ch - 1]; } END }
STATUS TLUP_setTcSensConfig(HANDLE h, uint16_t ch, uint16_t type)
{ BEGIN(TEMP) IDLE_ONLY if (bad_channel(ch)) st = ERR_PARAM1; else if (type < 1 || type > 8) st = ERR_PARAM2; else d->tc_type[ch - 1] = type; END }
STATUS TLUP_getTcSensConfig(HANDLE h, uint16_t ch, uint16_t *type)
{ BEGIN(TEMP) if (bad_channel(ch)) st = ERR_PARAM1; else *type = d->tc_type[ch - 1]; END }

STATUS TLUP_setMeasChanList(HANDLE h, uint8_t *list)
{
    BEGIN(TEMP) IDLE_ONLY {
        uint8_t sorted[CHANNELS]; int seen = 0, n = 0;
        for (int i = 0; i < CHANNELS && st == OK; i++) {
            if (list[i] == NONE) continue;
            if (bad_measured_channel(d, list[i]) || (seen & (1 << list[i]))) st = ERR_PARAM1;
            seen |= 1 << list[i];
        }
        for (int c = 1; c <= CHANNELS; c++) if (seen & (1 << c)) sorted[n++] = (uint8_t)c;
        while (n < CHANNELS) sorted[n++] = NONE;
        if (st == OK) memcpy(d->chans, sorted, CHANNELS);
    }
    END
}
STATUS TLUP_getMeasChanList(HANDLE h, uint8_t *list) { BEGIN(TEMP) memcpy(list, d->chans, CHANNELS); END }

STATUS TLUP_calcTempOffsets(HANDLE h, double setpoint, double *measured, double *offsets)
{ BEGIN(TEMP) for (int i = 0; i < CHANNELS; i++) offsets[i] = setpoint - measured[i] + delta_to_unit(d, d->offsets[i]); END }
STATUS TLUP_setTempOffsets(HANDLE h, double *offsets)
{
    BEGIN(TEMP) IDLE_ONLY {
        for (int i = 0; i < CHANNELS; i++) if (fabs(delta_from_unit(d, offsets[i])) > 10) st = ERR_RANGE;
        if (st == OK) for (int i = 0; i < CHANNELS; i++) d->offsets[i] = delta_from_unit(d, offsets[i]);
    }
    END
}
STATUS TLUP_getTempOffsets(HANDLE h, double *offsets) { BEGIN(TEMP) for (int i = 0; i < CHANNELS; i++) offsets[i] = delta_to_unit(d, d->offsets[i]); END }

/* A new sample is taken every 100 ms; a reading is "new" when a sample was taken since the last one. */
static int take_tick(long *last) { long tick = (long)(now_s() * 10); int is_new = tick > *last; *last = tick; return is_new; }

STATUS TLUP_measTempTemperature(HANDLE h, uint8_t ch, double *t, int32_t *is_new)
{
    BEGIN(TEMP)
    if (ch < 1 || ch > CHANNELS) st = ERR_PARAM1;
    else if (d->meas_state == 0) st = ERR_MEAS_INVAL;
    else { *is_new = take_tick(&d->last_tick_single[ch - 1]); *t = to_unit(d, channel_c(d, ch - 1, device_time(d), d->offsets)); }
    END
}

/* Fills one value per measured channel, in channel-list order. */
STATUS TLUP_measTempTemperatureAll(HANDLE h, double *temps, int32_t *is_new)
{
    BEGIN(TEMP)
    if (d->meas_state == 0) st = ERR_MEAS_INVAL;
    else {
        double t = device_time(d);
        *is_new = take_tick(&d->last_tick_all);
        for (int i = 0, n = chan_count(d->chans); i < n; i++) temps[i] = to_unit(d, channel_c(d, d->chans[i] - 1, t, d->offsets));
    }
    END
}

/* ---------------------------------------------------------------- data sets */

#define SELECTED if (d->nsets == 0) st = ERR_NO_DATASET; else { dataset_t *s = &d->sets[d->selected];
#define SELECTED_END } END

STATUS TLUP_getNumDataSets(HANDLE h, uint16_t *n) { BEGIN(TEMP) *n = (uint16_t)d->nsets; END }
STATUS TLUP_deleteDataSet(HANDLE h, uint16_t which)
{
    BEGIN(TEMP) IDLE_ONLY if (which > 1) st = ERR_PARAM1; else if (d->nsets == 0) st = ERR_NO_DATASET;
    else { d->nsets = which == 1 ? 0 : d->nsets - 1; d->selected = d->nsets ? d->nsets - 1 : 0; }
    END
}
STATUS TLUP_selectCurrDataSet(HANDLE h, uint16_t n) { BEGIN(TEMP) if (n >= d->nsets) st = ERR_PARAM1; else d->selected = n; END }
STATUS TLUP_selectedCurrDataSet(HANDLE h, uint16_t *n) { BEGIN(TEMP) SELECTED (void)s; *n = (uint16_t)d->selected; SELECTED_END }
STATUS TLUP_getRunStateCurrDataSet(HANDLE h, uint16_t *v) { BEGIN(TEMP) SELECTED *v = (uint16_t)s->running; SELECTED_END }
STATUS TLUP_getNameCurrDataSet(HANDLE h, char *name) { BEGIN(TEMP) SELECTED copy_str(name, s->name, 81); SELECTED_END }
STATUS TLUP_getStartTimeCurrDataSet(HANDLE h, uint16_t *y, uint16_t *mo, uint16_t *da, uint16_t *hh, uint16_t *mi, uint16_t *ss)
{ BEGIN(TEMP) SELECTED split_time(s->start, y, mo, da, hh, mi, ss); SELECTED_END }
STATUS TLUP_getRowCountCurrDataSet(HANDLE h, uint16_t *rows) { BEGIN(TEMP) SELECTED *rows = (uint16_t)chan_count(s->chans); SELECTED_END }
STATUS TLUP_getColumnCountCurrDataSet(HANDLE h, uint32_t *cols) { BEGIN(TEMP) SELECTED *cols = columns(s, d); SELECTED_END }
STATUS TLUP_getTimeDistCurrDataSet(HANDLE h, uint32_t *ms) { BEGIN(TEMP) SELECTED *ms = s->interval_ms; SELECTED_END }
STATUS TLUP_getSensConfigCurrDataSet(HANDLE h, uint16_t *v) { BEGIN(TEMP) SELECTED *v = s->sens_config; SELECTED_END }
STATUS TLUP_getMeasChanListCurrDataSet(HANDLE h, uint8_t *list) { BEGIN(TEMP) SELECTED memcpy(list, s->chans, CHANNELS); SELECTED_END }

static double logged_value(const instr_t *d, const dataset_t *s, int32_t column, int row)
{ return to_unit(d, channel_c(d, s->chans[row] - 1, s->start + (column - 1) * s->interval_ms / 1000.0, s->offsets)); }

STATUS TLUP_getSingleValCurrDataSet(HANDLE h, int32_t column, uint8_t row, double *v)
{
    BEGIN(TEMP) SELECTED
    if (column < 1 || (uint32_t)column > columns(s, d)) st = ERR_PARAM1;
    else if (row >= chan_count(s->chans)) st = ERR_PARAM2;
    else *v = logged_value(d, s, column, row);
    SELECTED_END
}
STATUS TLUP_getAllValCurrDataSet(HANDLE h, int32_t column, double *values)
{
    BEGIN(TEMP) SELECTED
    if (column < 1 || (uint32_t)column > columns(s, d)) st = ERR_PARAM1;
    else for (int r = 0, n = chan_count(s->chans); r < n; r++) values[r] = logged_value(d, s, column, r);
    SELECTED_END
}
STATUS TLUP_setNameNextDataSet(HANDLE h, const char *name)
{ BEGIN(TEMP) if (!name || strlen(name) > 80) st = ERR_PARAM1; else copy_str(d->next_name, name, sizeof d->next_name); END }
STATUS TLUP_getNameNextDataSet(HANDLE h, char *name) { BEGIN(TEMP) copy_str(name, d->next_name, 81); END }
STATUS TLUP_setTimeDistNextDataSet(HANDLE h, uint32_t ms)
{ BEGIN(TEMP) if (ms < R_INTERVAL.min || ms > R_INTERVAL.max) st = ERR_PARAM1; else d->next_interval = ms; END }
STATUS TLUP_getTimeDistNextDataSet(HANDLE h, int16_t a, uint32_t *ms)
{ BEGIN(TEMP) double v; if ((st = attr_value(a, d->next_interval, R_INTERVAL, &v)) == OK) *ms = (uint32_t)v; END }
