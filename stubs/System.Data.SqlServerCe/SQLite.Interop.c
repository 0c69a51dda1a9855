/*
 * Replacement for System.Data.SQLite's native SQLite.Interop library, built where its package ships none (every
 * Linux but x86_64), over the system's libsqlite3. System.Data.SQLite.dll.config hands each of the assembly's
 * imports to this library: the plain sqlite3 functions are found through its link to libsqlite3, and these are the
 * *_interop helpers that the provider calls, which also report string lengths. EF6's SQL reads last_rows_affected().
 */
#include <sqlite3.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

#define STR_GETTER(name, call)                                                  \
  EXPORT const char *name(sqlite3_stmt *stmt, int i, int *plen)                 \
  {                                                                             \
    const char *p = call(stmt, i);                                              \
    *plen = p ? (int)strlen(p) : 0;                                             \
    return p;                                                                   \
  }
STR_GETTER(sqlite3_bind_parameter_name_interop, sqlite3_bind_parameter_name)
STR_GETTER(sqlite3_column_name_interop, sqlite3_column_name)
STR_GETTER(sqlite3_column_decltype_interop, sqlite3_column_decltype)

EXPORT const unsigned char *sqlite3_column_text_interop(sqlite3_stmt *stmt, int i, int *plen)
{
  const unsigned char *p = sqlite3_column_text(stmt, i);
  *plen = sqlite3_column_bytes(stmt, i);
  return p;
}

EXPORT const char *sqlite3_errmsg_interop(sqlite3 *db, int *plen)
{
  const char *p = sqlite3_errmsg(db);
  *plen = p ? (int)strlen(p) : 0;
  return p;
}

/* The number of rows that the last INSERT, UPDATE or DELETE changed. */
static void last_rows_affected(sqlite3_context *context, int argc, sqlite3_value **argv)
{
  sqlite3_result_int(context, sqlite3_changes(sqlite3_context_db_handle(context)));
}

/* extFuncs & 1: the connection gets the provider's extension functions (it asks for them unless told not to). */
EXPORT int sqlite3_open_interop(const char *filename, const char *vfsName, int flags, int extFuncs, sqlite3 **ppdb)
{
  int rc = sqlite3_open_v2(filename, ppdb, flags, vfsName);
  if (rc == SQLITE_OK && (extFuncs & 1))
    rc = sqlite3_create_function(*ppdb, "last_rows_affected", 0, SQLITE_UTF8, 0, last_rows_affected, 0, 0);
  return rc;
}

EXPORT int sqlite3_prepare_interop(sqlite3 *db, const char *sql, int nbytes, sqlite3_stmt **ppstmt,
                                   const char **pztail, int *plen)
{
  int rc = sqlite3_prepare_v2(db, sql, nbytes, ppstmt, pztail);
  *plen = *pztail ? (int)strlen(*pztail) : 0;
  return rc;
}
