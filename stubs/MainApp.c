/* Stand-in for the main program that AutoUpdate closes and restarts (<MainProcess> in UpdateList.xml).
   Built natively as MainApp.exe beside AutoUpdate.exe; it only waits until it is killed. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
