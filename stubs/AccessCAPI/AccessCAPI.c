/*
 * Stand-in for AccessCAPI.dll, the native repository library that Repository.cs binds: the
 * real one can't be had here, so this small replacement, built as an ELF shared object named
 * AccessCAPI.dll, keeps the repository in memory and writes it out as XML or binary.
 *
 * Class and template types, prototypes, lists, texts and blobs are kept in creation order
 * under their ids (a taken id keeps its first item), each in the region open when it was
 * created (ArtBeginRegionWithId; region 0 otherwise). Member sizes: Byte, UnsignedByte 1;
 * Word, UnsignedWord 2; QWord, UnsignedQWord, Double 8; Reference, ListReference 5 (u32 id +
 * presence byte); other types 4; times the array size. A derived type's record holds its
 * own members only; its base id stays in its entry. Records come in little-endian, as
 * BinaryWriter writes them.
 *
 * ArtExport writes what lies in the listed regions (NumRegions 0: all) in the sections that
 * Flags select, in this order: class types (0x1), template types (0x2), prototypes (0x4),
 * lists (0x4), texts (0x10), blobs (0x20).
 *
 * XML (ExportFormat 0), UTF-8, indented by two spaces a level:
 *   <Repository Version="17" Bundle="0">
 *     <ClassTypes>  <Class Id="0xFFF1" Name="FlowFragment" Base="none" Size="37">
 *                     <Member Name="Connections" Type="ListReference" Count="1" Offset="0"/>
 *     <TemplateTypes>  <Template Id="0x0002" Name=".." Base="0x0001" Size="..">
 *                        <Member .../>  (members added before any feature)
 *                        <Feature Name=".."><Member .../></Feature>
 *     <Prototypes>  <Prototype Id="0x0000002A" Class="0xFFF1" Template="none">
 *                     <Class><Member Name="Parent">0x00000007</Member>...</Class>
 *                     <Template>...</Template>  (only with a template)
 *     <Lists>  <List Id="0x.." Count="2"><Ref Flag="1">0x..</Ref>...</List>
 *     <Texts>  <Text Id="0x..">XML-escaped text</Text>
 *     <Blobs>  <Blob Id="0x.." Size="3">0A0B0C</Blob>
 *   Member values: numbers in decimal; TextId, BlobId, PrototypeId, InstanceId,
 *   ListPrototypeId, ListInstanceId, ScriptReference as 0x%08X; Reference and ListReference
 *   as their id, or "none" when the presence byte is 0. Array elements are separated by
 *   spaces, but Byte and UnsignedByte arrays are written as hex bytes.
 *
 * Binary (ExportFormat 1): numbers in the byte order of BinEncoding (0 little, 1 big endian);
 * a prototype record is swapped member by member and element by element (a Reference's id
 * only; the presence byte stays). str16 = u16 byte count + UTF-8 bytes, no NUL.
 *   header:     "ACCS", u16 version 17, u16 bundle id, u32 flags (Flags without
 *               NonBlocking), u32 block size
 *   each selected section: u32 count, then count entries of
 *   class types
 *   and template types: u16 id, u16 base (0xFFFF none), u32 size, str16 name,
 *               u32 feature count, feature count x str16 (always 0 for classes),
 *               u32 member count, each member: str16 name, u8 AccessDataType,
 *               u32 array size, u32 offset, u16 feature index (0xFFFF none)
 *   prototypes: u32 id, u16 class id, u16 template id (0xFFFF none), class record (class
 *               size bytes), template record (template size bytes, only with a template)
 *   lists:      u32 id, u32 count, count x (u32 id, u8 flag)
 *   texts:      u32 id, u32 byte count, UTF-8 bytes (no NUL)
 *   blobs:      u32 id, u32 size, the bytes
 *   The header and every section are followed by zeros up to the next multiple of the block
 *   size (block size 0: no padding).
 */
#define _GNU_SOURCE
#include <locale.h>
#include <pthread.h>
#include <stdatomic.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define VERSION      17
#define NO_TYPE      0xFFFF
#define NON_BLOCKING 0x80000000u

