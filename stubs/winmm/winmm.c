/*
 * Stand-in for Windows' winmm.dll, which FrameOutput calls for timeBeginPeriod and timeEndPeriod.
 * Linux timers already have 1 ms resolution, so there is nothing to change: both return 0
 * (TIMERR_NOERROR). Built by src/DofHelper.csproj into libwinmm.so beside DofHelper.exe.
 */
unsigned timeBeginPeriod(unsigned period) { (void)period; return 0; }
unsigned timeEndPeriod(unsigned period) { (void)period; return 0; }
