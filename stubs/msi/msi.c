/*
 * Stand-in for Windows Installer's msi.dll, for running MsiService on Linux.
 *
 * .NET looks for DllImport("msi.dll") as libmsi.dll.so in the program's folder. The calls that
 * MsiService makes do real work on real .msi files through Debian's libmsi. Strings come as UTF-8
 * char*, the view's query as UTF-16, buffer sizes in characters. Handles are small numbers of
 * this file's own. Not thread-safe: the tests run one at a time.
 *
 * Windows Installer's record of installed products is kept in a folder ($MSI_STUB_DIR, else
 * ~/.msi-stub), one folder a ProductCode with the product's local package and where it came from
 * and when. It copies no program files.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <libmsi.h>

#define ERROR_SUCCESS 0u
#define ERROR_INVALID_HANDLE 6u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_OPEN_FAILED 110u
#define ERROR_MORE_DATA 234u
#define ERROR_NO_MORE_ITEMS 259u
#define ERROR_INSTALL_FAILURE 1603u
#define ERROR_UNKNOWN_PRODUCT 1605u
#define ERROR_UNKNOWN_PROPERTY 1608u
#define ERROR_BAD_QUERY_SYNTAX 1615u
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619u
#define ERROR_INSTALL_PACKAGE_INVALID 1620u
#define ERROR_FUNCTION_FAILED 1627u

#define MSIMODIFY_REPLACE 4
#define INSTALLSTATE_ABSENT 2
#define INSTALLLOGATTRIBUTES_APPEND 1

typedef uintptr_t MSIHANDLE;

enum kind { FREE, PACKAGE, DATABASE, VIEW, RECORD };

/* One open handle: its object; for a database opened to write, its path; for a view, the
 * database, query text and execute record that MsiViewModify writes back through. */
struct slot {
    enum kind kind;
    GObject *obj;
    LibmsiDatabase *db;
    char *text;
    LibmsiRecord *params;
};

#define SLOTS 1024
static struct slot slots[SLOTS];
static int ui_level = 1;
static char *log_path;
static int log_append;

static MSIHANDLE add_handle(enum kind kind, gpointer obj)
{
    for (int i = 0; i < SLOTS; i++) {
        if (slots[i].kind == FREE) {
            slots[i] = (struct slot){ kind, obj, NULL, NULL, NULL };
            return i + 1;
        }
    }
    g_object_unref(obj);
    return 0;
}

static struct slot *get_handle(MSIHANDLE h, enum kind kind)
{
    if (h == 0 || h > SLOTS || slots[h - 1].kind != kind)
        return NULL;
    return &slots[h - 1];
}

/* The buffer rule of MsiGetProperty and MsiGetProductInfoEx: the length in characters goes to
 * *pcch; the value is copied only when it fits with its null. */
static unsigned copy_out(const char *value, char *buf, int *pcch)
{
    if (pcch == NULL)
        return ERROR_INVALID_PARAMETER;
    int len = value ? (int)g_utf8_strlen(value, -1) : 0;
    if (len > 0 && len + 1 > *pcch) {
        *pcch = len;
        return ERROR_MORE_DATA;
    }
    if (*pcch > 0 && buf != NULL)
        strcpy(buf, value ? value : "");
    *pcch = len;
    return ERROR_SUCCESS;
}

/* The Value of one Property row, or NULL where the table has none. */
static char *read_property(LibmsiDatabase *db, const char *name)
{
    char *value = NULL;
    LibmsiQuery *query = libmsi_query_new(db, "SELECT `Value` FROM `Property` WHERE `Property` = ?", NULL);
    LibmsiRecord *params = libmsi_record_new(1);
    libmsi_record_set_string(params, 1, name);
    if (query && libmsi_query_execute(query, params, NULL)) {
        LibmsiRecord *row = libmsi_query_fetch(query, NULL);
        if (row) {
            value = libmsi_record_get_string(row, 1);
            g_object_unref(row);
        }
    }
    g_object_unref(params);
    if (query)
        g_object_unref(query);
    return value;
}

int MsiSetInternalUI(int level, void **window)
{
    int old = ui_level;
    ui_level = level;
    return old;
}