enum {
    Byte, UnsignedByte, Word, UnsignedWord, DWord, UnsignedDWord, QWord, UnsignedQWord,
    Float, Double, TextId, BlobId, PrototypeId, InstanceId, ListPrototypeId, ListInstanceId,
    Reference, ListReference, ScriptReference
};

static const char *const type_names[] = {
    "Byte", "UnsignedByte", "Word", "UnsignedWord", "DWord", "UnsignedDWord", "QWord",
    "UnsignedQWord", "Float", "Double", "TextId", "BlobId", "PrototypeId", "InstanceId",
    "ListPrototypeId", "ListInstanceId", "Reference", "ListReference", "ScriptReference"
};

#pragma pack(push, 1)
typedef struct {
    uint32_t PrototypeId;
    uint16_t ClassId, TemplateId;
    void *pClassData, *pTemplateData;
} AccessObject;

typedef struct {
    uint32_t PrototypeId, Count;
    void *pReferences;
} AccessReferenceList;
#pragma pack(pop)

typedef struct {
    uint32_t BlockSizeByte, Flags, NumRegions;
    uint16_t *pRegions;
    int BinEncoding, ExportFormat;
    uint16_t BundleId;
} AccessExportConfig;

typedef struct {
    char *name;
    int type, feature;                  /* feature: index into Type.features, -1: none */
    uint32_t count, offset;
} Member;

typedef struct {
    uint16_t id, base;
    uint32_t size, nfeatures, nmembers;
    char *name, **features;
    Member *members;
} Type;

/* Prototypes, lists and blobs are single allocations with their bytes behind the header. */
typedef struct {
    AccessObject rec;                   /* first, so the item is the record handed out */
    const Type *cls, *tpl;
} Proto;

typedef struct { uint32_t size; uint8_t data[]; } Blob;

/* Items in creation order, found by id through an open-addressing index of entry + 1. */
typedef struct { uint32_t id; uint16_t region; void *item; } Entry;
typedef struct { Entry *entries; size_t count, cap, *slots, nslots; } Table;

/* An export's own copy of its file name and config (pRegions included). */
typedef struct { char *file; AccessExportConfig cfg; } Job;
typedef struct { FILE *f; bool xml, big; uint64_t pos; } Out;

static const struct {
    const char *name;
    uint16_t id;
    struct { const char *name; int type; } members[9];
} default_classes[] = {
    { "FlowFragment", 0xFFF1, { { "Connections", ListReference }, { "Parent", Reference },
        { "Children", ListReference }, { "Attachments", ListReference }, { "Image", Reference },
        { "Name", TextId }, { "TechnicalName", TextId }, { "Description", TextId } } },
    { "Dialog", 0xFFD1, { { "Connections", ListReference }, { "Parent", Reference },
        { "Children", ListReference }, { "Attachments", ListReference }, { "Image", Reference },
        { "Name", TextId }, { "TechnicalName", TextId }, { "Description", TextId } } },
    { "DialogFragment", 0xFFDF, { { "Connections", ListReference }, { "Parent", Reference },
        { "Actor", Reference }, { "TechnicalName", TextId }, { "StageDirections", TextId },
        { "Text", TextId }, { "PreviewText", TextId } } },
    { "Entity", 0xFFEE, { { "Attachments", ListReference }, { "Image", Reference },
        { "Name", TextId }, { "TechnicalName", TextId }, { "Description", TextId } } },
    { "Hub", 0xFF0F, { { "Connections", ListReference }, { "Parent", Reference },
        { "Name", TextId }, { "TechnicalName", TextId }, { "Description", TextId } } },
    { "Jump", 0xFFF0, { { "Parent", Reference }, { "Connection", Reference },
        { "Name", TextId }, { "TechnicalName", TextId }, { "Description", TextId } } },
    { "Asset", 0xFFA5, { { "Name", TextId }, { "TechnicalName", TextId },
        { "Description", TextId }, { "MimeType", TextId }, { "AssetType", UnsignedByte },
        { "Data", BlobId } } },
    { "Location", 0xFF10, { { "ScaleX", Float }, { "ScaleY", Float }, { "Image", Reference },
        { "Name", TextId }, { "TechnicalName", TextId }, { "Description", TextId },
        { "Children", ListReference } } },
    { "Zone", 0xFF70, { { "Image", Reference }, { "Name", TextId }, { "TechnicalName", TextId },
        { "Description", TextId }, { "Points", BlobId }, { "Children", ListReference },
        { "ShapeType", UnsignedByte } } },
    { "Path", 0xFF9A, { { "StartZone", Reference }, { "TargetZone", Reference },
        { "Image", Reference }, { "Name", TextId }, { "TechnicalName", TextId },
        { "Description", TextId }, { "Points", BlobId } } },
    { "Spot", 0xFF59, { { "Image", Reference }, { "Name", TextId }, { "TechnicalName", TextId },
        { "Description", TextId } } },
    { "Link", 0xFF11, { { "Target", Reference }, { "Name", TextId }, { "TechnicalName", TextId },
        { "Description", TextId } } },
    { "ConnectionPart", 0xFFC0, { { "Label", TextId }, { "SourcePinLabel", Reference },
        { "TargetPinLabel", Reference }, { "Target", Reference } } },
};

