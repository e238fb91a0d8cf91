/*
 * SSHBProc.c - the app's own native heartbeat DSP (libSSHBProc.so).
 *
 * Bound from C# by BTSoundProc. Input is 16-bit mono audio at 8000 Hz, fed in
 * blocks of 128 samples (16 ms). Each block is band-pass filtered (a high-pass
 * and a low-pass biquad in series), handed back as floats (16-bit full scale
 * = 1.0 for heart sounds, 20.0 for the fainter fetal ones), and scanned for
 * heartbeats: a smoothed envelope of the filtered signal is compared with an
 * adaptive threshold between the tracked noise floor and the recent peak
 * level, with a refractory time after each beat. Rates come from the median
 * of the recent beat intervals.
 *
 * All state is static: the C# side uses one instance from one thread at a time.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libSSHBProc.so SSHBProc.c -lm
 */
#include <math.h>

#define PI        3.14159265358979323846
#define SQRT1_2   0.70710678118654752440

#define EXPORT __attribute__((visibility("default")))

#define FS          8000    /* sample rate, Hz */
#define BLOCK       128     /* samples per block (16 ms) */
#define MAX_BEATS   1024    /* ring of beat times kept for the rate look-ups */
#define MAX_IVS     8       /* intervals in the median */
#define WARMUP      8       /* blocks without detection after a filter reset (128 ms) */

/* Per-mode settings. Mode 0 = fetal, mode 1 = adult heart (the BTReset argument). */
typedef struct {
    double hp, lp;          /* band-pass corners, Hz */
    int    min_bpm;         /* longer intervals are pauses, not used for the rate */
    int    max_bpm;         /* refractory time = one interval at this rate */
    double out;             /* 16-bit full scale in the block handed back: AudioUtils
                               reads a fetal block 20x larger (noise band +-2, graph
                               x20) than a heart block (+-0.1, x100) */
} Mode;

static const Mode g_modes[2] = {
    /* Fetal heart sounds sit a little higher than the maternal ones, and the
       maternal rumble below 30 Hz is the main disturbance: 30-150 Hz.
       Fetal rates are ~110-160 BPM; accepted 100-220. */
    { 30.0, 150.0, 100, 220, 20.0 },
    /* Adult S1/S2 energy is mostly 20-200 Hz. Accepted 40-210 BPM. */
    { 20.0, 200.0,  40, 210,  1.0 },
};

typedef struct { double b0, b1, b2, a1, a2; } Coef;
typedef struct { double x1, x2, y1, y2; } Delay;

static int    g_mode = 1;
static Coef   g_hp, g_lp;
static Delay  g_dHB[2], g_dRaw[2];     /* delay lines: GetHB path, raw-audio path */

/* Input gains (x full scale). The data link delivers a levelled stream from the
   device, taken as is for adult sounds; a phone/line input is assumed weaker
   and gets x2. Fetal sounds are much fainter than adult ones: a further x2.
   The C# auto gain (mfLevelComp) corrects the rest. */
static float  g_gainHeart = 1.0f, g_gainFetal = 2.0f;

/* Detector state */
static double g_env;                   /* smoothed |filtered signal| */
static double g_floor, g_peak;         /* noise floor and decaying peak of g_env */
static int    g_armed;                 /* envelope fell back since the last beat */
static int    g_warm;                  /* warm-up blocks left */
static long long g_pos;                /* samples since BTReset */
static int    g_count;                 /* beats since BTReset */
static long long g_beat[MAX_BEATS];    /* sample position of beat k at [k % MAX_BEATS] */
static float  g_rms;                   /* getRMSPower value of the last block */

/* RBJ cookbook 2nd-order Butterworth (Q = 1/sqrt 2) high- or low-pass. */
static Coef design(double fc, int highpass)
{
    double w = 2.0 * PI * fc / FS, c = cos(w), alpha = sin(w) / (2.0 * SQRT1_2);
    double a0 = 1.0 + alpha, k = highpass ? (1.0 + c) / 2.0 : (1.0 - c) / 2.0;
    Coef f;
    f.b0 = k / a0;
    f.b1 = (highpass ? -2.0 * k : 2.0 * k) / a0;
    f.b2 = k / a0;
    f.a1 = -2.0 * c / a0;
    f.a2 = (1.0 - alpha) / a0;
    return f;
}

static double biquad(const Coef *f, Delay *d, double x)
{
    double y = f->b0 * x + f->b1 * d->x1 + f->b2 * d->x2 - f->a1 * d->y1 - f->a2 * d->y2;
    d->x2 = d->x1; d->x1 = x;
    d->y2 = d->y1; d->y1 = y;
    return y;
}

