/* Stand-in for the Windows shell's file dialog: ole32's CoCreateInstance of CLSID_FileOpenDialog, shell32's
   SHCreateItemFromParsingName, IFileOpenDialog, IShellItem and IShellItemArray, in the slots of NativeMethods,
   so that Mono's COM interop runs OpenFileDialogEx on Linux. Show prints the dialog to stderr and takes the
   user's choice from UTILS_DIALOG_CHOICE: paths separated by ':'; none cancels. Built as libole32.so and libshell32.so. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define E_UNEXPECTED ((HRESULT)0x8000FFFF)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define HRESULT_FILE_NOT_FOUND ((HRESULT)0x80070002)
#define HRESULT_CANCELLED ((HRESULT)0x800704C7)
#define FOS_PICKFOLDERS 0x20
#define FOS_ALLOWMULTISELECT 0x200
#define OR_NONE(s) ((s) ? (s) : "(none)")

static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_FileOpenDialog = { 0xDC1C5A9C, 0xE88A, 0x4DDE, { 0xA5, 0xA1, 0x60, 0xF8, 0x2A, 0x20, 0xAE, 0xF7 } };
static const GUID IID_IFileOpenDialog = { 0xD57C7288, 0xD4AD, 0x4768, { 0xBE, 0x02, 0x9D, 0x96, 0x95, 0x32, 0xD9, 0x60 } };
static const GUID IID_IShellItem = { 0x43826D1E, 0xE718, 0x42EE, { 0xBC, 0x55, 0xA1, 0xE2, 0x61, 0xC3, 0x7B, 0xFE } };
static const GUID IID_IShellItemArray = { 0xB63EA76D, 0x1F85, 0x456F, { 0xA1, 0x9C, 0x48, 0x15, 0x9E, 0xFA, 0x85, 0x8B } };

/* one layout for the dialog, a shell item and an item array */
typedef struct Obj
{
    void **vtbl;
    const GUID *iid;
    long refs;
    char *path;                                         /* item */
    struct Obj **items;                                 /* array */
    uint32_t count;
    uint32_t options;                                   /* dialog */
    struct Obj *folder, *defaultFolder, *results;
    char *title, *okLabel, *filters;
} Obj;

static void *dialogVtbl[28], *itemVtbl[6], *arrayVtbl[9];

static Obj *New(void **vtbl, const GUID *iid)
{
    Obj *o = calloc(1, sizeof(Obj));
    o->vtbl = vtbl;
    o->iid = iid;
    o->refs = 1;
    return o;
}

static Obj *Item(char *path)
{
    Obj *item = New(itemVtbl, &IID_IShellItem);
    item->path = path;
    return item;
}

static long AddRef(Obj *o)
{
    return __sync_add_and_fetch(&o->refs, 1);
}

static long Release(Obj *o)
{
    long refs = __sync_sub_and_fetch(&o->refs, 1);
    if (refs == 0)
    {
        for (uint32_t i = 0; i < o->count; i++) Release(o->items[i]);
        if (o->folder) Release(o->folder);
        if (o->defaultFolder) Release(o->defaultFolder);
        if (o->results) Release(o->results);
        free(o->items);
        free(o->path);
        free(o->title);
        free(o->okLabel);
        free(o->filters);
        free(o);
    }
    return refs;
}

static HRESULT QueryInterface(Obj *o, const GUID *iid, void **out)
{
    *out = NULL;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, o->iid, sizeof(GUID))) return E_NOINTERFACE;
    AddRef(o);
    *out = o;
    return S_OK;
}

static HRESULT NotImplemented(void)
{
    return E_NOTIMPL;
}

/* strings come in as UTF-16 and are kept as UTF-8 */
static char *Utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(3 * n + 1), *p = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = c;
        else
        {
            int tail = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
            *p++ = (0xF0 << (3 - tail) & 0xFF) | (c >> 6 * tail);
            while (tail--) *p++ = 0x80 | ((c >> 6 * tail) & 0x3F);
        }
    }
    *p = 0;
    return out;
}

static void SetString(char **field, const WCHAR *s)
{
    free(*field);
    *field = Utf8(s);
}

static void SetItem(Obj **field, Obj *item)
{
    AddRef(item);
    if (*field) Release(*field);
    *field = item;
}

/* IShellItem */

static HRESULT GetDisplayName(Obj *item, uint32_t sigdn, char **name)
{
    *name = strdup(item->path);
    return S_OK;
}

/* IShellItemArray */

static HRESULT GetCount(Obj *array, uint32_t *count)
{
    *count = array->count;
    return S_OK;
}

static HRESULT GetItemAt(Obj *array, uint32_t index, Obj **item)
{
    *item = NULL;
    if (index >= array->count) return E_INVALIDARG;
    AddRef(*item = array->items[index]);
    return S_OK;
}

/* IFileOpenDialog */

static Obj *CurrentFolder(Obj *dialog)
{
    return dialog->folder ? dialog->folder : dialog->defaultFolder;
}

