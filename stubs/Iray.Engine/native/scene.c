/*
 * Stand-in for the native render engine module: attribute sets, transactions, the scene database,
 * its export as text, and the MDL distiller. A transaction records each call as an operation on
 * one element; Commit applies them to the database in order, Cancel drops them.
 */
#include "engine.h"
#include <stdlib.h>
#include <string.h>

/* ---- attribute sets: each value copied by its type tag, owned by the set ---- */

enum { T_FLOAT32, T_FLOAT64, T_SINT32, T_UINT32, T_BOOLEAN, T_COLOR3F, T_COLOR4F, T_VECTOR2, T_VECTOR3,
       T_VECTOR4, T_STRING, T_REF, T_MATRIX44, T_STRINGARRAY };

static const char *type_names[] = { "float32", "float64", "sint32", "uint32", "boolean", "color3f", "color4f",
                                    "vector2", "vector3", "vector4", "string", "ref", "matrix44", "string[]" };
static const size_t type_sizes[] = { 4, 8, 4, 4, 1, 12, 16, 8, 12, 16, 0, 0, 64, 0 };  /* 0: text */

typedef struct { char *name; int type; void *value; } Attribute;
typedef struct { Attribute *items; int count, capacity; } AttributeSet;

AttributeSet *CreateAttributeSet(int count)
{
    AttributeSet *set = calloc(1, sizeof *set);
    set->capacity = count;
    set->items = calloc(count > 0 ? count : 1, sizeof *set->items);
    return set;
}

void AttributeSet_AddAttribute(AttributeSet *set, const char *name, int type, const void *value)
{
    if (set->count == set->capacity)
        set->items = realloc(set->items, ++set->capacity * sizeof *set->items);
    Attribute *attribute = &set->items[set->count++];
    attribute->name = str_dup(name);
    attribute->type = type;
    attribute->value = NULL;
    if (value) {
        size_t size = type_sizes[type] ? type_sizes[type] : strlen(value) + 1;
        attribute->value = memcpy(malloc(size), value, size);
    }
}

void DeleteAttributeSet(AttributeSet *set)
{
    for (int i = 0; i < set->count; i++) {
        free(set->items[i].name);
        free(set->items[i].value);
    }
    free(set->items);
    free(set);
}

/* The attribute as text: its type name, then its value. */
static char *format_attribute(const Attribute *attribute)
{
    char *text = NULL;
    size_t size;
    FILE *out = open_memstream(&text, &size);
    const float *f = attribute->value;
    int counts[] = { [T_COLOR3F] = 3, [T_COLOR4F] = 4, [T_VECTOR2] = 2, [T_VECTOR3] = 3, [T_VECTOR4] = 4, [T_MATRIX44] = 16 };
    fputs(type_names[attribute->type], out);
    if (!attribute->value)
        fputs(" null", out);
    else if (attribute->type == T_FLOAT32)
        fprintf(out, " %g", f[0]);
    else if (attribute->type == T_FLOAT64)
        fprintf(out, " %g", *(const double *)attribute->value);
    else if (attribute->type == T_SINT32)
        fprintf(out, " %d", *(const int *)attribute->value);
    else if (attribute->type == T_UINT32)
        fprintf(out, " %u", *(const unsigned *)attribute->value);
    else if (attribute->type == T_BOOLEAN)
        fputs(*(const unsigned char *)attribute->value ? " true" : " false", out);
    else if (attribute->type == T_STRING || attribute->type == T_REF || attribute->type == T_STRINGARRAY) {
        /* A string array arrives joined by newlines: each element is quoted on its own. */
        fputs(" \"", out);
        for (const char *c = attribute->value; *c; c++)
            if (*c == '\n')
                fputs("\" \"", out);
            else
                fputc(*c, out);
        fputc('"', out);
    } else
        for (int i = 0; i < counts[attribute->type]; i++)
            fprintf(out, " %g", f[i]);
    fclose(out);
    return text;
}

/* ---- elements and operations ---- */

/* section: 'f' field, 'a' attribute, 'm' group member, 'c' shader connection */
typedef struct { char section; char *key; char *text; } Entry;
typedef struct { char *name; char *kind; Entry *entries; int count; } Element;

