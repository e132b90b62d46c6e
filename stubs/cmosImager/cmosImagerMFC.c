/*
 * Stand-in for cmosImagerMFC.dll, the driver of the CMOS camera that CMos.cs calls.
 * It has the functions CMos declares and no sensor: once opened, it renders a slowly
 * drifting star field with a little noise each time an exposure has elapsed, as 24-bit BGR
 * frames with rows bottom-up, as bright as the exposure, gain, offset and binning make it.
 * It shows no dialogs.
 */
#include <stdint.h>
#include <string.h>
#include <math.h>
#include <time.h>

enum CONTROLS {Offset = 0, Gain, Binning, ROI, Exposure, ControlDialog, ResolutionDialog, NCONTROLS};

#define SENSOR_W 640
#define SENSOR_H 480
#define NSTARS 12

static const int minVal[NCONTROLS] = {0, 0, 1, 0, 1, 0, 0};
static const int maxVal[NCONTROLS] = {255, 63, 2, 1, 10000, 0, 0};
static const int defVal[NCONTROLS] = {8, 16, 1, 0, 100, 0, 0};
static int val[NCONTROLS];
static char autoExp;

static int opened;
static double t0, frameStart;
static int haveFrame;
static unsigned int frameW, frameH;
static unsigned int seed = 1;
static float acc[SENSOR_W * SENSOR_H];
static unsigned char frame[SENSOR_W * SENSOR_H * 3];
static double starX[NSTARS], starY[NSTARS], starPeak[NSTARS];

static double now(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec + ts.tv_nsec / 1e9;
}

static unsigned int next(void)
{
	seed = seed * 1103515245u + 12345u;
	return (seed >> 16) & 0x7fff;
}

unsigned int GetApiVersion(void) { return 1; }
unsigned int GetApiRevision(void) { return 0; }

static int copyString(const char *s, char *buffer, unsigned int bufLeng, unsigned int *copied)
{
	unsigned int n = strlen(s);
	if (bufLeng == 0)
		return 0;
	if (n > bufLeng - 1)
		n = bufLeng - 1;
	memcpy(buffer, s, n);
	buffer[n] = 0;
	*copied = n;
	return 1;
}

int GetApiDate(char *buffer, unsigned int bufLeng, unsigned int *copied)
{
	return copyString(__DATE__, buffer, bufLeng, copied);
}

int GetApiDescription(char *buffer, unsigned int bufLeng, unsigned int *copied)
{
	return copyString("CMOS imager stand-in, simulated star field", buffer, bufLeng, copied);
}

/* Opens the camera with its controls at their defaults; the sky is the same at every open. */
unsigned int InitImagerDirect(void)
{
	int i;
	memcpy(val, defVal, sizeof(val));
	autoExp = 0;
	seed = 1;
	for (i = 0; i < NSTARS; i++) {
		starX[i] = next() % SENSOR_W;
		starY[i] = next() % SENSOR_H;
		starPeak[i] = 5 + next() % 56;
	}
	t0 = now();
	haveFrame = 0;
	opened = 1;
	return 1;
}

void ShutdownImager(void)
{
	opened = 0;
}

/*
 * Signal in counts of a 100 ms exposure at gain factor 1: a faint sky and gaussian stars
 * drifting half a pixel a second across the sensor, summed over binned pixels.
 */
static void render(double t)
{
	int bin = val[Binning], x0 = 0, y0 = 0, x, y, i;
	unsigned int w = SENSOR_W / bin, h = SENSOR_H / bin;
	double scale = val[Exposure] / 100.0 * (1 + val[Gain] / 16.0) * bin * bin, peak = 0;
	if (val[ROI]) {
		x0 = w / 4;
		y0 = h / 4;
		w /= 2;
		h /= 2;
	}
	for (i = 0; i < (int)(w * h); i++)
		acc[i] = 2;
	for (i = 0; i < NSTARS; i++) {
		double sx = fmod(starX[i] + 0.5 * t, SENSOR_W) / bin - x0;
		double sy = fmod(starY[i] + 0.2 * t, SENSOR_H) / bin - y0;
		double s2 = 2 * (1.5 / bin) * (1.5 / bin);
		for (y = (int)sy - 6; y <= (int)sy + 6; y++)
			for (x = (int)sx - 6; x <= (int)sx + 6; x++)
				if (x >= 0 && y >= 0 && x < (int)w && y < (int)h)
					acc[y * w + x] += starPeak[i] * exp(-((x - sx) * (x - sx) + (y - sy) * (y - sy)) / s2);
	}
	for (y = 0; y < (int)h; y++)
		for (x = 0; x < (int)w; x++) {
			double v = acc[y * w + x] * scale;
			unsigned char *p = frame + ((h - 1 - y) * w + x) * 3;
			if (v > peak)
				peak = v;
			v += val[Offset] / 4 + (int)(next() % 5) - 2;
			p[0] = p[1] = p[2] = v < 0 ? 0 : v > 255 ? 255 : (unsigned char)v;
		}
	frameW = w;
	frameH = h;
	/* auto exposure brings the brightest pixel of the next frame near 200 */
	if (autoExp && peak > 0) {
		double e = val[Exposure] * 200 / peak;
		val[Exposure] = e < minVal[Exposure] ? minVal[Exposure] : e > maxVal[Exposure] ? maxVal[Exposure] : (int)e;
	}
}

/* Hands out the last finished frame, taking a new one when its exposure has elapsed. */
unsigned int GetImage(uint64_t *buffer, unsigned int *width, unsigned int *height, unsigned int *bpp)
{
	double t = now();
	if (!opened)
		return 0;
	if (!haveFrame || (t - frameStart) * 1000 >= val[Exposure]) {
		render(t - t0);
		frameStart = t;
		haveFrame = 1;
	}
	*buffer = (uint64_t)(uintptr_t)frame;
	*width = frameW;
	*height = frameH;
	*bpp = 24;
	return 1;
}

int GetImagerControl(unsigned int control, int *value, char *autoFlag)
{
	if (control >= NCONTROLS)
		return 0;
	*value = val[control];
	*autoFlag = control == Exposure ? autoExp : 0;
	return 1;
}

int SetImagerControl(unsigned int control, int value, char autoFlag)
{
	if (control >= NCONTROLS || value < minVal[control] || value > maxVal[control])
		return 0;
	val[control] = value;
	if (control == Exposure)
		autoExp = autoFlag != 0;
	return 1;
}

int GetImagerControlRange(unsigned int control, int *min, int *max)
{
	if (control >= NCONTROLS)
		return 0;
	*min = minVal[control];
	*max = maxVal[control];
	return 1;
}