unsigned MsiOpenPackageEx(const char *path, unsigned flags, MSIHANDLE *handle)
{
    if (path == NULL || handle == NULL)
        return ERROR_INVALID_PARAMETER;
    LibmsiDatabase *db = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    if (db == NULL)
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    *handle = add_handle(PACKAGE, db);
    return ERROR_SUCCESS;
}

unsigned MsiGetProperty(MSIHANDLE install, const char *name, char *buf, int *pcch)
{
    struct slot *package = get_handle(install, PACKAGE);
    if (package == NULL)
        return ERROR_INVALID_HANDLE;
    if (name == NULL)
        return ERROR_INVALID_PARAMETER;
    char *value = read_property(LIBMSI_DATABASE(package->obj), name);
    unsigned result = copy_out(value, buf, pcch);
    g_free(value);
    return result;
}

unsigned MsiOpenDatabase(const char *path, intptr_t persist, MSIHANDLE *handle)
{
    if (path == NULL || handle == NULL || (persist != 0 && persist != 1))
        return ERROR_INVALID_PARAMETER;
    /* libmsi writes a commit to its own output file, which then takes the package's place; a
     * database closed without a commit leaves the package as it was. */
    char *output = persist == 0 ? NULL : g_strconcat(path, ".commit", NULL);
    guint flags = persist == 0 ? LIBMSI_DB_FLAGS_READONLY : LIBMSI_DB_FLAGS_TRANSACT;
    LibmsiDatabase *db = libmsi_database_new(path, flags, output, NULL);
    g_free(output);
    if (db == NULL)
        return ERROR_OPEN_FAILED;
    *handle = add_handle(DATABASE, db);
    if (*handle && persist != 0)
        slots[*handle - 1].text = g_strdup(path);
    return ERROR_SUCCESS;
}

unsigned MsiDatabaseOpenView(MSIHANDLE database, const gunichar2 *query, MSIHANDLE *handle)
{
    struct slot *db = get_handle(database, DATABASE);
    if (db == NULL)
        return ERROR_INVALID_HANDLE;
    if (query == NULL || handle == NULL)
        return ERROR_INVALID_PARAMETER;
    char *sql = g_utf16_to_utf8(query, -1, NULL, NULL, NULL);
    LibmsiQuery *view = sql ? libmsi_query_new(LIBMSI_DATABASE(db->obj), sql, NULL) : NULL;
    if (view == NULL) {
        g_free(sql);
        return ERROR_BAD_QUERY_SYNTAX;
    }
    *handle = add_handle(VIEW, view);
    if (*handle) {
        slots[*handle - 1].db = LIBMSI_DATABASE(db->obj);
        slots[*handle - 1].text = sql;
    }
    return ERROR_SUCCESS;
}

unsigned MsiViewExecute(MSIHANDLE view, MSIHANDLE record)
{
    struct slot *v = get_handle(view, VIEW);
    struct slot *r = get_handle(record, RECORD);
    if (v == NULL || (record != 0 && r == NULL))
        return ERROR_INVALID_HANDLE;
    LibmsiRecord *params = r ? LIBMSI_RECORD(r->obj) : NULL;
    if (!libmsi_query_execute(LIBMSI_QUERY(v->obj), params, NULL))
        return ERROR_FUNCTION_FAILED;
    if (v->params)
        g_object_unref(v->params);
    v->params = params ? g_object_ref(params) : NULL;
    return ERROR_SUCCESS;
}

unsigned MsiViewFetch(MSIHANDLE view, MSIHANDLE *record)
{
    struct slot *v = get_handle(view, VIEW);
    if (v == NULL)
        return ERROR_INVALID_HANDLE;
    if (record == NULL)
        return ERROR_INVALID_PARAMETER;
    LibmsiRecord *row = libmsi_query_fetch(LIBMSI_QUERY(v->obj), NULL);
    if (row == NULL)
        return ERROR_NO_MORE_ITEMS;
    *record = add_handle(RECORD, row);
    return ERROR_SUCCESS;
}

