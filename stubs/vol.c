/* Stand-in for the host's native volume library (libvol), built as libvol.so for src/Program.csproj.
 * It holds only the members that the library calls, laid out as ../shared/DESIGN.md says. The host
 * is a 32-bit process: every pointer kept inside a structure is 4 bytes, so this file's malloc maps
 * each block below 2 GiB. */
#include <errno.h>
#include <string.h>
#include <sys/mman.h>

typedef unsigned int ptr32; /* a pointer kept in a 4-byte field */
#define P(field) ((void *)(unsigned long)(field))
#define I(pointer) ((ptr32)(unsigned long)(pointer))

/* The low heap: each block is mapped at the next free address from 0x10000000 up, its length in a
 * 16-byte header so that free can unmap it. */
static unsigned long next_address = 0x10000000;

static void *heap_alloc(unsigned int size) {
    unsigned long length = ((unsigned long)size + 16 + 4095) & ~4095UL;
    for (;;) {
        unsigned long address = __atomic_fetch_add(&next_address, length, __ATOMIC_RELAXED);
        if (address + length > 0x80000000UL) return 0;
        void *block = mmap((void *)address, length, PROT_READ | PROT_WRITE,
                           MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (block == MAP_FAILED) {
            if (errno == EEXIST) continue; /* taken by someone else: try the next address */
            return 0;
        }
        *(unsigned long *)block = length;
        return (char *)block + 16;
    }
}

static void heap_free(void *memory) {
    if (memory) munmap((char *)memory - 16, *(unsigned long *)((char *)memory - 16));
}

void *malloc(unsigned int size) { return heap_alloc(size); }
void free(void *memory) { heap_free(memory); }

/* Bytes of one value of a voxel type: 1 UINT8, 4 SINT16, 6 FLOAT32. */
static int type_bytes(int type) { return type == 1 ? 1 : type == 4 ? 2 : 4; }

/* A 3D array: plane pointers, then row pointers, then the voxels, in one zero-filled block. */
static ptr32 *new_3d_array(int width, int height, int depth, int element_bytes) {
    ptr32 *planes = heap_alloc(depth * 4 + depth * height * 4 + depth * height * width * element_bytes);
    if (!planes) return 0;
    ptr32 *rows = planes + depth;
    char *data = (char *)(rows + depth * height);
    for (int z = 0; z < depth; z++) {
        planes[z] = I(rows + z * height);
        for (int y = 0; y < height; y++) rows[z * height + y] = I(data + (z * height + y) * width * element_bytes);
    }
    return planes;
}

/* VolRawVolumeData: +0 size {width, height, depth, channels}, +4 voxel units, +8 voxel types,
 * +16 one 3D array per channel. */
typedef struct { ptr32 size, units, types, reserved, channels; } VolRawVolumeData;

void VOL_DeleteRawVolumeData(VolRawVolumeData *volume) {
    if (!volume) return;
    int *size = P(volume->size);
    ptr32 *channels = P(volume->channels);
    for (int channel = 0; channels && channel < size[3]; channel++) heap_free(P(channels[channel]));
    heap_free(channels);
    heap_free(P(volume->units));
    heap_free(P(volume->types));
    heap_free(size);
    heap_free(volume);
}

VolRawVolumeData *VOL_NewRawVolumeData(int *size, int *voxelUnits, int *voxelTypes) {
    VolRawVolumeData *volume = heap_alloc(sizeof(VolRawVolumeData));
    if (!volume) return 0;
    int *copy = heap_alloc(16), *units = heap_alloc(size[3] * 4), *types = heap_alloc(size[3] * 4);
    ptr32 *channels = heap_alloc(size[3] * 4);
    volume->size = I(copy);
    volume->units = I(units);
    volume->types = I(types);
    volume->channels = I(channels);
    if (!copy || !units || !types || !channels) {
        VOL_DeleteRawVolumeData(volume);
        return 0;
    }
    memcpy(copy, size, 16);
    for (int channel = 0; channel < size[3]; channel++) {
        units[channel] = voxelUnits[channel];
        types[channel] = voxelTypes[channel];
        channels[channel] = I(new_3d_array(size[0] * voxelUnits[channel], size[1], size[2], type_bytes(voxelTypes[channel])));
        if (!channels[channel]) {
            VOL_DeleteRawVolumeData(volume);
            return 0;
        }
    }
    return volume;
}

/* Trilinear interpolation, each coordinate clamped to [0, size - 1], rounded to the nearest short. */
short VOL_GetValueOf3DArraySINT16i(ptr32 *array, int width, int height, int depth, float x, float y, float z) {
    float at[3] = {x, y, z}, part[3];
    int size[3] = {width, height, depth}, low[3], high[3];
    for (int axis = 0; axis < 3; axis++) {
        float value = at[axis] < 0 ? 0 : at[axis] > size[axis] - 1 ? size[axis] - 1 : at[axis];
        low[axis] = (int)value;
        high[axis] = low[axis] + 1 < size[axis] ? low[axis] + 1 : low[axis];
        part[axis] = value - low[axis];
    }
    float sum = 0;
    for (int corner = 0; corner < 8; corner++) {
        int cx = corner & 1, cy = corner >> 1 & 1, cz = corner >> 2;
        float weight = (cx ? part[0] : 1 - part[0]) * (cy ? part[1] : 1 - part[1]) * (cz ? part[2] : 1 - part[2]);
        ptr32 *rows = P(array[cz ? high[2] : low[2]]);
        short *row = P(rows[cy ? high[1] : low[1]]);
        sum += weight * row[cx ? high[0] : low[0]];
    }
    return (short)(sum < 0 ? sum - 0.5f : sum + 0.5f);
}

/* 16 bytes of size, 8 per channel (unit and type), then every channel's voxels. */
int VOL_GetSerializedSizeOfRawVolumeData(VolRawVolumeData *volume) {
    int *size = P(volume->size), *units = P(volume->units), *types = P(volume->types);
    int bytes = 16;
    for (int channel = 0; channel < size[3]; channel++)
        bytes += 8 + size[0] * size[1] * size[2] * units[channel] * type_bytes(types[channel]);
    return bytes;
}

/* A 2D array: row pointers, then the elements, in one zero-filled block. */
ptr32 *VOL_New2DArray(int width, int height, int voxelType) {
    int bytes = type_bytes(voxelType);
    ptr32 *rows = heap_alloc(height * 4 + height * width * bytes);
    for (int y = 0; rows && y < height; y++) rows[y] = I((char *)(rows + height) + y * width * bytes);
    return rows;
}

void VOL_Delete2DArray(ptr32 *array, int width, int height, int voxelType) { heap_free(array); }

/* VolMatrix: +0 rows, +4 columns, +8 row-major data. VolVector: +0 length, +4 data. The data
 * follows the header in the same zero-filled block. */
typedef struct { int rows, columns; ptr32 data; } VolMatrix;
typedef struct { int length; ptr32 data; } VolVector;

VolMatrix *VOL_NewMatrix(int rows, int columns) {
    VolMatrix *matrix = heap_alloc(sizeof(VolMatrix) + rows * columns * 4);
    if (!matrix) return 0;
    matrix->rows = rows;
    matrix->columns = columns;
    matrix->data = I(matrix + 1);
    return matrix;
}

void VOL_DeleteMatrix(VolMatrix *matrix) { heap_free(matrix); }

VolVector *VOL_NewVector(int length) {
    VolVector *vector = heap_alloc(sizeof(VolVector) + length * 4);
    if (!vector) return 0;
    vector->length = length;
    vector->data = I(vector + 1);
    return vector;
}

void VOL_DeleteVector(VolVector *vector) { heap_free(vector); }

VolMatrix *VOL_GetTransposedMatrix(VolMatrix *matrix) {
    VolMatrix *result = VOL_NewMatrix(matrix->columns, matrix->rows);
    if (!result) return 0;
    float *from = P(matrix->data), *to = P(result->data);
    for (int row = 0; row < matrix->rows; row++)
        for (int column = 0; column < matrix->columns; column++) to[column * matrix->rows + row] = from[row * matrix->columns + column];
    return result;
}

static VolMatrix *multiply(VolMatrix *first, VolMatrix *second) {
    if (!first || !second || first->columns != second->rows) return 0;
    VolMatrix *result = VOL_NewMatrix(first->rows, second->columns);
    if (!result) return 0;
    float *a = P(first->data), *b = P(second->data), *product = P(result->data);
    for (int row = 0; row < result->rows; row++)
        for (int column = 0; column < result->columns; column++) {
            double sum = 0;
            for (int k = 0; k < first->columns; k++) sum += (double)a[row * first->columns + k] * b[k * second->columns + column];
            product[row * result->columns + column] = (float)sum;
        }
    return result;
}

VolMatrix *VOL_Multiply3Matrices(VolMatrix *first, VolMatrix *second, VolMatrix *third) {
    VolMatrix *product = multiply(first, second), *result = multiply(product, third);
    heap_free(product);
    return result;
}

void sgesv_(int *n, int *nrhs, float *a, int *lda, int *ipiv, float *b, int *ldb, int *info);

/* LAPACK's sgesv on copies; NULL when the shapes do not fit or the system is singular. */
VolVector *VOLnumerical_SolveLinearEquationsLU(VolMatrix *matrix, VolVector *vector) {
    int n = matrix->rows, one = 1, info = 1;
    if (matrix->columns != n || vector->length != n) return 0;
    VolVector *solution = VOL_NewVector(n);
    float *a = heap_alloc(n * n * 4), *data = P(matrix->data);
    int *pivots = heap_alloc(n * 4);
    if (solution && a && pivots) {
        for (int row = 0; row < n; row++)
            for (int column = 0; column < n; column++) a[column * n + row] = data[row * n + column]; /* LAPACK is column-major */
        memcpy(P(solution->data), P(vector->data), n * 4);
        sgesv_(&n, &one, a, &n, pivots, P(solution->data), &n, &info);
    }
    heap_free(a);
    heap_free(pivots);
    if (info != 0) {
        heap_free(solution);
        return 0;
    }
    return solution;
}

VolRawVolumeData *VOL_NewSingleChannelRawVolumeData(int *size, int voxelUnit, int voxelType) {
    int size4[4] = {size[0], size[1], size[2], 1};
    return VOL_NewRawVolumeData(size4, &voxelUnit, &voxelType);
}
