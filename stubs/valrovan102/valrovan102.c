/*
 * Stand-in for the native valrovan102.DLL (encode/decode of card numbers and [-passwords).
 * Plain and reversible, no secret: encode("4111") gives "[34313131]" (the bytes as uppercase hex
 * between brackets); decode reverses that and returns any other text unchanged. Both return a
 * malloc'd copy.
 */
#include <stdlib.h>
#include <string.h>

static int hexval(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    return -1;
}

char *encode(const char *s)
{
    static const char hex[] = "0123456789ABCDEF";
    size_t n, i;
    char *out;

    if (s == NULL) return NULL;
    n = strlen(s);
    out = malloc(2 * n + 3);
    out[0] = '[';
    for (i = 0; i < n; i++)
    {
        out[1 + 2 * i] = hex[(unsigned char)s[i] >> 4];
        out[2 + 2 * i] = hex[(unsigned char)s[i] & 15];
    }
    out[1 + 2 * n] = ']';
    out[2 + 2 * n] = 0;
    return out;
}

char *decode(const char *s)
{
    size_t n, i;
    char *out;

    if (s == NULL) return NULL;
    n = strlen(s);
    if (n < 2 || s[0] != '[' || s[n - 1] != ']' || (n - 2) % 2 != 0)
        return strdup(s);
    for (i = 1; i < n - 1; i++)
        if (hexval(s[i]) < 0) return strdup(s);

    out = malloc((n - 2) / 2 + 1);
    for (i = 0; i < (n - 2) / 2; i++)
        out[i] = (char)(hexval(s[1 + 2 * i]) * 16 + hexval(s[2 + 2 * i]));
    out[(n - 2) / 2] = 0;
    return out;
}