/* Finds word as a keyword of sql outside quotes, or returns NULL. */
static const char *find_keyword(const char *sql, const char *word)
{
    size_t n = strlen(word);
    char quote = 0;
    for (const char *p = sql; *p; p++) {
        if (quote) {
            if (*p == quote)
                quote = 0;
        } else if (*p == '`' || *p == '\'') {
            quote = *p;
        } else if ((p == sql || g_ascii_isspace(p[-1])) && g_ascii_strncasecmp(p, word, n) == 0
                   && g_ascii_isspace(p[n])) {
            return p;
        }
    }
    return NULL;
}

/* Copies field i of from into field j of to, as a string, where it isn't null: libmsi reads a
 * string field as the integer it spells where an integer column asks for one. */
static void copy_field(LibmsiRecord *from, guint i, LibmsiRecord *to, guint j)
{
    if (!libmsi_record_is_null(from, i)) {
        char *value = libmsi_record_get_string(from, i);
        libmsi_record_set_string(to, j, value);
        g_free(value);
    }
}

/* Whether name is one of the fields of record. */
static gboolean has_field(LibmsiRecord *record, const char *name)
{
    guint count = record ? libmsi_record_get_field_count(record) : 0;
    gboolean found = FALSE;
    for (guint i = 1; i <= count && !found; i++) {
        char *field = libmsi_record_get_string(record, i);
        found = g_strcmp0(field, name) == 0;
        g_free(field);
    }
    return found;
}

/* MSIMODIFY_REPLACE with the primary keys unchanged: the view must hold each of the table's
 * primary keys, and its other columns are written back with an UPDATE of the row that the view
 * selected, by its own WHERE and execute parameters. */
