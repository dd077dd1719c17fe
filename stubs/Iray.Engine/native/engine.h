/*
 * Stand-in for the native render engine module (Iray.Engine.dll): what its three parts share.
 * One process-wide state behind one recursive mutex, as renders run on a worker thread.
 */
#ifndef ENGINE_H
#define ENGINE_H

#define _GNU_SOURCE
#include <pthread.h>
#include <stdio.h>

extern pthread_mutex_t engine_mutex;
#define LOCK() pthread_mutex_lock(&engine_mutex)
#define UNLOCK() pthread_mutex_unlock(&engine_mutex)

typedef struct { float x, y, z; } Float3;

/* A list of owned strings, in the order they were added. */
typedef struct { char **items; int count; } StrList;

/* engine.c */
extern StrList shader_paths, resource_paths;
char *str_dup(const char *s);
char *str_printf(const char *format, ...);
void strlist_add(StrList *list, const char *s);
void strlist_clear(StrList *list);

/* scene.c: the committed scene database; every lookup takes NULL and answers NULL */
const char *db_kind(const char *element);
const char *db_field(const char *element, const char *key);
void db_clear(void);

#endif