enum { OP_DECLARE, OP_MODIFY, OP_DELETE };
/* In a modify operation, an entry without text removes that entry. */
typedef struct Op { int type; Element element; struct Op *next; } Op;
typedef struct { Op *first, *last; } Transaction;

static Element **database;
static int database_count;

static void element_clear(Element *element)
{
    for (int i = 0; i < element->count; i++) {
        free(element->entries[i].key);
        free(element->entries[i].text);
    }
    free(element->entries);
    element->entries = NULL;
    element->count = 0;
}

static void element_push(Element *element, char section, const char *key, char *text)
{
    element->entries = realloc(element->entries, (element->count + 1) * sizeof *element->entries);
    element->entries[element->count++] = (Entry){ section, str_dup(key), text };
}

/* Sets, replaces or (text NULL) removes the entry of that section and key. */
static void element_set(Element *element, const Entry *entry)
{
    for (int i = 0; i < element->count; i++) {
        Entry *e = &element->entries[i];
        if (e->section != entry->section || strcmp(e->key, entry->key))
            continue;
        free(e->text);
        if (entry->text) {
            e->text = strdup(entry->text);
            return;
        }
        free(e->key);
        memmove(e, e + 1, (element->count - i - 1) * sizeof *e);
        element->count--;
        return;
    }
    if (entry->text)
        element_push(element, entry->section, entry->key, strdup(entry->text));
}

static int database_index(const char *name)
{
    for (int i = 0; name && i < database_count; i++)
        if (!strcmp(database[i]->name, name))
            return i;
    return -1;
}

static void element_free(Element *element)
{
    element_clear(element);
    free(element->name);
    free(element->kind);
}

static void database_remove(int index)
{
    element_free(database[index]);
    free(database[index]);
    memmove(&database[index], &database[index + 1], (database_count - index - 1) * sizeof *database);
    database_count--;
}

static void apply(const Op *op)
{
    int index = database_index(op->element.name);
    if (op->type == OP_DELETE) {
        if (index >= 0)
            database_remove(index);
        return;
    }
    Element *element;
    if (index < 0) {
        element = calloc(1, sizeof *element);
        element->name = strdup(op->element.name);
        element->kind = str_dup(op->element.kind ? op->element.kind : "element");
        database = realloc(database, (database_count + 1) * sizeof *database);
        database[database_count++] = element;
    } else
        element = database[index];
    if (op->type == OP_DECLARE) {
        element_clear(element);
        free(element->kind);
        element->kind = strdup(op->element.kind);
    }
    for (int i = 0; i < op->element.count; i++)
        element_set(element, &op->element.entries[i]);
}

const char *db_kind(const char *name)
{
    int index = database_index(name);
    return index < 0 ? NULL : database[index]->kind;
}

const char *db_field(const char *name, const char *key)
{
    int index = database_index(name);
    for (int i = 0; index >= 0 && i < database[index]->count; i++)
        if (database[index]->entries[i].section == 'f' && !strcmp(database[index]->entries[i].key, key))
            return database[index]->entries[i].text;
    return NULL;
}

void db_clear(void)
{
    LOCK();
    while (database_count > 0)
        database_remove(database_count - 1);
    UNLOCK();
}

/* ---- recording ---- */

static Op *record(Transaction *transaction, int type, const char *name, const char *kind)
{
    Op *op = calloc(1, sizeof *op);
    op->type = type;
    op->element.name = str_dup(name);
    op->element.kind = str_dup(kind);
    if (transaction->last)
        transaction->last->next = op;
    else
        transaction->first = op;
    transaction->last = op;
    return op;
}

#define FIELD(op, key, ...) element_push(&(op)->element, 'f', key, str_printf(__VA_ARGS__))
#define BOOL_TEXT(b) ((b) ? "true" : "false")

static void field_string(Op *op, const char *key, const char *value)
{
    if (value)
        element_push(&op->element, 'f', key, strdup(value));
}

static void attributes(Op *op, const AttributeSet *set)
{
    for (int i = 0; set && i < set->count; i++)
        element_push(&op->element, 'a', set->items[i].name, format_attribute(&set->items[i]));
}