static unsigned replace_row(struct slot *v, LibmsiRecord *row)
{
    const char *from = find_keyword(v->text, "FROM");
    if (from == NULL)
        return ERROR_INVALID_PARAMETER;
    const char *where = find_keyword(from, "WHERE");
    char *table = g_strstrip(g_strdelimit(where ? g_strndup(from + 4, where - from - 4) : g_strdup(from + 4), "`", ' '));
    LibmsiRecord *keys = libmsi_database_get_primary_keys(v->db, table, NULL);
    LibmsiRecord *names = libmsi_query_get_column_info(LIBMSI_QUERY(v->obj), LIBMSI_COL_INFO_NAMES, NULL);
    guint columns = names ? libmsi_record_get_field_count(names) : 0;
    guint extra = v->params ? libmsi_record_get_field_count(v->params) : 0;
    guint held = 0, set = 0;
    LibmsiRecord *values = libmsi_record_new(columns + extra);
    GString *sql = g_string_new(NULL);
    g_string_printf(sql, "UPDATE `%s` SET ", table);
    for (guint i = 1; i <= columns; i++) {
        char *name = libmsi_record_get_string(names, i);
        if (has_field(keys, name)) {
            held++;
        } else {
            g_string_append_printf(sql, "%s`%s` = ?", set > 0 ? ", " : "", name);
            copy_field(row, i, values, ++set);
        }
        g_free(name);
    }
    if (where)
        g_string_append_printf(sql, " %s", where);
    for (guint i = 1; i <= extra; i++)
        copy_field(v->params, i, values, set + i);
    gboolean all_keys = keys && held == libmsi_record_get_field_count(keys);
    LibmsiQuery *update = all_keys && set > 0 ? libmsi_query_new(v->db, sql->str, NULL) : NULL;
    gboolean done = update && libmsi_query_execute(update, values, NULL);
    if (update)
        g_object_unref(update);
    if (names)
        g_object_unref(names);
    if (keys)
        g_object_unref(keys);
    g_object_unref(values);
    g_string_free(sql, TRUE);
    g_free(table);
    return done ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

unsigned MsiViewModify(MSIHANDLE view, int mode, MSIHANDLE record)
{
    struct slot *v = get_handle(view, VIEW);
    struct slot *r = get_handle(record, RECORD);
    if (v == NULL || r == NULL)
        return ERROR_INVALID_HANDLE;
    if (mode != MSIMODIFY_REPLACE)
        return ERROR_INVALID_PARAMETER;
    return replace_row(v, LIBMSI_RECORD(r->obj));
}

unsigned MsiViewClose(MSIHANDLE view)
{
    struct slot *v = get_handle(view, VIEW);
    if (v == NULL)
        return ERROR_INVALID_HANDLE;
    return libmsi_query_close(LIBMSI_QUERY(v->obj), NULL) ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

unsigned MsiDatabaseCommit(MSIHANDLE database)
{
    struct slot *db = get_handle(database, DATABASE);
    if (db == NULL)
        return ERROR_INVALID_HANDLE;
    if (db->text == NULL)
        return ERROR_SUCCESS;
    if (!libmsi_database_commit(LIBMSI_DATABASE(db->obj), NULL))
        return ERROR_FUNCTION_FAILED;
    char *output = g_strconcat(db->text, ".commit", NULL);
    int moved = rename(output, db->text);
    g_free(output);
    return moved == 0 ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

unsigned MsiCreateRecord(unsigned count)
{
    return (unsigned)add_handle(RECORD, libmsi_record_new(count));
}

unsigned MsiRecordSetString(MSIHANDLE record, int field, const char *value)
{
    struct slot *r = get_handle(record, RECORD);
    if (r == NULL)
        return ERROR_INVALID_HANDLE;
    if (field < 0 || !libmsi_record_set_string(LIBMSI_RECORD(r->obj), field, value))
        return ERROR_INVALID_PARAMETER;
    return ERROR_SUCCESS;
}

unsigned MsiRecordSetInteger(MSIHANDLE record, int field, int value)
{
    struct slot *r = get_handle(record, RECORD);
    if (r == NULL)
        return ERROR_INVALID_HANDLE;
    if (field < 0 || !libmsi_record_set_int(LIBMSI_RECORD(r->obj), field, value))
        return ERROR_INVALID_PARAMETER;
    return ERROR_SUCCESS;
}

unsigned MsiCloseHandle(MSIHANDLE handle)
{
    if (handle == 0)
        return ERROR_SUCCESS;
    if (handle > SLOTS || slots[handle - 1].kind == FREE)
        return ERROR_INVALID_HANDLE;
    struct slot *s = &slots[handle - 1];
    g_object_unref(s->obj);
    if (s->params)
        g_object_unref(s->params);
    g_free(s->text);
    s->kind = FREE;
    return ERROR_SUCCESS;
}

/* The file name of an installed product's local package, or of its install record. */
static char *product_file(const char *product, const char *name)
{
    const char *dir = g_getenv("MSI_STUB_DIR");
    if (dir != NULL)
        return g_build_filename(dir, product, name, NULL);
    return g_build_filename(g_get_home_dir(), ".msi-stub", product, name, NULL);
}

/* The local package of an installed product, or NULL where it isn't installed. */
static LibmsiDatabase *open_product(const char *product)
{
    char *path = product_file(product, "package.msi");
    LibmsiDatabase *db = g_file_test(path, G_FILE_TEST_IS_REGULAR)
        ? libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, NULL) : NULL;
    g_free(path);
    return db;
}

static int compare_names(gconstpointer a, gconstpointer b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* The index-th installed product in ProductCode order, of upgrade where it isn't NULL. */
static char *find_product(int index, const char *upgrade)
{
    char *store = product_file("", "");
    GDir *dir = g_dir_open(store, 0, NULL);
    GPtrArray *codes = g_ptr_array_new_with_free_func(g_free);
    for (const char *name; dir && (name = g_dir_read_name(dir)) != NULL; )
        g_ptr_array_add(codes, g_strdup(name));
    g_ptr_array_sort(codes, compare_names);
    char *found = NULL;
    for (guint i = 0; i < codes->len && found == NULL; i++) {
        LibmsiDatabase *db = open_product(codes->pdata[i]);
        if (db == NULL)
            continue;
        char *code = upgrade ? read_property(db, "UpgradeCode") : NULL;
        if ((upgrade == NULL || g_strcmp0(code, upgrade) == 0) && index-- == 0)
            found = g_strdup(codes->pdata[i]);
        g_free(code);
        g_object_unref(db);
    }
    if (dir)
        g_dir_close(dir);
    g_ptr_array_free(codes, TRUE);
    g_free(store);
    return found;
}

static void write_log(const char *action, const char *product, const char *name, const char *command_line, unsigned result)
{
    FILE *log = log_path ? fopen(log_path, log_append ? "a" : "w") : NULL;
    if (log == NULL)
        return;
    fprintf(log, "%s %s (%s), command line: %s, result: %u\n", action, product ? product : "",
            name ? name : "", command_line ? command_line : "", result);
    fclose(log);
}

unsigned MsiEnableLog(unsigned mode, const char *file, unsigned attributes)
{
    g_free(log_path);
    log_path = g_strdup(file);
    log_append = attributes & INSTALLLOGATTRIBUTES_APPEND;
    return ERROR_SUCCESS;
}

/* Keeps a copy of the package as the product's local package, and beside it the package's path
 * and the day; installing a product again replaces them. */
static unsigned install(const char *package, const char *product)
{
    char *dir = product_file(product, "");
    char *local = product_file(product, "package.msi");
    char *record = product_file(product, "install");
    char *source = g_canonicalize_filename(package, NULL);
    GDateTime *now = g_date_time_new_now_local();
    char *day = g_date_time_format(now, "%Y%m%d");
    char *text = g_strdup_printf("%s\n%s\n", source, day);
    gchar *data = NULL;
    gsize size = 0;
    gboolean done = g_mkdir_with_parents(dir, 0755) == 0
        && g_file_get_contents(package, &data, &size, NULL)
        && g_file_set_contents(local, data, size, NULL)
        && g_file_set_contents(record, text, -1, NULL);
    g_free(data);
    g_free(text);
    g_free(day);
    g_date_time_unref(now);
    g_free(source);
    g_free(record);
    g_free(local);
    g_free(dir);
    return done ? ERROR_SUCCESS : ERROR_INSTALL_FAILURE;
}

unsigned MsiInstallProduct(const char *package, const char *command_line)
{
    if (package == NULL)
        return ERROR_INVALID_PARAMETER;
    LibmsiDatabase *db = libmsi_database_new(package, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    if (db == NULL)
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    char *product = read_property(db, "ProductCode");
    char *name = read_property(db, "ProductName");
    g_object_unref(db);
    unsigned result = product && *product ? install(package, product) : ERROR_INSTALL_PACKAGE_INVALID;
    write_log("Install", product, name, command_line, result);
    g_free(name);
    g_free(product);
    return result;
}

unsigned MsiConfigureProductEx(const char *product, int level, int state, const char *command_line)
{
    if (product == NULL || state != INSTALLSTATE_ABSENT)
        return ERROR_INVALID_PARAMETER;
    LibmsiDatabase *db = open_product(product);
    char *name = db ? read_property(db, "ProductName") : NULL;
    unsigned result = ERROR_UNKNOWN_PRODUCT;
    if (db) {
        g_object_unref(db);
        char *local = product_file(product, "package.msi");
        char *record = product_file(product, "install");
        char *dir = product_file(product, "");
        result = remove(local) == 0 ? ERROR_SUCCESS : ERROR_INSTALL_FAILURE;
        remove(record);
        remove(dir);
        g_free(dir);
        g_free(record);
        g_free(local);
    }
    write_log("Uninstall", product, name, command_line, result);
    g_free(name);
    return result;
}

static unsigned enum_products(int index, const char *upgrade, char *buf)
{
    if (index < 0 || buf == NULL)
        return ERROR_INVALID_PARAMETER;
    char *product = find_product(index, upgrade);
    if (product == NULL)
        return ERROR_NO_MORE_ITEMS;
    g_strlcpy(buf, product, 39);
    g_free(product);
    return ERROR_SUCCESS;
}

unsigned MsiEnumProducts(int index, char *buf)
{
    return enum_products(index, NULL, buf);
}

unsigned MsiEnumRelatedProducts(const char *upgrade, int reserved, int index, char *buf)
{
    if (upgrade == NULL || reserved != 0)
        return ERROR_INVALID_PARAMETER;
    return enum_products(index, upgrade, buf);
}

/* Line line (0 the source package's path, 1 the install day) of a product's install record. */
static char *record_line(const char *product, int line)
{
    char *record = product_file(product, "install");
    char *text = NULL;
    char *value = NULL;
    if (g_file_get_contents(record, &text, NULL, NULL)) {
        char **lines = g_strsplit(text, "\n", 3);
        value = g_strdup(lines[0] && line < 2 ? lines[line] : NULL);
        g_strfreev(lines);
    }
    g_free(text);
    g_free(record);
    return value;
}

/* The value of one product property, from the local package and the install record; NULL with
 * *known FALSE for a name that is no product property. */
static char *product_info(LibmsiDatabase *db, const char *product, const char *property, gboolean *known)
{
    static const char *const from_package[][2] = {
        { "InstalledProductName", "ProductName" }, { "ProductName", "ProductName" },
        { "VersionString", "ProductVersion" }, { "Publisher", "Manufacturer" },
        { "Language", "ProductLanguage" }, { "HelpLink", "ARPHELPLINK" },
        { "HelpTelephone", "ARPHELPTELEPHONE" }, { "URLInfoAbout", "ARPURLINFOABOUT" },
        { "URLUpdateInfo", "ARPURLUPDATEINFO" }, { "InstallLocation", "ARPINSTALLLOCATION" },
        { "ProductIcon", "ARPPRODUCTICON" },
    };
    *known = TRUE;
    for (gsize i = 0; i < G_N_ELEMENTS(from_package); i++) {
        if (strcmp(property, from_package[i][0]) == 0)
            return read_property(db, from_package[i][1]);
    }
    if (strcmp(property, "Version") == 0 || strcmp(property, "VersionMajor") == 0
        || strcmp(property, "VersionMinor") == 0) {
        char *version = read_property(db, "ProductVersion");
        unsigned major = 0, minor = 0, build = 0;
        if (version)
            sscanf(version, "%u.%u.%u", &major, &minor, &build);
        g_free(version);
        if (strcmp(property, "VersionMajor") == 0)
            return g_strdup_printf("%u", major);
        if (strcmp(property, "VersionMinor") == 0)
            return g_strdup_printf("%u", minor);
        return g_strdup_printf("%u", major << 24 | minor << 16 | build);
    }
    if (strcmp(property, "PackageCode") == 0) {
        LibmsiSummaryInfo *info = libmsi_summary_info_new(db, 0, NULL);
        char *code = info ? g_strdup(libmsi_summary_info_get_string(info, LIBMSI_PROPERTY_UUID, NULL)) : NULL;
        if (info)
            g_object_unref(info);
        return code;
    }
    if (strcmp(property, "LocalPackage") == 0)
        return product_file(product, "package.msi");
    if (strcmp(property, "InstallSource") == 0 || strcmp(property, "PackageName") == 0) {
        char *source = record_line(product, 0);
        char *part = source == NULL ? NULL : strcmp(property, "InstallSource") == 0
            ? g_path_get_dirname(source) : g_path_get_basename(source);
        g_free(source);
        return part;
    }
    if (strcmp(property, "InstallDate") == 0)
        return record_line(product, 1);
    const char *const fixed[][2] = {
        { "State", "5" }, { "AssignmentType", "1" }, { "Transforms", "" }, { "AuthorizedLUAApp", "0" },
    };
    for (gsize i = 0; i < G_N_ELEMENTS(fixed); i++) {
        if (strcmp(property, fixed[i][0]) == 0)
            return g_strdup(fixed[i][1]);
    }
    *known = FALSE;
    return NULL;
}

unsigned MsiGetProductInfoEx(const char *product, const char *sid, int context, const char *property, char *buf, int *pcch)
{
    if (product == NULL || property == NULL)
        return ERROR_INVALID_PARAMETER;
    LibmsiDatabase *db = open_product(product);
    if (db == NULL)
        return ERROR_UNKNOWN_PRODUCT;
    gboolean known;
    char *value = product_info(db, product, property, &known);
    g_object_unref(db);
    unsigned result = known ? copy_out(value, buf, pcch) : ERROR_UNKNOWN_PROPERTY;
    g_free(value);
    return result;
}
