/* Stand-in for Msm7kClockLib.dll, the library that reads and sets the MSM7k
 * processor's clock registers. It keeps a simulated chip in the process:
 * performance levels 13..52, 19500 kHz per level, starting at level 13 with
 * frequency scaling enabled. Initialize and Deinitialize do not reset the chip. */

#define MIN_LEVEL 13
#define MAX_LEVEL 52
#define KHZ_PER_LEVEL 19500

static int initialized;
static unsigned int level = MIN_LEVEL;
static int scaling = 1;

int Initialize(void) { initialized = 1; return 1; }

int Deinitialize(void) { initialized = 0; return 1; }

unsigned int GetFrequency(void) { return initialized ? level * KHZ_PER_LEVEL : 0; }

int DisableFrequencyScaling(void)
{
	if (!initialized)
		return 0;
	scaling = 0;
	return 1;
}

int EnableFrequencyScaling(void)
{
	if (!initialized)
		return 0;
	scaling = 1;
	return 1;
}

int SetPerformanceLevel(unsigned int perfLevel)
{
	if (!initialized || scaling || perfLevel < MIN_LEVEL || perfLevel > MAX_LEVEL)
		return 0;
	level = perfLevel;
	return 1;
}

unsigned int GetCurrentPerformanceLevel(void) { return level; }

unsigned int GetMaxPerformanceLevel(void) { return MAX_LEVEL; }

unsigned int GetMinPerformanceLevel(void) { return MIN_LEVEL; }

int IsFrequencyScalingEnabled(void) { return scaling; }