/* Every entry point but the two export queries holds the lock and first waits for a running
 * export, so the export thread reads the repository while nobody changes it. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Table classes, templates, protos, lists, texts, blobs;
static Type *pending;                   /* the type between Begin...Type and End...Type */
static uint16_t region;
static pthread_t worker;
static bool worker_started;
static atomic_bool running;
static _Atomic float progress;

static void enter(void)
{
    pthread_mutex_lock(&lock);
    if (worker_started) {
        pthread_join(worker, NULL);
        worker_started = false;
    }
}

static void leave(void)
{
    pthread_mutex_unlock(&lock);
}

/* ---- tables ---- */

static size_t slot_of(const Table *t, uint32_t id)
{
    size_t mask = t->nslots - 1, i = (id * 2654435761u) & mask;
    while (t->slots[i] && t->entries[t->slots[i] - 1].id != id)
        i = (i + 1) & mask;
    return i;
}

static void *lookup(const Table *t, uint32_t id)
{
    size_t s = t->nslots ? t->slots[slot_of(t, id)] : 0;
    return s ? t->entries[s - 1].item : NULL;
}

static void insert(Table *t, uint32_t id, void *item)
{
    if (t->count == t->cap) {
        t->cap = t->cap ? 2 * t->cap : 64;
        t->entries = realloc(t->entries, t->cap * sizeof *t->entries);
        t->nslots = 2 * t->cap;
        free(t->slots);
        t->slots = calloc(t->nslots, sizeof *t->slots);
        for (size_t i = 0; i < t->count; i++)
            t->slots[slot_of(t, t->entries[i].id)] = i + 1;
    }
    t->entries[t->count] = (Entry){ id, region, item };
    t->slots[slot_of(t, id)] = ++t->count;
}

static void drop(Table *t, void (*destroy)(void *))
{
    for (size_t i = 0; i < t->count; i++)
        destroy(t->entries[i].item);
    free(t->entries);
    free(t->slots);
    *t = (Table){ 0 };
}

static void *find(const Table *t, uint32_t id)
{
    enter();
    void *item = lookup(t, id);
    leave();
    return item;
}

/* Keeps a new item under its id, or frees it and returns the item that has the id. */
static void *add(Table *t, uint32_t id, void *item)
{
    enter();
    void *kept = lookup(t, id);
    if (kept)
        free(item);
    else
        insert(t, id, kept = item);
    leave();
    return kept;
}

static void free_type(void *p)
{
    Type *t = p;
    if (!t)
        return;
    for (uint32_t i = 0; i < t->nmembers; i++)
        free(t->members[i].name);
    for (uint32_t i = 0; i < t->nfeatures; i++)
        free(t->features[i]);
    free(t->members);
    free(t->features);
    free(t->name);
    free(t);
}

static void clear_all(void)
{
    drop(&classes, free_type);
    drop(&templates, free_type);
    drop(&protos, free);
    drop(&lists, free);
    drop(&texts, free);
    drop(&blobs, free);
}

static void set_region(uint16_t id)
{
    enter();
    region = id;
    leave();
}

/* ---- types ---- */

