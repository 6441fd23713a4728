internal partial class Module {
    /// <summary>
    /// Returns a function pointer that takes the distance first and c second. Any kernel outside
    /// 0..3, negative values included, selects the multi-quadric function.
    /// </summary>
    public static unsafe delegate*<float, float, float> rbf_function(int kernel) {
        // 0 bi-harmonic, 1 thin-plate spline, 2 tri-harmonic, 3 gaussian, 4 multi-quadric.
        return kernel switch {
            0 => &bi_harmonic_function,
            1 => &thin_plate_spline_function,
            2 => &tri_harmonic_function,
            3 => &gaussian_function,
            _ => &multi_quadric_function,
        };
    }
    /// <summary>
    /// Euclidean distance between two points of three floats each; for example, (0, 0, 0) and (3,
    /// 4, 0) give 5.
    /// </summary>
    public static unsafe float rbf_distance(float* first, float* second) {
        float dx = first[0] - second[0];
        float dy = first[1] - second[1];
        float dz = first[2] - second[2];
        return (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
    /// <summary>
    /// Layout: +0 count, +4 kernel, +8 c, +12 and +16 the solution's own copies of the points and
    /// values, +20 weights, +24 solved flag. Because the inputs are copied, the caller may free its
    /// arrays afterwards. The flag starts at 0, so interpolation returns 0 until a reconstruction
    /// succeeds.
    /// </summary>
    public static unsafe VolRbfSolution3D* VOLrbf_NewRbfSolution3D(int num_points, VolVector3D* points, float* values, int kernel, float c) {
        VolRbfSolution3D* solution = (VolRbfSolution3D*)malloc(28u);
        if (solution == null) {
            return null;
        }
        void* copiedPoints = malloc((uint)(num_points * 12));
        void* copiedValues = malloc((uint)(num_points * 4));
        System.Buffer.MemoryCopy(points, copiedPoints, num_points * 12, num_points * 12);
        System.Buffer.MemoryCopy(values, copiedValues, num_points * 4, num_points * 4);
        *(int*)solution = num_points;
        *(int*)((nint)solution + 4) = kernel;
        *(float*)((nint)solution + 8) = c;
        *(int*)((nint)solution + 12) = (int)copiedPoints;
        *(int*)((nint)solution + 16) = (int)copiedValues;
        // One weight per point, then a0, ax, ay, az of the linear part.
        *(int*)((nint)solution + 20) = (int)malloc((uint)((num_points + 4) * 4));
        *(int*)((nint)solution + 24) = 0;
        return solution;
    }
    /// <summary>
    /// Builds and solves a square system of count + 4 rows; for example, 10 points give a 14 x 14
    /// system. On success the solution goes to +20 and the flag to 1. If the solve fails, both are
    /// left as they were.
    /// </summary>
    public static unsafe void VOLrbf_RbfReconstruction3D(VolRbfSolution3D* solution) {
        int count = *(int*)solution;
        delegate*<float, float, float> function = rbf_function(*(int*)((nint)solution + 4));
        float c = *(float*)((nint)solution + 8);
        float* points = (float*)*(int*)((nint)solution + 12);
        float* values = (float*)*(int*)((nint)solution + 16);
        int size = count + 4;
        VolMatrix* matrix = VOL_NewMatrix(size, size);
        VolVector* right = VOL_NewVector(size);
        float* elements = (float*)*(int*)((nint)matrix + 8);
        float* rightData = (float*)*(int*)((nint)right + 4);
        // [phi(|pi - pj|, c)  P; P^T 0] (w; a) = (f; 0) with P = (1, x, y, z).
        for (int i = 0; i < count; i++) {
            for (int j = 0; j < count; j++) {
                elements[i * size + j] = function(rbf_distance(points + i * 3, points + j * 3), c);
            }
            // One chained assignment fills column count of row i and, symmetrically, column i of
            // row count. The lower-right 4 x 4 block and right-hand entries count..count+3 are not
            // written here.
            elements[i * size + count] = elements[count * size + i] = 1f;
            for (int axis = 0; axis < 3; axis++) {
                elements[i * size + count + 1 + axis] = elements[(count + 1 + axis) * size + i] = points[i * 3 + axis];
            }
            rightData[i] = values[i];
        }
        // The solved vector holds the count weights followed by a0, ax, ay, az, matching the
        // layout reserved at +20.
        VolVector* weights = VOLnumerical_SolveLinearEquationsLU(matrix, right);
        if (weights != null) {
            System.Buffer.MemoryCopy((void*)*(int*)((nint)weights + 4), (void*)*(int*)((nint)solution + 20), size * 4, size * 4);
            *(int*)((nint)solution + 24) = 1;
            VOL_DeleteVector(weights);
        }
        VOL_DeleteMatrix(matrix);
        VOL_DeleteVector(right);
    }
    /// <summary>
    /// Computes a0 + ax x + ay y + az z + sum of w_i * phi(|p - p_i|, c). The cost grows linearly
    /// with count.
    /// </summary>
    public static unsafe float VOLrbf_RbfInterpolation3D(VolRbfSolution3D* solution, VolVector3D* position) {
        // An unsolved system interpolates nothing.
        if (*(int*)((nint)solution + 24) != 1) {
            return 0f;
        }
        int count = *(int*)solution;
        delegate*<float, float, float> function = rbf_function(*(int*)((nint)solution + 4));
        float c = *(float*)((nint)solution + 8);
        float* points = (float*)*(int*)((nint)solution + 12);
        float* weights = (float*)*(int*)((nint)solution + 20);
        float* at = (float*)position;
        float sum = weights[count] + weights[count + 1] * at[0] + weights[count + 2] * at[1] + weights[count + 3] * at[2];
        for (int i = 0; i < count; i++) {
            sum += weights[i] * function(rbf_distance(at, points + i * 3), c);
        }
        return sum;
    }
    /// <summary>
    /// Fits a tensor at each listed voxel and builds one RBF solution per tensor component from the
    /// voxels whose fit succeeded. The result holds count at +0, kernel at +4 and six solution
    /// pointers at +8..+28.
    /// </summary>
    public static unsafe TensorInterPolator* new_tensor_interpolator(VolDtiData* dti_data, VolIntVector3D* voxels, int num_voxels, int kernel, float c) {
        VolDiffusionTensorData* DTdata = VOLdti_NewDiffusionTensorData(dti_data);
        if (DTdata == null) {
            return null;
        }
        TensorInterPolator* interpolator = (TensorInterPolator*)malloc(32u);
        float* points = (float*)malloc((uint)(num_voxels * 12));
        // Six rows of num_voxels values: Dxx, Dyy, Dzz, Dxy, Dxz, Dyz.
        float* components = (float*)malloc((uint)(num_voxels * 24));
        // count never exceeds num_voxels. Points are packed into the first count slots, while each
        // component row keeps a stride of num_voxels.
        int count = 0;
        for (int voxel = 0; voxel < num_voxels; voxel++) {
            int* at = (int*)((nint)voxels + voxel * 12);
            // A voxel whose fit fails is left out.
            if (VOLdti_CalcDiffusionTensorAtVoxel(dti_data, DTdata, (VolIntVector3D*)at) != 0) {
                for (int axis = 0; axis < 3; axis++) {
                    points[count * 3 + axis] = at[axis];
                }
                for (int component = 0; component < 6; component++) {
                    // Reads +20..+40 in the order VOLdti_SetDiffusionTensorData writes them: Dxx,
                    // Dyy, Dzz, Dxy, Dxz, Dyz.
                    components[component * num_voxels + count] = *(float*)((nint)DTdata + 20 + component * 4);
                }
                count++;
            }
        }
        *(int*)interpolator = count;
        *(int*)((nint)interpolator + 4) = kernel;
        // The six reconstructions run on six threads.
        pthread_t_** threads = stackalloc pthread_t_*[6];
        for (int component = 0; component < 6; component++) {
            // VOLrbf_NewRbfSolution3D copies the first count points and values before the thread
            // starts, so the solutions no longer read the buffers freed below.
            VolRbfSolution3D* solution = VOLrbf_NewRbfSolution3D(count, (VolVector3D*)points, components + component * num_voxels, kernel, c);
            *(int*)((nint)interpolator + 8 + component * 4) = (int)solution;
            pthread_create(threads + component, null, &RbfReconstructionThread, solution);
        }
        // All six threads are joined before the interpolator is returned, so each solution's
        // thread has finished.
        for (int component = 0; component < 6; component++) {
            pthread_join(threads[component], null);
        }
        free(points);
        free(components);
        VOLdti_DeleteDiffusionTensorData(DTdata);
        return interpolator;
    }
}
