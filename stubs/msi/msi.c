/*
 * Stand-in for Windows Installer's msi.dll, for Linux, where Windows Installer does not exist.
 * It exports the functions that InstallManager.Msi imports, with UTF-8 strings.
 *
 * Database calls hand on to libmsi (msitools), which reads real .msi files; handles are the
 * libmsi objects themselves.
 *
 * Installer calls stand in for the installer service: installing a package sends its own
 * messages (its language, its InstallExecuteSequence actions, its name) through the external UI
 * handler and records the product as installed; no file of the package is copied. Installed
 * products are small files, named by product code and holding the upgrade code, in the folder
 * named by MSI_STANDIN_PRODUCTS, else msi-standin-products under the temp folder.
 *
 * Build: gcc -shared -fPIC -o msi.dll msi.c $(pkg-config --cflags --libs libmsi-1.0)
 */
#include <libmsi.h>
#include <glib/gstdio.h>
#include <string.h>
#include <time.h>

#define ERROR_SUCCESS 0
#define ERROR_OPEN_FAILED 110
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_BAD_QUERY_SYNTAX 1615
#define ERROR_FUNCTION_FAILED 1627

#define INSTALLMESSAGE_INFO 0x04000000u
#define INSTALLMESSAGE_ACTIONSTART 0x08000000u
#define INSTALLMESSAGE_PROGRESS 0x0A000000u
#define INSTALLMESSAGE_COMMONDATA 0x0B000000u

typedef int (*INSTALLUI_HANDLER)(void *context, unsigned int messageType, const char *message);

static int ui_level = 1; /* INSTALLUILEVEL_DEFAULT */
static INSTALLUI_HANDLER ui_handler;
static unsigned int ui_filter;
static void *ui_context;

/* ---- database ---- */

unsigned int MsiOpenDatabase(const char *path, const char *persist, void **database)
{
    /* Only the read-only mode (persist 0) is ever asked for. */
    *database = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    return *database ? ERROR_SUCCESS : ERROR_OPEN_FAILED;
}

unsigned int MsiDatabaseOpenView(void *database, const char *query, void **view)
{
    *view = libmsi_query_new(database, query, NULL);
    return *view ? ERROR_SUCCESS : ERROR_BAD_QUERY_SYNTAX;
}