static uint32_t type_size(int type)
{
    switch (type) {
    case Byte: case UnsignedByte: return 1;
    case Word: case UnsignedWord: return 2;
    case QWord: case UnsignedQWord: case Double: return 8;
    case Reference: case ListReference: return 5;
    default: return 4;
    }
}

static void add_feature(Type *t, const char *name)
{
    t->features = realloc(t->features, (t->nfeatures + 1) * sizeof *t->features);
    t->features[t->nfeatures++] = strdup(name);
}

static void add_member(Type *t, const char *name, int type, uint32_t count, int feature)
{
    t->members = realloc(t->members, (t->nmembers + 1) * sizeof *t->members);
    t->members[t->nmembers++] = (Member){ strdup(name), type, feature, count, t->size };
    t->size += type_size(type) * count;
}

static Type *new_type(const Table *table, uint16_t base)
{
    Type *t = calloc(1, sizeof *t);
    t->base = base;
    if (base != NO_TYPE && !lookup(table, base))
        fprintf(stderr, "AccessCAPI: unknown base type 0x%04X\n", base);
    return t;
}

static void register_type(Table *table, Type *t, const char *name, uint16_t id)
{
    t->id = id;
    t->name = strdup(name);
    if (lookup(table, id))
        free_type(t);
    else
        insert(table, id, t);
}

static void begin_type(const Table *table, uint16_t base)
{
    enter();
    free_type(pending);
    pending = new_type(table, base);
    leave();
}

static void end_type(Table *table, const char *name, uint16_t id)
{
    enter();
    register_type(table, pending, name, id);
    pending = NULL;
    leave();
}

static uint32_t size_of(const Table *table, uint16_t id)
{
    const Type *t = find(table, id);
    return t ? t->size : 0;
}

/* ---- prototype data ---- */

static void store(uint32_t id, bool in_template, const uint8_t *data, int size)
{
    enter();
    Proto *p = lookup(&protos, id);
    const Type *t = !p ? NULL : in_template ? p->tpl : p->cls;
    const char *what = in_template ? "template" : "class";
    if (!t) {
        fprintf(stderr, "AccessCAPI: prototype 0x%08X has no %s to store data for\n", id, what);
    } else {
        uint8_t *dst = in_template ? p->rec.pTemplateData : p->rec.pClassData;
        uint32_t n = (uint32_t)size < t->size ? (uint32_t)size : t->size;
        if ((uint32_t)size != t->size)
            fprintf(stderr, "AccessCAPI: prototype 0x%08X: %d bytes of %s data, %s 0x%04X has %u\n",
                    id, size, what, what, t->id, t->size);
        memcpy(dst, data, n);
        memset(dst + n, 0, t->size - n);
    }
    leave();
}

static uint64_t get_le(const uint8_t *p, uint32_t width)
{
    uint64_t v = 0;
    while (width--)
        v = v << 8 | p[width];
    return v;
}

/* ---- export: binary ---- */

static void put(Out *o, const void *p, size_t size)
{
    fwrite(p, 1, size, o->f);
    o->pos += size;
}

static void put_uint(Out *o, uint64_t v, uint32_t width)
{
    uint8_t b[8];
    for (uint32_t i = 0; i < width; i++)
        b[o->big ? width - 1 - i : i] = (uint8_t)(v >> 8 * i);
    put(o, b, width);
}

/* A byte count of count_width bytes, then the bytes. */
static void put_counted(Out *o, const void *p, size_t size, uint32_t count_width)
{
    put_uint(o, size, count_width);
    put(o, p, size);
}

static void put_ref(Out *o, const uint8_t *p)
{
    put_uint(o, get_le(p, 4), 4);
    put_uint(o, p[4], 1);
}

static void pad(Out *o, uint32_t block)
{
    while (block && o->pos % block)
        put_uint(o, 0, 1);
}

static void put_record(Out *o, const Type *t, const uint8_t *data)
{
    for (uint32_t i = 0; i < t->nmembers; i++) {
        uint32_t width = type_size(t->members[i].type);
        for (uint32_t k = 0; k < t->members[i].count; k++, data += width) {
            if (width == 5)
                put_ref(o, data);
            else
                put_uint(o, get_le(data, width), width);
        }
    }
}