/* A list field: each item printed with format from values of width floats or ints. */
static void field_list(Op *op, const char *key, const void *values, int count, int width, int integers)
{
    char *text = NULL;
    size_t size;
    if (count <= 0)
        return;
    FILE *out = open_memstream(&text, &size);
    for (int i = 0; i < count * width; i++) {
        if (integers)
            fprintf(out, "%s%d", i == 0 ? "" : i % width ? " " : ", ", ((const int *)values)[i]);
        else
            fprintf(out, "%s%g", i == 0 ? "" : i % width ? " " : ", ", ((const float *)values)[i]);
    }
    fclose(out);
    element_push(&op->element, 'f', key, text);
}

static void drop(Transaction *transaction)
{
    while (transaction->first) {
        Op *op = transaction->first;
        transaction->first = op->next;
        element_free(&op->element);
        free(op);
    }
    transaction->last = NULL;
}

Transaction *Api_CreateTransaction(void)
{
    return calloc(1, sizeof(Transaction));
}

void TransactionApi_Destructor(Transaction *transaction)
{
    if (!transaction)
        return;
    drop(transaction);
    free(transaction);
}

void TransactionApi_Commit(Transaction *transaction)
{
    LOCK();
    for (const Op *op = transaction->first; op; op = op->next)
        apply(op);
    UNLOCK();
    drop(transaction);
}

void TransactionApi_Cancel(Transaction *transaction)
{
    drop(transaction);
}

/* ---- the scene elements ---- */

typedef struct { void *RGBEColorData, *LDRColorData, *HDRColorData; int Width, Height; } ImageStruct;
typedef struct { const char *Image; } TextureStruct;
typedef struct {
    unsigned char Orthographic;
    double FocalLength, Aperture, ClipMin, ClipMax, OffsetX, OffsetY;
    int ResolutionX, ResolutionY;
    double Aspect;
    int WindowXL, WindowXH, WindowYL, WindowYH, Frame;
    double FrameTime;
    unsigned char BackplateLensEffectsEnabled, BackplateTonemappingEnabled;
} CameraStruct;
typedef struct { const char *Attached; } InstanceStruct;
typedef struct { float AX, AY, AZ, BX, BY, BZ, CX, CY, CZ, DX, DY, DZ; int SrtCount; const float *SrtData; } InstanceTransformStruct;
typedef struct { float NormalX, NormalY, NormalZ, OriginX, OriginY, OriginZ; int ClipLight; } OptionsSectionPlaneStruct;
typedef struct { double FilterSize; int NumSectionPlanes; const OptionsSectionPlaneStruct *SectionPlanes; } OptionsStruct;
typedef struct {
    Float3 boundsMin, boundsMax, uvBoundsMin, uvBoundsMax;
    int priority, textureSpace, faces;
    const char *projectionReference;
} DecalStruct;
typedef struct { const char *FunctionDecl; } FunctionStruct;
typedef struct { const char *SurfaceGroup, *DisplacementGroup; } MaterialStruct;
typedef struct { const char *ShaderGraphDecl, *DeclSourceFile; } ShaderGraphStruct;
typedef struct {
    int NumVertices; const float *Vertices;
    int NumNormals; const float *Normals;
    int NumFaces; const int *Faces;
    int NumUVs; const float *UVs;
} TriangleMeshStruct;
typedef struct { int LightType, LightShape; double AreaSize, x, y; } LightStruct;
typedef struct { const char **Attached; int NumAttached; } GroupStruct;
typedef struct { const char *Options, *RootGroup, *CameraInstance; } SceneStruct;
typedef struct { int TextureWidth, TextureHeight; char *ShaderGraphDecl; } MDLDistillerData;

void TransactionApi_DeclareImage(Transaction *t, const char *name, ImageStruct image, AttributeSet *set)
{
    Op *op = record(t, OP_DECLARE, name, "image");
    FIELD(op, "RGBEColorData", "%s", image.RGBEColorData ? "set" : "none");
    FIELD(op, "LDRColorData", "%s", image.LDRColorData ? "set" : "none");
    FIELD(op, "HDRColorData", "%s", image.HDRColorData ? "set" : "none");
    FIELD(op, "Width", "%d", image.Width);
    FIELD(op, "Height", "%d", image.Height);
    attributes(op, set);
}

