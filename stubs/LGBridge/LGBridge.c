/* Stand-in for the SELSALIO Bridge program (LGBridge.exe), which is outside this project:
   a native program that only runs until it is killed. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