/* ---- export: XML ---- */

static void xml_escaped(FILE *f, const char *s)
{
    for (; *s; s++) {
        switch (*s) {
        case '&': fputs("&amp;", f); break;
        case '<': fputs("&lt;", f); break;
        case '>': fputs("&gt;", f); break;
        case '"': fputs("&quot;", f); break;
        default: fputc(*s, f);
        }
    }
}

static void xml_type_id(FILE *f, const char *attr, uint16_t id)
{
    if (id == NO_TYPE)
        fprintf(f, " %s=\"none\"", attr);
    else
        fprintf(f, " %s=\"0x%04X\"", attr, id);
}

static void xml_value(FILE *f, int type, const uint8_t *p)
{
    uint32_t width = type_size(type);
    uint64_t v = get_le(p, width == 5 ? 4 : width);
    uint32_t u32 = (uint32_t)v;
    float x;
    double d;
    if ((type == Reference || type == ListReference) && !p[4]) {
        fputs("none", f);
        return;
    }
    switch (type) {
    case Byte: fprintf(f, "%d", (int8_t)v); break;
    case UnsignedByte: case UnsignedWord: case UnsignedDWord: fprintf(f, "%u", u32); break;
    case Word: fprintf(f, "%d", (int16_t)v); break;
    case DWord: fprintf(f, "%d", (int32_t)v); break;
    case QWord: fprintf(f, "%lld", (long long)v); break;
    case UnsignedQWord: fprintf(f, "%llu", (unsigned long long)v); break;
    case Float: memcpy(&x, &u32, 4); fprintf(f, "%.9g", x); break;
    case Double: memcpy(&d, &v, 8); fprintf(f, "%.17g", d); break;
    default: fprintf(f, "0x%08X", u32);         /* ids, and the id of a present reference */
    }
}

static void xml_record(FILE *f, const char *tag, const Type *t, const uint8_t *data)
{
    fprintf(f, "      <%s>\n", tag);
    for (uint32_t i = 0; i < t->nmembers; i++) {
        const Member *m = &t->members[i];
        uint32_t width = type_size(m->type);
        fputs("        <Member Name=\"", f);
        xml_escaped(f, m->name);
        fputs("\">", f);
        for (uint32_t k = 0; k < m->count; k++) {
            const uint8_t *p = data + m->offset + k * width;
            if (width == 1 && m->count > 1) {
                fprintf(f, "%02X", *p);
            } else {
                if (k)
                    fputc(' ', f);
                xml_value(f, m->type, p);
            }
        }
        fputs("</Member>\n", f);
    }
    fprintf(f, "      </%s>\n", tag);
}

/* ---- export: items, one writer per kind for both formats; tag is the XML element ---- */

static void write_type(Out *o, const Entry *e, const char *tag)
{
    const Type *t = e->item;
    if (!o->xml) {
        put_uint(o, t->id, 2);
        put_uint(o, t->base, 2);
        put_uint(o, t->size, 4);
        put_counted(o, t->name, strlen(t->name), 2);
        put_uint(o, t->nfeatures, 4);
        for (uint32_t i = 0; i < t->nfeatures; i++)
            put_counted(o, t->features[i], strlen(t->features[i]), 2);
        put_uint(o, t->nmembers, 4);
        for (uint32_t i = 0; i < t->nmembers; i++) {
            put_counted(o, t->members[i].name, strlen(t->members[i].name), 2);
            put_uint(o, t->members[i].type, 1);
            put_uint(o, t->members[i].count, 4);
            put_uint(o, t->members[i].offset, 4);
            put_uint(o, (uint16_t)t->members[i].feature, 2);
        }
        return;
    }
    fprintf(o->f, "    <%s Id=\"0x%04X\" Name=\"", tag, t->id);
    xml_escaped(o->f, t->name);
    fputc('"', o->f);
    xml_type_id(o->f, "Base", t->base);
    fprintf(o->f, " Size=\"%u\">\n", t->size);
    for (int feature = -1; feature < (int)t->nfeatures; feature++) {
        if (feature >= 0) {
            fputs("      <Feature Name=\"", o->f);
            xml_escaped(o->f, t->features[feature]);
            fputs("\">\n", o->f);
        }
        for (uint32_t i = 0; i < t->nmembers; i++) {
            const Member *m = &t->members[i];
            if (m->feature != feature)
                continue;
            fprintf(o->f, "%*s<Member Name=\"", feature < 0 ? 6 : 8, "");
            xml_escaped(o->f, m->name);
            fprintf(o->f, "\" Type=\"%s\" Count=\"%u\" Offset=\"%u\"/>\n", type_names[m->type],
                    m->count, m->offset);
        }
        if (feature >= 0)
            fputs("      </Feature>\n", o->f);
    }
    fprintf(o->f, "    </%s>\n", tag);
}