static HRESULT Show(Obj *dialog, void *owner)
{
    Obj *folder = CurrentFolder(dialog);
    fprintf(stderr, "Open dialog \"%s\", OK button \"%s\", folder %s, filters %s: choose %s %s\n",
            OR_NONE(dialog->title), OR_NONE(dialog->okLabel), folder ? folder->path : "(none)", OR_NONE(dialog->filters),
            dialog->options & FOS_ALLOWMULTISELECT ? "one or more" : "one", dialog->options & FOS_PICKFOLDERS ? "folders" : "files");

    const char *choice = getenv("UTILS_DIALOG_CHOICE");
    if (!choice || !*choice) return HRESULT_CANCELLED;
    Obj *results = New(arrayVtbl, &IID_IShellItemArray);
    char *names = strdup(choice), *rest, *name, *path;
    for (name = strtok_r(names, ":", &rest); name; name = strtok_r(NULL, ":", &rest))
    {
        /* a name alone is taken in the dialog's folder, as one typed into the dialog */
        if (*name == '/' || !folder) path = strdup(name);
        else asprintf(&path, "%s/%s", folder->path, name);
        results->items = realloc(results->items, (results->count + 1) * sizeof(Obj *));
        results->items[results->count++] = Item(path);
        if (!(dialog->options & FOS_ALLOWMULTISELECT)) break;
    }
    free(names);
    SetItem(&dialog->results, results);
    Release(results);
    return S_OK;
}

static HRESULT SetFileTypes(Obj *dialog, uint32_t count, const WCHAR **specs)
{
    size_t size;
    free(dialog->filters);
    FILE *f = open_memstream(&dialog->filters, &size);
    for (uint32_t i = 0; i < count; i++)
    {
        char *name = Utf8(specs[2 * i]), *spec = Utf8(specs[2 * i + 1]);
        fprintf(f, "%s%s (%s)", i ? ", " : "", name, spec);
        free(name);
        free(spec);
    }
    fclose(f);
    return S_OK;
}

static HRESULT SetOptions(Obj *dialog, uint32_t options)
{
    dialog->options = options;
    return S_OK;
}

static HRESULT GetOptions(Obj *dialog, uint32_t *options)
{
    *options = dialog->options;
    return S_OK;
}

static HRESULT SetDefaultFolder(Obj *dialog, Obj *item)
{
    SetItem(&dialog->defaultFolder, item);
    return S_OK;
}

static HRESULT SetFolder(Obj *dialog, Obj *item)
{
    SetItem(&dialog->folder, item);
    return S_OK;
}

static HRESULT GetFolder(Obj *dialog, Obj **item)
{
    if (!(*item = CurrentFolder(dialog))) return E_FAIL;
    AddRef(*item);
    return S_OK;
}

static HRESULT SetTitle(Obj *dialog, const WCHAR *title)
{
    SetString(&dialog->title, title);
    return S_OK;
}

static HRESULT SetOkButtonLabel(Obj *dialog, const WCHAR *label)
{
    SetString(&dialog->okLabel, label);
    return S_OK;
}

static HRESULT GetResults(Obj *dialog, Obj **array)
{
    if (!(*array = dialog->results)) return E_UNEXPECTED;
    AddRef(*array);
    return S_OK;
}

#define UNKNOWN (void *)QueryInterface, (void *)AddRef, (void *)Release
#define NOT_IMPLEMENTED (void *)NotImplemented

static void *dialogVtbl[28] =
{
    UNKNOWN, (void *)Show, (void *)SetFileTypes, NOT_IMPLEMENTED, NOT_IMPLEMENTED, NOT_IMPLEMENTED, NOT_IMPLEMENTED,
    (void *)SetOptions, (void *)GetOptions, (void *)SetDefaultFolder, (void *)SetFolder, (void *)GetFolder,
    NOT_IMPLEMENTED, NOT_IMPLEMENTED, NOT_IMPLEMENTED, (void *)SetTitle, (void *)SetOkButtonLabel, NOT_IMPLEMENTED,
    NOT_IMPLEMENTED, NOT_IMPLEMENTED, NOT_IMPLEMENTED, NOT_IMPLEMENTED, NOT_IMPLEMENTED, NOT_IMPLEMENTED, NOT_IMPLEMENTED,
    (void *)GetResults
};
static void *itemVtbl[6] = { UNKNOWN, NOT_IMPLEMENTED, NOT_IMPLEMENTED, (void *)GetDisplayName };
static void *arrayVtbl[9] =
{
    UNKNOWN, NOT_IMPLEMENTED, NOT_IMPLEMENTED, NOT_IMPLEMENTED, NOT_IMPLEMENTED, (void *)GetCount, (void *)GetItemAt
};

static HRESULT Hand(Obj *o, const GUID *iid, void **out)
{
    HRESULT hr = QueryInterface(o, iid, out);
    Release(o);
    return hr;
}

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    *out = NULL;
    if (memcmp(clsid, &CLSID_FileOpenDialog, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    return Hand(New(dialogVtbl, &IID_IFileOpenDialog), iid, out);
}

HRESULT SHCreateItemFromParsingName(const WCHAR *path, void *bindContext, const GUID *iid, void **out)
{
    struct stat st;
    char *p = Utf8(path);
    *out = NULL;
    if (stat(p, &st))
    {
        free(p);
        return HRESULT_FILE_NOT_FOUND;
    }
    return Hand(Item(p), iid, out);
}
