/*
 * Samplerate.c - the app's own native upsampler (libSamplerate.so).
 *
 * Bound from C# by the Samplerate class. Converts 16-bit mono audio recorded
 * at 8000 Hz to another rate (e.g. 44100 Hz for export) by linear
 * interpolation between neighbouring source samples.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libSamplerate.so Samplerate.c -lm
 */
#define EXPORT __attribute__((visibility("default")))

#define SRC_RATE 8000

/* Writes exactly nSrcSamples * nSampleRate / 8000 samples (rounded down,
   computed in 64 bits) to sDst, which must be at least that long. Output
   sample j sits at source position j * 8000 / nSampleRate; past the last
   source sample the last value is held. */
EXPORT void Upsample8KTo(const short *sSrc, int nSrcSamples, short *sDst, int nSampleRate)
{
    if (!sSrc || !sDst || nSrcSamples <= 0 || nSampleRate <= 0)
        return;

    long long nDst = (long long)nSrcSamples * nSampleRate / SRC_RATE;
    for (long long j = 0; j < nDst; j++) {
        long long num = j * SRC_RATE;                 /* position * nSampleRate */
        long long i = num / nSampleRate, rem = num % nSampleRate;
        long long a = sSrc[i], b = (i + 1 < nSrcSamples) ? sSrc[i + 1] : a;
        /* a + (b - a) * rem / rate, rounded to nearest */
        long long t = a * nSampleRate + (b - a) * rem;
        long long q = (t >= 0 ? t + nSampleRate / 2 : t - nSampleRate / 2) / nSampleRate;
        sDst[j] = (short)q;
    }
}
