/* Test helper: a process named FiveM holding, in private memory, a cheat string and an executable
 * region that starts with an MZ/PE header, as a manually mapped cheat leaves them. It prints
 * "ready" and lives until its standard input closes. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>

int main(void)
{
    char *s = malloc(64);
    strcpy(s, "menu: ");
    strcat(s, "lynx");
    strcat(s, "menu v3"); /* built at run time, so it sits only in the heap */
    unsigned char *img = mmap(NULL, 4096, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    img[0] = 'M'; img[1] = 'Z';
    img[60] = 0x80;
    img[0x80] = 'P'; img[0x81] = 'E';
    mprotect(img, 4096, PROT_READ | PROT_EXEC);
    printf("ready\n");
    fflush(stdout);
    while (getchar() != EOF) { }
    return s[0] == 0;
}