static void write_proto(Out *o, const Entry *e, const char *tag)
{
    const Proto *p = e->item;
    if (!o->xml) {
        put_uint(o, e->id, 4);
        put_uint(o, p->rec.ClassId, 2);
        put_uint(o, p->rec.TemplateId, 2);
        put_record(o, p->cls, p->rec.pClassData);
        if (p->tpl)
            put_record(o, p->tpl, p->rec.pTemplateData);
        return;
    }
    fprintf(o->f, "    <%s Id=\"0x%08X\" Class=\"0x%04X\"", tag, e->id, p->rec.ClassId);
    xml_type_id(o->f, "Template", p->rec.TemplateId);
    fputs(">\n", o->f);
    xml_record(o->f, "Class", p->cls, p->rec.pClassData);
    if (p->tpl)
        xml_record(o->f, "Template", p->tpl, p->rec.pTemplateData);
    fprintf(o->f, "    </%s>\n", tag);
}

static void write_list(Out *o, const Entry *e, const char *tag)
{
    const AccessReferenceList *l = e->item;
    const uint8_t *refs = l->pReferences;
    if (!o->xml) {
        put_uint(o, e->id, 4);
        put_uint(o, l->Count, 4);
        for (uint32_t i = 0; i < l->Count; i++)
            put_ref(o, refs + 5 * i);
        return;
    }
    fprintf(o->f, "    <%s Id=\"0x%08X\" Count=\"%u\">\n", tag, e->id, l->Count);
    for (uint32_t i = 0; i < l->Count; i++)
        fprintf(o->f, "      <Ref Flag=\"%u\">0x%08X</Ref>\n", refs[5 * i + 4],
                (uint32_t)get_le(refs + 5 * i, 4));
    fprintf(o->f, "    </%s>\n", tag);
}

static void write_text(Out *o, const Entry *e, const char *tag)
{
    const char *text = e->item;
    if (!o->xml) {
        put_uint(o, e->id, 4);
        put_counted(o, text, strlen(text), 4);
        return;
    }
    fprintf(o->f, "    <%s Id=\"0x%08X\">", tag, e->id);
    xml_escaped(o->f, text);
    fprintf(o->f, "</%s>\n", tag);
}

static void write_blob(Out *o, const Entry *e, const char *tag)
{
    const Blob *b = e->item;
    if (!o->xml) {
        put_uint(o, e->id, 4);
        put_counted(o, b->data, b->size, 4);
        return;
    }
    fprintf(o->f, "    <%s Id=\"0x%08X\" Size=\"%u\">", tag, e->id, b->size);
    for (uint32_t i = 0; i < b->size; i++)
        fprintf(o->f, "%02X", b->data[i]);
    fprintf(o->f, "</%s>\n", tag);
}

/* ---- export: file ---- */

static const struct {
    uint32_t flag;
    const Table *table;
    const char *tag, *item_tag;
    void (*write)(Out *, const Entry *, const char *);
} sections[] = {
    { 0x01, &classes,   "ClassTypes",    "Class",     write_type },
    { 0x02, &templates, "TemplateTypes", "Template",  write_type },
    { 0x04, &protos,    "Prototypes",    "Prototype", write_proto },
    { 0x04, &lists,     "Lists",         "List",      write_list },
    { 0x10, &texts,     "Texts",         "Text",      write_text },
    { 0x20, &blobs,     "Blobs",         "Blob",      write_blob },
};