void TransactionApi_DeclareTexture(Transaction *t, const char *name, TextureStruct texture, AttributeSet *set)
{
    Op *op = record(t, OP_DECLARE, name, "texture");
    field_string(op, "Image", texture.Image);
    attributes(op, set);
}

static void camera(Transaction *t, int type, const char *name, const CameraStruct *c, const AttributeSet *set)
{
    Op *op = record(t, type, name, "camera");
    FIELD(op, "Orthographic", "%s", BOOL_TEXT(c->Orthographic));
    FIELD(op, "FocalLength", "%g", c->FocalLength);
    FIELD(op, "Aperture", "%g", c->Aperture);
    FIELD(op, "ClipMin", "%g", c->ClipMin);
    FIELD(op, "ClipMax", "%g", c->ClipMax);
    FIELD(op, "OffsetX", "%g", c->OffsetX);
    FIELD(op, "OffsetY", "%g", c->OffsetY);
    FIELD(op, "ResolutionX", "%d", c->ResolutionX);
    FIELD(op, "ResolutionY", "%d", c->ResolutionY);
    FIELD(op, "Aspect", "%g", c->Aspect);
    FIELD(op, "WindowXL", "%d", c->WindowXL);
    FIELD(op, "WindowXH", "%d", c->WindowXH);
    FIELD(op, "WindowYL", "%d", c->WindowYL);
    FIELD(op, "WindowYH", "%d", c->WindowYH);
    FIELD(op, "Frame", "%d", c->Frame);
    FIELD(op, "FrameTime", "%g", c->FrameTime);
    FIELD(op, "BackplateLensEffectsEnabled", "%s", BOOL_TEXT(c->BackplateLensEffectsEnabled));
    FIELD(op, "BackplateTonemappingEnabled", "%s", BOOL_TEXT(c->BackplateTonemappingEnabled));
    attributes(op, set);
}

void TransactionApi_DeclareCamera(Transaction *t, const char *name, CameraStruct c, AttributeSet *set)
{
    camera(t, OP_DECLARE, name, &c, set);
}

void TransactionApi_ModifyCamera(Transaction *t, const char *name, CameraStruct c, AttributeSet *set)
{
    camera(t, OP_MODIFY, name, &c, set);
}

void TransactionApi_ModifyCameraWindow(Transaction *t, const char *name, CameraStruct c, AttributeSet *set)
{
    Op *op = record(t, OP_MODIFY, name, "camera");
    FIELD(op, "WindowXL", "%d", c.WindowXL);
    FIELD(op, "WindowXH", "%d", c.WindowXH);
    FIELD(op, "WindowYL", "%d", c.WindowYL);
    FIELD(op, "WindowYH", "%d", c.WindowYH);
    attributes(op, set);
}

void TransactionApi_Reshape(Transaction *t, const char *camera, int width, int height)
{
    Op *op = record(t, OP_MODIFY, camera, "camera");
    FIELD(op, "ResolutionX", "%d", width);
    FIELD(op, "ResolutionY", "%d", height);
}

void TransactionApi_DeclareCameraEnvironment(Transaction *t, const char *camera, const char *environmentShader)
{
    field_string(record(t, OP_MODIFY, camera, "camera"), "environment", environmentShader);
}

void TransactionApi_SetBackplateFunction(Transaction *t, const char *camera, const char *function)
{
    field_string(record(t, OP_MODIFY, camera, "camera"), "backplate_function", function);
}

void TransactionApi_SetBackplateColor(Transaction *t, const char *camera, float r, float g, float b, float a)
{
    FIELD(record(t, OP_MODIFY, camera, "camera"), "backplate_color", "%g %g %g %g", r, g, b, a);
}

static void instance(Transaction *t, int type, const char *name, InstanceStruct instance, const AttributeSet *set)
{
    Op *op = record(t, type, name, "instance");
    field_string(op, "Attached", instance.Attached);
    attributes(op, set);
}

void TransactionApi_DeclareInstance(Transaction *t, const char *name, InstanceStruct i, AttributeSet *set)
{
    instance(t, OP_DECLARE, name, i, set);
}

void TransactionApi_ModifyInstance(Transaction *t, const char *name, InstanceStruct i, AttributeSet *set)
{
    instance(t, OP_MODIFY, name, i, set);
}

