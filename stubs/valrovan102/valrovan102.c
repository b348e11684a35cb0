/* SKELETON */
char *encode(char *s) { return s; }
char *decode(char *s) { return s; }