static double bandpass(Delay *d, double x)
{
    return biquad(&g_lp, &d[1], biquad(&g_hp, &d[0], x));
}

static float clampf(float v, float lo, float hi)
{
    return v < lo ? lo : (v > hi ? hi : v);
}

static short to_short(double v)
{
    return (short)lrint(clampf((float)v, -32768.0f, 32767.0f));
}

/* Rate (BPM) from the beats that lie before sample position 'limit'; 0 when
   there is no usable interval. The last 2*MAX_IVS intervals are looked at.
   If they strictly alternate short/long (S1-S2, S2-S1 both counted as beats,
   typical of adult heart sounds) they are summed in pairs to whole cycles.
   Intervals longer than the mode's lowest rate allows (pauses, lost contact)
   are dropped; the rate is 60 s over the median of the last MAX_IVS left. */
static float rate_before(long long limit)
{
    long long hi = (long long)FS * 60 / g_modes[g_mode].min_bpm;
    long long d[2 * MAX_IVS], iv[MAX_IVS];
    int k = g_count - 1, first = g_count > MAX_BEATS ? g_count - MAX_BEATS : 0;
    int n = 0, step = 1, cnt = 0;

    while (k >= first && g_beat[k % MAX_BEATS] >= limit)
        k--;
    for (; k > first && n < 2 * MAX_IVS; k--)            /* most recent first */
        d[n++] = g_beat[k % MAX_BEATS] - g_beat[(k - 1) % MAX_BEATS];

    if (n >= 4) {                                       /* short/long alternation? */
        long long mn[2] = { d[0], d[1] }, mx[2] = { d[0], d[1] };
        for (int i = 2; i < (n < 8 ? n & ~1 : 8); i++) {
            if (d[i] < mn[i & 1]) mn[i & 1] = d[i];
            if (d[i] > mx[i & 1]) mx[i & 1] = d[i];
        }
        if (mx[0] * 5 < mn[1] * 4 || mx[1] * 5 < mn[0] * 4)
            step = 2;
    }
    for (int i = 0; i + step <= n && cnt < MAX_IVS; i += step) {
        long long v = step == 2 ? d[i] + d[i + 1] : d[i];
        if (v <= hi) {
            int j = cnt++;                              /* insertion sort */
            while (j > 0 && iv[j - 1] > v) { iv[j] = iv[j - 1]; j--; }
            iv[j] = v;
        }
    }
    if (cnt == 0)
        return 0.0f;
    double med = (cnt & 1) ? (double)iv[cnt / 2] : 0.5 * (double)(iv[cnt / 2 - 1] + iv[cnt / 2]);
    return (float)(60.0 * FS / med);
}

/* ---- exported API ---------------------------------------------------- */

/* Clears the filter delay lines of both paths. Detection pauses for WARMUP
   blocks so the restart transient is not taken for a beat. */
EXPORT void InitBiquadOtherParam(void)
{
    for (int i = 0; i < 2; i++) {
        g_dHB[i] = (Delay){ 0, 0, 0, 0 };
        g_dRaw[i] = (Delay){ 0, 0, 0, 0 };
    }
    g_warm = WARMUP;
}

/* bBellMode: 0 = fetal, 1 = adult heart. nWindow is not used. Selects the
   band and rate range, and clears the filters and the beat detector. */
EXPORT void BTReset(int bBellMode, int nWindow)
{
    (void)nWindow;
    g_mode = bBellMode ? 1 : 0;
    g_hp = design(g_modes[g_mode].hp, 1);
    g_lp = design(g_modes[g_mode].lp, 0);
    InitBiquadOtherParam();
    g_env = 0.0;
    g_floor = -1.0;                     /* set from the first block */
    g_peak = 0.0;
    g_armed = 1;
    g_pos = 0;
    g_count = 0;
    g_rms = 0.0f;
}

EXPORT void SetInputGain(float fGainHeart, float fGainFetal)
{
    g_gainHeart = fGainHeart;
    g_gainFetal = fGainFetal;
}

/* See the comment at g_gainHeart for the choice of values. */
EXPORT void SetInputGainDefault(int bUseDataComm)
{
    if (bUseDataComm)
        SetInputGain(1.0f, 2.0f);
    else
        SetInputGain(2.0f, 4.0f);
}

/* Filters one 128-sample block into afValues (input gain applied, on the
   mode's output scale), runs the beat detector over it and returns the beat count
   since BTReset. The headset flag does not change the result. */