void TransactionApi_SetInstanceTransform(Transaction *t, const char *name, InstanceTransformStruct m)
{
    Op *op = record(t, OP_MODIFY, name, "instance");
    field_list(op, "transform", &m.AX, 4, 3, 0);
    field_list(op, "SrtData", m.SrtData, m.SrtCount, 1, 0);
}

void TransactionApi_CreateLightProfile(Transaction *t, const char *name, const char *lightShader, const char *file)
{
    Op *op = record(t, OP_DECLARE, name, "lightprofile");
    field_string(op, "shader", lightShader);
    field_string(op, "filename", file);
}

static void options(Transaction *t, int type, const char *name, const OptionsStruct *o, const AttributeSet *set)
{
    Op *op = record(t, type, name, "options");
    FIELD(op, "FilterSize", "%g", o->FilterSize);
    if (o->NumSectionPlanes > 0) {
        float planes[o->NumSectionPlanes][7];
        for (int i = 0; i < o->NumSectionPlanes; i++) {
            memcpy(planes[i], &o->SectionPlanes[i], 6 * sizeof(float));
            planes[i][6] = o->SectionPlanes[i].ClipLight;
        }
        field_list(op, "SectionPlanes", planes, o->NumSectionPlanes, 7, 0);
    }
    attributes(op, set);
}

void TransactionApi_DeclareOptions(Transaction *t, const char *name, OptionsStruct o, AttributeSet *set)
{
    options(t, OP_DECLARE, name, &o, set);
}

void TransactionApi_ModifyOptions(Transaction *t, const char *name, OptionsStruct o, AttributeSet *set)
{
    options(t, OP_MODIFY, name, &o, set);
}

void TransactionApi_SetCameraShutterTime(Transaction *t, const char *options, float minTime, float maxTime)
{
    FIELD(record(t, OP_MODIFY, options, "options"), "shutter", "%g %g", minTime, maxTime);
}

void TransactionApi_DeclareProjector(Transaction *t, const char *name, const char *instance, const char *shader)
{
    Op *op = record(t, OP_DECLARE, name, "projector");
    field_string(op, "instance", instance);
    field_string(op, "shader", shader);
}

static void decal(Transaction *t, int type, const char *name, const DecalStruct *d, const AttributeSet *set)
{
    Op *op = record(t, type, name, "decal");
    field_list(op, "boundsMin", &d->boundsMin, 1, 3, 0);
    field_list(op, "boundsMax", &d->boundsMax, 1, 3, 0);
    field_list(op, "uvBoundsMin", &d->uvBoundsMin, 1, 3, 0);
    field_list(op, "uvBoundsMax", &d->uvBoundsMax, 1, 3, 0);
    FIELD(op, "priority", "%d", d->priority);
    FIELD(op, "textureSpace", "%d", d->textureSpace);
    FIELD(op, "faces", "%d", d->faces);
    field_string(op, "projectionReference", d->projectionReference);
    attributes(op, set);
}

void TransactionApi_DeclareDecal(Transaction *t, const char *name, DecalStruct d, AttributeSet *set)
{
    decal(t, OP_DECLARE, name, &d, set);
}

void TransactionApi_ModifyDecal(Transaction *t, const char *name, DecalStruct d, AttributeSet *set)
{
    decal(t, OP_MODIFY, name, &d, set);
}

void TransactionApi_ModifyAttributes(Transaction *t, const char *name, AttributeSet *set)
{
    attributes(record(t, OP_MODIFY, name, NULL), set);
}

void TransactionApi_DeleteAttribute(Transaction *t, const char *name, const char *attribute)
{
    element_push(&record(t, OP_MODIFY, name, NULL)->element, 'a', attribute, NULL);
}

static void shader(Transaction *t, int type, const char *name, FunctionStruct f, const AttributeSet *set)
{
    Op *op = record(t, type, name, "shader");
    field_string(op, "FunctionDecl", f.FunctionDecl);
    attributes(op, set);
}

void TransactionApi_DeclareShader(Transaction *t, const char *name, FunctionStruct f, AttributeSet *set)
{
    shader(t, OP_DECLARE, name, f, set);
}

void TransactionApi_ModifyShader(Transaction *t, const char *name, FunctionStruct f, AttributeSet *set)
{
    shader(t, OP_MODIFY, name, f, set);
}