static bool selected(const AccessExportConfig *cfg, uint16_t r)
{
    for (uint32_t i = 0; i < cfg->NumRegions; i++)
        if (cfg->pRegions[i] == r)
            return true;
    return cfg->NumRegions == 0;
}

static void write_file(Out *o, const AccessExportConfig *cfg)
{
    size_t total = 0, done = 0;
    for (size_t s = 0; s < sizeof sections / sizeof *sections; s++)
        if (cfg->Flags & sections[s].flag)
            total += sections[s].table->count;

    if (o->xml) {
        fprintf(o->f, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
                "<Repository Version=\"%d\" Bundle=\"%u\">\n", VERSION, cfg->BundleId);
    } else {
        put(o, "ACCS", 4);
        put_uint(o, VERSION, 2);
        put_uint(o, cfg->BundleId, 2);
        put_uint(o, cfg->Flags & ~NON_BLOCKING, 4);
        put_uint(o, cfg->BlockSizeByte, 4);
        pad(o, cfg->BlockSizeByte);
    }
    for (size_t s = 0; s < sizeof sections / sizeof *sections; s++) {
        const Table *t = sections[s].table;
        uint32_t count = 0;
        if (!(cfg->Flags & sections[s].flag))
            continue;
        for (size_t i = 0; i < t->count; i++)
            count += selected(cfg, t->entries[i].region);
        if (o->xml)
            fprintf(o->f, "  <%s>\n", sections[s].tag);
        else
            put_uint(o, count, 4);
        for (size_t i = 0; i < t->count; i++) {
            if (selected(cfg, t->entries[i].region))
                sections[s].write(o, &t->entries[i], sections[s].item_tag);
            atomic_store(&progress, (float)++done / total);
        }
        if (o->xml)
            fprintf(o->f, "  </%s>\n", sections[s].tag);
        else
            pad(o, cfg->BlockSizeByte);
    }
    if (o->xml)
        fputs("</Repository>\n", o->f);
}

static void *run_export(void *arg)
{
    Job *job = arg;
    locale_t c_locale = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
    locale_t old_locale = uselocale(c_locale);      /* decimal points in the XML */
    Out o = { fopen(job->file, "wb"), job->cfg.ExportFormat == 0, job->cfg.BinEncoding == 1, 0 };

    if (!o.f) {
        fprintf(stderr, "AccessCAPI: cannot open %s for writing\n", job->file);
    } else {
        write_file(&o, &job->cfg);
        bool failed = ferror(o.f) != 0;
        if (fclose(o.f) != 0 || failed)
            fprintf(stderr, "AccessCAPI: writing %s failed\n", job->file);
    }
    uselocale(old_locale);
    freelocale(c_locale);
    free(job->cfg.pRegions);
    free(job->file);
    free(job);
    atomic_store(&progress, 1.0f);
    atomic_store(&running, false);
    return NULL;
}

/* ---- entry points ---- */

void ArtShutdown(void)
{
    enter();
    clear_all();
    free_type(pending);
    pending = NULL;
    region = 0;
    leave();
}

bool ArtInitialize(short version, unsigned char flags)
{
    (void)flags;
    if (version != VERSION)
        return false;
    ArtShutdown();
    return true;
}

void ArtClearRepository(void)
{
    enter();
    clear_all();
    leave();
}

void ArtRegisterDefaultClasses(void)
{
    enter();
    for (size_t i = 0; i < sizeof default_classes / sizeof *default_classes; i++) {
        if (lookup(&classes, default_classes[i].id))
            continue;
        Type *t = new_type(&classes, NO_TYPE);
        for (int k = 0; default_classes[i].members[k].name; k++)
            add_member(t, default_classes[i].members[k].name, default_classes[i].members[k].type,
                       1, -1);
        register_type(&classes, t, default_classes[i].name, default_classes[i].id);
    }
    leave();
}

void ArtAddClassMember(const char *name, int type, int arraySize)
{
    enter();
    add_member(pending, name, type, arraySize, -1);
    leave();
}

void ArtAddTemplateFeature(const char *name)
{
    enter();
    add_feature(pending, name);
    leave();
}

void ArtAddTemplateMember(const char *name, int type, int arraySize)
{
    enter();
    add_member(pending, name, type, arraySize, (int)pending->nfeatures - 1);
    leave();
}

