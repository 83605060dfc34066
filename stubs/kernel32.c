/* Stand-in for Windows' kernel32.dll over /proc, for DecNowGuard under Mono (loaded with
   LD_PRELOAD, since Mono maps kernel32.dll onto the process's own symbols). Only the calls
   the guard makes. */
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

void *OpenProcess(uint32_t rights, int inherit, uint32_t pid) {
  char path[64];
  uint32_t *handle;
  (void)rights; (void)inherit;
  snprintf(path, sizeof path, "/proc/%u", pid);
  if (!pid || access(path, F_OK) != 0 || !(handle = malloc(sizeof *handle))) return NULL;
  *handle = pid;
  return handle;
}

/* Writes the path of the process's executable as UTF-16 and sets size to its length. */
int QueryFullProcessImageName(uint32_t *process, int flags, uint16_t *name, int *size) {
  char link[64], path[PATH_MAX], *in = path, *out = (char *)name;
  size_t left, room = (size_t)*size * 2 - 2;
  ssize_t length;
  iconv_t convert;
  (void)flags;
  snprintf(link, sizeof link, "/proc/%u/exe", *process);
  if ((length = readlink(link, path, sizeof path)) <= 0) return 0;
  left = (size_t)length;
  convert = iconv_open("UTF-16LE", "UTF-8");
  if (convert == (iconv_t)-1) return 0;
  length = iconv(convert, &in, &left, &out, &room);
  iconv_close(convert);
  if (length < 0) return 0;
  *size = (int)((uint16_t *)out - name);
  name[*size] = 0;
  return 1;
}

int CloseHandle(void *handle) {
  free(handle);
  return handle != NULL;
}