/* The target function's parameter takes the result of the function. */
void TransactionApi_CreateShaderConnection(Transaction *t, const char *function, const char *target, const char *parameter, const char *result)
{
    element_push(&record(t, OP_MODIFY, target, "shader")->element, 'c', parameter,
                 str_printf("%s%s%s", function, result ? "." : "", result ? result : ""));
}

void TransactionApi_RemoveShaderConnection(Transaction *t, const char *target, const char *parameter)
{
    element_push(&record(t, OP_MODIFY, target, "shader")->element, 'c', parameter, NULL);
}

static void material(Transaction *t, int type, const char *name, MaterialStruct m, const AttributeSet *set)
{
    Op *op = record(t, type, name, "material");
    field_string(op, "SurfaceGroup", m.SurfaceGroup);
    field_string(op, "DisplacementGroup", m.DisplacementGroup);
    attributes(op, set);
}

void TransactionApi_DeclareMaterial(Transaction *t, const char *name, MaterialStruct m, AttributeSet *set)
{
    material(t, OP_DECLARE, name, m, set);
}

void TransactionApi_ModifyMaterial(Transaction *t, const char *name, MaterialStruct m, AttributeSet *set)
{
    material(t, OP_MODIFY, name, m, set);
}

static void shader_graph(Transaction *t, int type, const char *name, ShaderGraphStruct g, const AttributeSet *set)
{
    Op *op = record(t, type, name, "shadergraph");
    field_string(op, "ShaderGraphDecl", g.ShaderGraphDecl);
    field_string(op, "DeclSourceFile", g.DeclSourceFile);
    attributes(op, set);
}

void TransactionApi_DeclareShaderGraph(Transaction *t, const char *name, ShaderGraphStruct g, AttributeSet *set)
{
    shader_graph(t, OP_DECLARE, name, g, set);
}

void TransactionApi_ModifyShaderGraph(Transaction *t, const char *name, ShaderGraphStruct g, AttributeSet *set)
{
    shader_graph(t, OP_MODIFY, name, g, set);
}

MDLDistillerData *CreateMDLDistiller(void)
{
    return calloc(1, sizeof(MDLDistillerData));
}

void DeleteMDLDistiller(MDLDistillerData *data)
{
    free(data->ShaderGraphDecl);
    free(data);
}

/* The texture size asked for, and the committed declaration of the shader graph (NULL when none). */
void TransactionApi_ProcessMDLDistiller(Transaction *t, const char *name, int width, int height, MDLDistillerData *data)
{
    LOCK();
    data->TextureWidth = width;
    data->TextureHeight = height;
    free(data->ShaderGraphDecl);
    data->ShaderGraphDecl = str_dup(db_field(name, "ShaderGraphDecl"));
    UNLOCK();
}

void TransactionApi_DeclareTriangleMesh(Transaction *t, const char *name, TriangleMeshStruct m, AttributeSet *set)
{
    Op *op = record(t, OP_DECLARE, name, "trianglemesh");
    field_list(op, "Vertices", m.Vertices, m.NumVertices, 3, 0);
    field_list(op, "Normals", m.Normals, m.NumNormals, 3, 0);
    field_list(op, "Faces", m.Faces, m.NumFaces, 3, 1);
    field_list(op, "UVs", m.UVs, m.NumUVs, 2, 0);
    attributes(op, set);
}

void TransactionApi_ModifyMeshUVs(Transaction *t, const char *name, TriangleMeshStruct m, AttributeSet *set)
{
    Op *op = record(t, OP_MODIFY, name, "trianglemesh");
    if (m.NumUVs > 0)
        field_list(op, "UVs", m.UVs, m.NumUVs, 2, 0);
    else
        element_push(&op->element, 'f', "UVs", NULL);
    attributes(op, set);
}

void TransactionApi_DeleteTriangleMesh(Transaction *t, const char *name)
{
    record(t, OP_DELETE, name, NULL);
}

void TransactionApi_Delete(Transaction *t, const char *name)
{
    record(t, OP_DELETE, name, NULL);
}

void TransactionApi_ModifyTriangleMeshDisplacability(Transaction *t, const char *name, int displaceable)
{
    FIELD(record(t, OP_MODIFY, name, "trianglemesh"), "displaceable", "%s", BOOL_TEXT(displaceable));
}

