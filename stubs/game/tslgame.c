/*
 * Stands in for PUBG's game process (TslGame.exe on Windows).
 * Built as an executable named TslGame, it runs under the game's process name until it is
 * stopped (Ctrl+C, kill), so the program sees a game session: the status card, the runtime
 * booster and its kill list, the deferred work and the session log.
 */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
