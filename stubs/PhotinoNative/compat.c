/* Stands in for the three functions that Photino.Native 4.0.22's linux-x64 library takes from a
   newer C and C++ runtime than Debian 12's (glibc 2.38, libstdc++ GLIBCXX_3.4.31 of GCC 13).
   patch.py makes the library ask for them without those versions and load this one beside it. */
#include <stdlib.h>
#include <string.h>

/* C23's strtoll/strtoull also read a 0b prefix in base 0 or 2; the library parses decimal numbers. */
long long __isoc23_strtoll(const char *s, char **end, int base) { return strtoll(s, end, base); }
unsigned long long __isoc23_strtoull(const char *s, char **end, int base) { return strtoull(s, end, base); }

/* std::string::_M_replace_cold(p, len1, s, len2, tail): replace the len1 characters at p with the
   len2 at s, where s lies inside the string's own buffer, room suffices, and tail characters follow
   p + len1 (they end up after p + len2). */
void _ZNSt7__cxx1112basic_stringIcSt11char_traitsIcESaIcEE15_M_replace_coldEPcmPKcmm(
    void *self, char *p, size_t len1, const char *s, size_t len2, size_t tail)
{
    (void)self;
    if (len2 && len2 <= len1)
        memmove(p, s, len2);
    if (tail && len1 != len2)
        memmove(p + len2, p + len1, tail);
    if (len2 > len1) {
        if (s + len2 <= p + len1)          /* s lies before the moved tail */
            memmove(p, s, len2);
        else if (s >= p + len1)            /* s lay in the tail, now len2 - len1 further on */
            memcpy(p, s + (len2 - len1), len2);
        else {                             /* s straddled p + len1 */
            size_t left = (size_t)(p + len1 - s);
            memmove(p, s, left);
            memcpy(p + left, p + len2, len2 - left);
        }
    }
}