void TransactionApi_ModifyTriangleMeshApprox(Transaction *t, const char *name, float maxEdgeLength)
{
    FIELD(record(t, OP_MODIFY, name, "trianglemesh"), "approx_max_edge_length", "%g", maxEdgeLength);
}

static void light(Transaction *t, int type, const char *name, LightStruct l, const AttributeSet *set)
{
    Op *op = record(t, type, name, "light");
    FIELD(op, "LightType", "%d", l.LightType);
    FIELD(op, "LightShape", "%d", l.LightShape);
    FIELD(op, "AreaSize", "%g", l.AreaSize);
    FIELD(op, "x", "%g", l.x);
    FIELD(op, "y", "%g", l.y);
    attributes(op, set);
}

void TransactionApi_DeclareLight(Transaction *t, const char *name, LightStruct l, AttributeSet *set)
{
    light(t, OP_DECLARE, name, l, set);
}

void TransactionApi_ModifyLight(Transaction *t, const char *name, LightStruct l, AttributeSet *set)
{
    light(t, OP_MODIFY, name, l, set);
}

static void group(Transaction *t, int type, const char *name, GroupStruct g, const AttributeSet *set)
{
    Op *op = record(t, type, name, "group");
    for (int i = 0; i < g.NumAttached; i++)
        element_push(&op->element, 'm', g.Attached[i], strdup(""));
    attributes(op, set);
}

void TransactionApi_DeclareGroup(Transaction *t, const char *name, GroupStruct g, AttributeSet *set)
{
    group(t, OP_DECLARE, name, g, set);
}

void TransactionApi_ModifyGroup(Transaction *t, const char *name, GroupStruct g, AttributeSet *set)
{
    group(t, OP_MODIFY, name, g, set);
}

void TransactionApi_GroupInstanceInsert(Transaction *t, const char *name, const char *instance)
{
    element_push(&record(t, OP_MODIFY, name, "group")->element, 'm', instance, strdup(""));
}

void TransactionApi_GroupInstanceDelete(Transaction *t, const char *name, const char *instance)
{
    element_push(&record(t, OP_MODIFY, name, "group")->element, 'm', instance, NULL);
}

static void scene(Transaction *t, int type, const char *name, SceneStruct s)
{
    Op *op = record(t, type, name, "scene");
    field_string(op, "Options", s.Options);
    field_string(op, "RootGroup", s.RootGroup);
    field_string(op, "CameraInstance", s.CameraInstance);
}

void TransactionApi_DeclareScene(Transaction *t, const char *name, SceneStruct s)
{
    scene(t, OP_DECLARE, name, s);
}

void TransactionApi_ModifyScene(Transaction *t, const char *name, SceneStruct s)
{
    scene(t, OP_MODIFY, name, s);
}

/* Writes the committed database as text: search paths, elements, then the render statement. */
void TransactionApi_ExportToMI(Transaction *t, const char *filename, const char *world, const char *cameraInstance, const char *options)
{
    FILE *out = fopen(filename, "w");
    if (!out)
        return;
    LOCK();
    for (int i = 0; i < shader_paths.count; i++)
        fprintf(out, "shader_path \"%s\"\n", shader_paths.items[i]);
    for (int i = 0; i < resource_paths.count; i++)
        fprintf(out, "resource_path \"%s\"\n", resource_paths.items[i]);
    for (int i = 0; i < database_count; i++) {
        const Element *element = database[i];
        fprintf(out, "\n%s \"%s\"\n", element->kind, element->name);
        for (int j = 0; j < element->count; j++) {
            const Entry *e = &element->entries[j];
            if (e->section == 'f')
                fprintf(out, "  %s %s\n", e->key, e->text);
            else if (e->section == 'a')
                fprintf(out, "  attribute \"%s\" %s\n", e->key, e->text);
            else if (e->section == 'm')
                fprintf(out, "  member \"%s\"\n", e->key);
            else
                fprintf(out, "  connection \"%s\" %s\n", e->key, e->text);
        }
        fprintf(out, "end %s\n", element->kind);
    }
    fprintf(out, "\nrender \"%s\" \"%s\" \"%s\"\n", world, cameraInstance, options);
    UNLOCK();
    fclose(out);
}
