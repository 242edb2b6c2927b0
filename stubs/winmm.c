/* Stand-in for Winmm.dll's timeBeginPeriod on Linux, where sleeps already keep to the millisecond. */
unsigned int timeBeginPeriod(unsigned int period)
{
    return 0; /* TIMERR_NOERROR */
}