EXPORT int ApplyBiquadGetHB(const short *sBuf, float *afValues, int bHeadsetPluged)
{
    const long long refractory = FS * 60 / g_modes[g_mode].max_bpm;
    const double a = 1.0 / (0.020 * FS);          /* envelope smoothing, 20 ms */
    const double decay = 0.9945;                  /* peak half-life ~2 s (per block) */
    const double absmin = 10.0 / 32768.0;         /* no beats below ~10 counts */
    double gain = (g_mode ? g_gainHeart : g_gainFetal) / 32768.0;
    double sum = 0.0, bmax = 0.0, bmin = 1e30;
    int detect;
    (void)bHeadsetPluged;

    if (g_hp.b0 == 0.0)                           /* BTReset never called */
        BTReset(g_mode, 0);
    detect = (g_warm == 0 && g_floor >= 0.0);

    /* Threshold for this block from the levels of the previous ones: 40% of
       the way from the noise floor to the recent peak, and at least 3x the
       floor so that steady noise never counts as beats. */
    double thr = g_floor + 0.4 * (g_peak - g_floor);
    if (thr < 3.0 * g_floor) thr = 3.0 * g_floor;
    if (thr < absmin) thr = absmin;

    for (int i = 0; i < BLOCK; i++, g_pos++) {
        double y = bandpass(g_dHB, sBuf[i] * gain);
        afValues[i] = (float)(y * g_modes[g_mode].out);
        sum += y * y;
        g_env += a * (fabs(y) - g_env);
        if (g_env > bmax) bmax = g_env;
        if (g_env < bmin) bmin = g_env;
        if (!detect)
            continue;
        if (g_env < 0.6 * thr)
            g_armed = 1;
        if (g_armed && g_env > thr
            && (g_count == 0 || g_pos - g_beat[(g_count - 1) % MAX_BEATS] >= refractory)) {
            g_beat[g_count % MAX_BEATS] = g_pos;
            g_count++;
            g_armed = 0;
        }
    }

    /* Level tracking: the floor follows block minima down at once and up
       slowly (~3 s); the peak follows block maxima up at once and decays. */
    if (g_warm > 0) {
        g_warm--;
        g_floor = bmin;                           /* transient: no peak update */
    } else {
        if (g_floor < 0.0 || bmin < g_floor) g_floor = bmin;
        else g_floor += 0.005 * (bmin - g_floor);
        g_peak = bmax > g_peak * decay ? bmax : g_peak * decay;
    }

    /* RMS power on a log scale: log10(1 + RMS in 16-bit counts), i.e. dB/20.
       Silence is 0, RMS 100 counts is 2.0, RMS 6300 counts is 3.8, full-scale
       sine ~4.4. */
    g_rms = (float)log10(1.0 + sqrt(sum / BLOCK) * 32768.0);
    return g_count;
}

/* Headset output: back to 16-bit from the mode's output scale, clipped to the
   short range. */
EXPORT void ApplyBiquadPost(const float *afValues, short *sOutput)
{
    for (int i = 0; i < BLOCK; i++)
        sOutput[i] = to_short(afValues[i] * 32768.0 / g_modes[g_mode].out);
}

/* The same band-pass over cSamples raw samples, at unity gain and with its own
   delay lines. sInput and sOutput may be the same array. */
EXPORT void ApplyBiquadRawAudioMode(const short *sInput, short *sOutput, int cSamples)
{
    if (g_hp.b0 == 0.0)
        BTReset(g_mode, 0);
    for (int i = 0; i < cSamples; i++)
        sOutput[i] = to_short(bandpass(g_dRaw, sInput[i]));
}

/* Level of the last block, see ApplyBiquadGetHB. */
EXPORT float getRMSPower(void)
{
    return g_rms;
}

/* nKind 0 = adult heart rate, 1 = fetal rate, in BPM. Each is reported only in
   its own mode (BTReset 1 resp. 0); 0 before two beats. */
EXPORT float getHR(int nKind)
{
    if ((nKind == 0) != (g_mode == 1))
        return 0.0f;
    return rate_before(g_pos);
}

/* Rate in whole BPM at a time of the recording: from the beats detected up to
   the end of the 16 ms block that contains nCurrTimeInMs (ms since BTReset). */
EXPORT int getBeatMin(int nCurrTimeInMs)
{
    long long block = nCurrTimeInMs < 0 ? 0 : nCurrTimeInMs / 16;
    return (int)(rate_before((block + 1) * BLOCK) + 0.5f);
}

/* Block index (since BTReset, 0-based) of the latest beat; -1 before any. */
EXPORT int getLatestHBPoint(void)
{
    return g_count ? (int)(g_beat[(g_count - 1) % MAX_BEATS] / BLOCK) : -1;
}
