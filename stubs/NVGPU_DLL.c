/* Stand-in for NVGPU_DLL.dll, the GPU driver library that nbc calls through DllImport.
 * Not the driver: it holds only the calls nbc makes and prints each command it takes as one
 * line on standard output ("Lock_Frequency 1 1250"). The number of GPUs is the setting
 * NVGPU_GPUS (1 when unset); with 0, InitGPU_API answers -6, no device found.
 * Built by the tests: gcc -shared -fPIC -o stubs/libNVGPU_DLL.so stubs/NVGPU_DLL.c */
#include <stdio.h>
#include <stdlib.h>

static int gpu_count(void)
{
    const char *gpus = getenv("NVGPU_GPUS");
    return gpus ? atoi(gpus) : 1;
}

static void command(const char *name, int index, int value)
{
    printf("%s %d %d\n", name, index, value);
    fflush(stdout);
}

int InitGPU_API(void)
{
    return gpu_count() > 0 ? 0 : -6;
}

int Get_GPU_TotalNumber(void)
{
    return gpu_count();
}

int Set_CoreOC(int index, int offset)
{
    command("Set_CoreOC", index, offset);
    return 0;
}

void Lock_Frequency(int GPUindex, int freqkHz)
{
    command("Lock_Frequency", GPUindex, freqkHz);
}

void Lock_Frequency_MEM(int GPUindex, int freqkHz)
{
    command("Lock_Frequency_MEM", GPUindex, freqkHz);
}