unsigned int MsiViewExecute(void *view, void *record)
{
    return libmsi_query_execute(view, record, NULL) ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

unsigned int MsiViewFetch(void *view, void **record)
{
    GError *error = NULL;
    *record = libmsi_query_fetch(view, &error);
    if (*record)
        return ERROR_SUCCESS;
    unsigned int result = error ? ERROR_FUNCTION_FAILED : ERROR_NO_MORE_ITEMS;
    g_clear_error(&error);
    return result;
}

int MsiRecordGetInteger(void *record, unsigned int field)
{
    return libmsi_record_get_int(record, field);
}

/* As on Windows: *size is the buffer's size in, the string's length out; a buffer without room
 * for the string and its terminator gets ERROR_MORE_DATA. */
unsigned int MsiRecordGetString(void *record, unsigned int field, char *value, int *size)
{
    gchar *text = libmsi_record_get_string(record, field);
    int length = text ? (int)strlen(text) : 0;
    unsigned int result = ERROR_MORE_DATA;
    if (value && *size > length)
    {
        memcpy(value, text ? text : "", length + 1);
        result = ERROR_SUCCESS;
    }
    *size = length;
    g_free(text);
    return result;
}

unsigned int MsiCloseHandle(void *handle)
{
    if (handle)
        g_object_unref(handle);
    return ERROR_SUCCESS;
}

/* ---- installer ---- */

static gchar *products_folder(void)
{
    const char *folder = g_getenv("MSI_STANDIN_PRODUCTS");
    return folder && *folder ? g_strdup(folder) : g_build_filename(g_get_tmp_dir(), "msi-standin-products", NULL);
}

static gboolean is_guid(const char *code)
{
    char uuid[37];
    if (!code || strlen(code) != 38 || code[0] != '{' || code[37] != '}')
        return FALSE;
    g_strlcpy(uuid, code + 1, sizeof uuid);
    return g_uuid_string_is_valid(uuid);
}

unsigned int MsiEnumRelatedProducts(const char *upgradeCode, unsigned int reserved, unsigned int index, char *productCode)
{
    if (!is_guid(upgradeCode) || reserved != 0)
        return ERROR_INVALID_PARAMETER;

    /* Products are counted in the folder's listing order, which stays the same while it is
     * unchanged. */
    gchar *folder = products_folder();
    GDir *dir = g_dir_open(folder, 0, NULL);
    unsigned int result = ERROR_NO_MORE_ITEMS;
    for (const char *name; dir && (name = g_dir_read_name(dir));)
    {
        gchar *path = g_build_filename(folder, name, NULL);
        gchar *upgrade = NULL;
        gboolean related = g_file_get_contents(path, &upgrade, NULL, NULL)
            && g_ascii_strcasecmp(g_strstrip(upgrade), upgradeCode) == 0;
        g_free(path);
        g_free(upgrade);
        if (related && index-- == 0)
        {
            g_strlcpy(productCode, name, 39);
            result = ERROR_SUCCESS;
            break;
        }
    }
    if (dir)
        g_dir_close(dir);
    g_free(folder);
    return result;
}

int MsiSetInternalUI(int level, void **window)
{
    int previous = ui_level;
    ui_level = level;
    return previous;
}

INSTALLUI_HANDLER MsiSetExternalUI(INSTALLUI_HANDLER handler, unsigned int filter, void *context)
{
    INSTALLUI_HANDLER previous = ui_handler;
    ui_handler = handler;
    ui_filter = filter;
    ui_context = context;
    return previous;
}

/* Sends a message to the external handler when its filter lets the message type through. */
static void send_message(unsigned int type, const char *message)
{
    if (ui_handler && (ui_filter & (1u << (type >> 24))))
        ui_handler(ui_context, type, message);
}

/* The first column of the first row that query gives with parameter as its one value, or "". */
static gchar *lookup(LibmsiDatabase *database, const char *query, const char *parameter)
{
    gchar *value = NULL;
    LibmsiQuery *view = libmsi_query_new(database, query, NULL);
    LibmsiRecord *values = libmsi_record_new(1);
    libmsi_record_set_string(values, 1, parameter);
    if (view && libmsi_query_execute(view, values, NULL))
    {
        LibmsiRecord *row = libmsi_query_fetch(view, NULL);
        if (row)
        {
            value = libmsi_record_get_string(row, 1);
            g_object_unref(row);
        }
    }
    g_object_unref(values);
    if (view)
        g_object_unref(view);
    return value ? value : g_strdup("");
}

static gchar *property(LibmsiDatabase *database, const char *name)
{
    return lookup(database, "SELECT `Value` FROM `Property` WHERE `Property` = ?", name);
}

unsigned int MsiInstallProduct(const char *packagePath, const char *commandLine)
{
    LibmsiDatabase *database = libmsi_database_new(packagePath, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    if (!database)
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;

    gboolean removing = commandLine && strstr(commandLine, "REMOVE=ALL") != NULL;
    gchar *productCode = property(database, "ProductCode");
    gchar *upgradeCode = property(database, "UpgradeCode");
    gchar *productName = property(database, "ProductName");
    gchar *language = property(database, "ProductLanguage");
    gchar *folder = products_folder();
    gchar *record = g_build_filename(folder, productCode, NULL);
    unsigned int result = ERROR_SUCCESS;

    if (removing && !g_file_test(record, G_FILE_TEST_EXISTS))
    {
        result = ERROR_UNKNOWN_PRODUCT;
        goto done;
    }

    LibmsiSummaryInfo *summary = libmsi_summary_info_new(database, 0, NULL);
    int codepage = summary ? libmsi_summary_info_get_int(summary, LIBMSI_PROPERTY_CODEPAGE, NULL) : 0;
    if (summary)
        g_object_unref(summary);
    gchar *message = g_strdup_printf("1: 0 2: %s 3: %d ", language, codepage);
    send_message(INSTALLMESSAGE_COMMONDATA, message);
    g_free(message);

    GPtrArray *actions = g_ptr_array_new_with_free_func(g_free);
    LibmsiQuery *sequence = libmsi_query_new(database, "SELECT `Action` FROM `InstallExecuteSequence` ORDER BY `Sequence`", NULL);
    if (sequence && libmsi_query_execute(sequence, NULL, NULL))
    {
        for (LibmsiRecord *row; (row = libmsi_query_fetch(sequence, NULL));)
        {
            g_ptr_array_add(actions, libmsi_record_get_string(row, 1));
            g_object_unref(row);
        }
    }
    if (sequence)
        g_object_unref(sequence);

    message = g_strdup_printf("1: 0 2: %u 3: 0 4: 0 ", actions->len);
    send_message(INSTALLMESSAGE_PROGRESS, message);
    g_free(message);

    for (guint i = 0; i < actions->len; i++)
    {
        gchar *description = lookup(database, "SELECT `Description` FROM `ActionText` WHERE `Action` = ?", actions->pdata[i]);
        char now[16];
        time_t clock = time(NULL);
        strftime(now, sizeof now, "%H:%M:%S", localtime(&clock));
        message = g_strdup_printf("Action %s: %s. %s", now, (char *)actions->pdata[i], description);
        send_message(INSTALLMESSAGE_ACTIONSTART, message);
        send_message(INSTALLMESSAGE_PROGRESS, "1: 2 2: 1 ");
        g_free(message);
        g_free(description);
    }
    g_ptr_array_free(actions, TRUE);

    if (removing)
        g_remove(record);
    else if (g_mkdir_with_parents(folder, 0755) != 0 || !g_file_set_contents(record, upgradeCode, -1, NULL))
        result = ERROR_FUNCTION_FAILED;

    message = g_strdup_printf("Product: %s -- %s %s.", productName, removing ? "Removal" : "Installation",
        result == ERROR_SUCCESS ? "completed successfully" : "failed");
    send_message(INSTALLMESSAGE_INFO, message);
    g_free(message);

done:
    g_free(record);
    g_free(folder);
    g_free(language);
    g_free(productName);
    g_free(upgradeCode);
    g_free(productCode);
    g_object_unref(database);
    return result;
}