void ArtBeginRegionWithId(uint16_t id) { set_region(id); }
void ArtEndRegion(void) { set_region(0); }
void ArtBeginClassType(uint16_t base) { begin_type(&classes, base); }
void ArtEndClassType(const char *name, uint16_t id) { end_type(&classes, name, id); }
uint32_t ArtGetClassSizeByte(uint16_t id) { return size_of(&classes, id); }
void ArtBeginTemplateType(uint16_t base) { begin_type(&templates, base); }
void ArtEndTemplateType(const char *name, uint16_t id) { end_type(&templates, name, id); }
uint32_t ArtGetTemplateSizeByte(uint16_t id) { return size_of(&templates, id); }

/* The existing record for a taken id; NULL for an unknown class or template (0xFFFF: none). */
AccessObject *ArtCreatePrototype(uint32_t id, uint16_t classId, uint16_t templateId)
{
    enter();
    Proto *p = lookup(&protos, id);
    const Type *cls = lookup(&classes, classId);
    const Type *tpl = templateId == NO_TYPE ? NULL : lookup(&templates, templateId);
    if (!p && cls && (tpl || templateId == NO_TYPE)) {
        p = calloc(1, sizeof *p + cls->size + (tpl ? tpl->size : 0));
        uint8_t *data = (uint8_t *)(p + 1);
        p->rec = (AccessObject){ id, classId, templateId, data, tpl ? data + cls->size : NULL };
        p->cls = cls;
        p->tpl = tpl;
        insert(&protos, id, p);
    }
    leave();
    return p ? &p->rec : NULL;
}

AccessReferenceList *ArtCreateListPrototype(uint32_t id, const uint8_t *data, uint32_t count)
{
    AccessReferenceList *l = malloc(sizeof *l + 5 * (size_t)count);
    *l = (AccessReferenceList){ id, count, l + 1 };
    memcpy(l + 1, data, 5 * (size_t)count);
    return add(&lists, id, l);
}

void ArtCreateBlob(uint32_t id, const uint8_t *data, uint32_t size)
{
    Blob *b = malloc(sizeof *b + size);
    b->size = size;
    memcpy(b->data, data, size);
    add(&blobs, id, b);
}

void ArtCreateText(uint32_t id, const char *text) { add(&texts, id, strdup(text)); }

void ArtStorePrototypeClassData(uint32_t id, const uint8_t *data, int size)
{
    store(id, false, data, size);
}

void ArtStorePrototypeTemplateData(uint32_t id, const uint8_t *data, int size)
{
    store(id, true, data, size);
}

AccessObject *ArtGetPrototype(uint32_t id) { return find(&protos, id); }   /* rec comes first */
const char *ArtGetText(uint32_t id) { return find(&texts, id); }
bool ArtIsPrototypeRegistered(uint32_t id) { return find(&protos, id) != NULL; }
bool ArtIsListPrototypeRegistered(uint32_t id) { return find(&lists, id) != NULL; }
bool ArtIsTextRegistered(uint32_t id) { return find(&texts, id) != NULL; }
bool ArtIsBlobRegistered(uint32_t id) { return find(&blobs, id) != NULL; }

AccessExportConfig ArtGetDefaultExportConfig(int format)
{
    return (AccessExportConfig){ 16, 0xFF, 0, NULL, 0, format, 0 };
}

void ArtExport(const char *fileName, const AccessExportConfig *config)
{
    size_t regions_size = config->NumRegions * sizeof *config->pRegions;
    enter();
    Job *job = malloc(sizeof *job);
    job->file = strdup(fileName);
    job->cfg = *config;
    job->cfg.pRegions = regions_size ? memcpy(malloc(regions_size), config->pRegions, regions_size)
                                     : NULL;
    atomic_store(&progress, 0.0f);
    atomic_store(&running, true);
    if (!(config->Flags & NON_BLOCKING) || pthread_create(&worker, NULL, run_export, job) != 0)
        run_export(job);
    else
        worker_started = true;
    leave();
}

float ArtGetExportProgress(void) { return atomic_load(&progress); }
bool ArtGetExportDone(void) { return !atomic_load(&running); }
