internal partial class Module {
    /// <summary>
    /// Every native entry point in this class binds to the library named vol, including malloc and
    /// free, which the buffer and pair routines below pair with each other for their blocks.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void* malloc(uint size);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void free(void* memory);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void VOL_DeleteRawVolumeData(VolRawVolumeData* volume);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe short VOL_GetValueOf3DArraySINT16i(void*** array, int width, int height, int depth, float x, float y, float z);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int VOL_GetSerializedSizeOfRawVolumeData(VolRawVolumeData* volume);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int VOL_SerializeRawVolumeData(VolRawVolumeData* volume, void* destination);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe VolRawVolumeData* VOL_GetRawVolumeDataFromSerializedData(void* source);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe float VOL_NormalizeVector3D(VolVector3D* vector);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe uint VOL_ThresholdingBySingleFloat32Value(VolRawVolumeData* volume, int channel, float threshold);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe float VOL_InnerProduct3D(VolVector3D* first, VolVector3D* second);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe float VOL_VectorLength3D(VolVector3D* vector);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int VOL_AddNewChannelOfRawVolumeData(VolRawVolumeData* volume, VolRawVolumeData* source, int channel);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int pthread_join(pthread_t_* thread, void** result);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int pthread_create(pthread_t_** thread, void* attributes, delegate* unmanaged<void*, void*> start, void* arg);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe VolRawVolumeData* VOL_NewSingleChannelRawVolumeData(VolIntSize3D* size, int voxelUnit, int voxelType);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void VOL_DeleteVector3D(VolVector3D* vector);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int VOL_CountForegroundVoxelsOfBinaryVolume(VolRawVolumeData* volume, int channel);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void VOL_DeleteMatrix(VolMatrix* matrix);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe VolMatrix* VOL_Multiply3Matrices(VolMatrix* first, VolMatrix* second, VolMatrix* third);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe VolMatrix* VOL_GetTransposedMatrix(VolMatrix* matrix);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe VolMatrix* VOL_NewMatrix(int rows, int columns);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int VOL_ExportRawVolumeData(sbyte* fileName, VolRawVolumeData* volume);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe VolRawVolumeData* VOL_NewRawVolumeData(VolIntSize4D* size, int* voxelUnits, int* voxelTypes);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void** VOL_New2DArray(int width, int height, int voxelType);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe VolVector* VOL_NewVector(int length);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void VOL_DeleteVector(VolVector* vector);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void VOL_Delete2DArray(void** array, int width, int height, int voxelType);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe VolVector* VOLnumerical_SolveLinearEquations(VolMatrix* matrix, VolVector* vector);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe VolVector2D* VOL_NewVector2D(float x, float y);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void VOL_DeleteVector2D(VolVector2D* vector);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe VolVector* VOLnumerical_SolveLinearEquationsLU(VolMatrix* matrix, VolVector* vector);
    [System.Runtime.InteropServices.DllImport("vol")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe VolVector3D* VOL_NewVector3D(float x, float y, float z);
    /// <summary>
    /// Fills the header of a DTI block by raw byte offsets: the total channel count at 4, the So
    /// channel count at 8, b-values from 12, gradient vectors from 1036, and a valid flag at 4112.
    /// </summary>
    public static unsafe void VOLdti_SetPropertiesOfDiffusionTensorImageData(VolDtiData* dti_data, int num_DTI_channels, int num_So_channels, float* b_values, VolVector3D* MPG_vectors) {
        // Only the channels that are not So channels count toward the accepted range. For example,
        // 7 total with 1 So gives 6, the smallest count accepted.
        int numDwiChannels = num_DTI_channels - num_So_channels;
        // On rejection, a non-null block keeps its old counts and arrays but gets its flag cleared
        // to 0; a null block is left alone.
        if (dti_data != null && b_values != null && MPG_vectors != null && numDwiChannels >= 6 && numDwiChannels <= 129) {
            *(int*)((nint)dti_data + 4) = num_DTI_channels;
            *(int*)((nint)dti_data + 8) = num_So_channels;
            // The b-value block spans the 1024 bytes between offsets 12 and 1036, room for 256
            // floats.
            float* bValues = (float*)((nint)dti_data + 12);
            // Gradients are packed as three consecutive floats per channel.
            float* gradients = (float*)((nint)dti_data + 1036);
            // The bound is read back from offset 4, just set to num_DTI_channels, so every channel
            // is copied, So channels included.
            for (int channel = 0; channel < *(int*)((nint)dti_data + 4); channel++) {
                // MPG_vectors is walked with a 12-byte stride, one x, y, z triple per channel.
                float* source = (float*)((nint)MPG_vectors + channel * 12);
                bValues[channel] = b_values[channel];
                gradients[channel * 3] = source[0];
                gradients[channel * 3 + 1] = source[1];
                gradients[channel * 3 + 2] = source[2];
            }
            *(int*)((nint)dti_data + 4112) = 1;
        } else if (dti_data != null) {
            *(int*)((nint)dti_data + 4112) = 0;
        }
    }
    /// <summary>
    /// Diagonalization runs only when the tensor calculation returns nonzero; otherwise the result
    /// is 0 and DTdata is not diagonalized.
    /// </summary>
    public static unsafe int VOLdti_CalcAndDiagnalizeDiffusionTensor(VolDtiData* dti_data, VolDiffusionTensorData* DTdata, VolVector3D* position) {
        if (VOLdti_CalcDiffusionTensor(dti_data, DTdata, position) != 0) {
            return VOLdti_DiagonalizeDiffusionTensorData(DTdata);
        }
        return 0;
    }
    /// <summary>
    /// Same as the variant above, but takes an integer voxel position instead of a float one.
    /// </summary>
    public static unsafe int VOLdti_CalcAndDiagnalizeDiffusionTensorAtVoxel(VolDtiData* dti_data, VolDiffusionTensorData* DTdata, VolIntVector3D* position) {
        if (VOLdti_CalcDiffusionTensorAtVoxel(dti_data, DTdata, position) != 0) {
            return VOLdti_DiagonalizeDiffusionTensorData(DTdata);
        }
        return 0;
    }
    /// <summary>
    /// Computes -ln(S / S0) / b for one channel at a float position, where S0 is the mean of the So
    /// channels. For example, an S0 mean of 1000, S = 500 and b = 1000 give ln(0.5) = -0.693, so
    /// the result is about 0.000693.
    /// </summary>
    public static unsafe float VOLdti_GetADCofSingleDWI(VolDtiData* dti_data, VolVector3D* position, int ch_id) {
        float x = *(float*)position;
        float y = *(float*)((nint)position + 4);
        float z = *(float*)((nint)position + 8);
        // The first field of the DTI block points to the raw volume; the volume's first field
        // points to its width, height and depth.
        VolRawVolumeData* volume = (VolRawVolumeData*)*(int*)dti_data;
        int* size = (int*)*(int*)volume;
        int width = size[0];
        int height = size[1];
        int depth = size[2];
        // The table of per-channel 3D arrays sits at offset 16 of the volume; channel indices
        // below are used as direct indices into it.
        int* channels = (int*)*(int*)((nint)volume + 16);
        int numSoChannels = *(int*)((nint)dti_data + 8);
        double soSum = 0d;
        // The So channels are taken to be the first numSoChannels entries. With zero So channels
        // the mean below is 0/0, NaN, and so is the result.
        for (int channel = 0; channel < numSoChannels; channel++) {
            soSum += VOL_GetValueOf3DArraySINT16i((void***)channels[channel], width, height, depth, x, y, z);
        }
        double dwiValue = VOL_GetValueOf3DArraySINT16i((void***)channels[ch_id], width, height, depth, x, y, z);
        // The divisor is b_values[ch_id], read from offset 12 plus 4 bytes per channel.
        return (float)System.Math.Log(dwiValue / (soSum / numSoChannels)) * (-1f / *(float*)(ch_id * 4 + (nint)dti_data + 12));
    }
    /// <summary>
    /// Returns the b-value at index num_So_channels, the first channel after the So channels. With
    /// one So channel, it reads offset 16.
    /// </summary>
    public static unsafe float VOLdti_GetUniformBvalueOfDTI(VolDtiData* dti_data) {
        return *(float*)(*(int*)((nint)dti_data + 8) * 4 + (nint)dti_data + 12);
    }
    /// <summary>
    /// Each channel adds 16 bytes, one b-value float plus a three-float gradient, on top of the
    /// volume's own size and two fixed 8-byte terms. For example, 7 channels and a 1000-byte volume
    /// give 1000 + 8 + 112 + 8 = 1128.
    /// </summary>
    public static unsafe uint VOLdti_GetSerializedSizeOfDiffusionTensorImageData(VolDtiData* dti_data) {
        return (uint)(VOL_GetSerializedSizeOfRawVolumeData((VolRawVolumeData*)*(int*)dti_data) + 8 + *(int*)((nint)dti_data + 4) * 16 + 8);
    }
    /// <summary>
    /// Dispatches on the first int of the context. A value of 345 grows by voxel value on the raw
    /// volume alone, 654 grows by FA using the whole DTI block, and any other value does nothing.
    /// </summary>
    public static unsafe void VOLdti_RegionGrowing(VolDtiData* dti_data, VolDtiRegionGrowingContext* rg_context) {
        int method = *(int*)rg_context;
        if (method != 345) {
            if (method == 654) {
                grow_region_by_FA(dti_data, rg_context);
            }
        } else {
            grow_region_by_value((VolRawVolumeData*)*(int*)dti_data, rg_context);
        }
    }
    /// <summary>
    /// The size is a constant 80 bytes whatever the context holds.
    /// </summary>
    public static unsafe uint VOLdti_GetSerializedSizeOfRegionGrowingContextCore(VolDtiRegionGrowingContext* rg_context) {
        return 80u;
    }
    public static unsafe void VOLdti_DeleteFibeTrakBuffer(VolFibeTrakBuffer* FTBdata) {
        delete_fibetrak_buffer(FTBdata);
    }
    /// <summary>
    /// Builds a 52-byte header that stores maxNodes as a short at offset 2, so values above 32767
    /// do not survive. It also holds a short node count at 0, six node arrays and four node-mark
    /// slots.
    /// </summary>
    public static unsafe VolTrakLineBuffer* new_trakline_buffer(int maxNodes) {
        // Each node array gets 4 bytes per node, so maxNodes = 100 gives six 400-byte arrays.
        VolTrakLineBuffer* buffer = (VolTrakLineBuffer*)malloc(52u);
        if (buffer == null) {
            return null;
        }
        *(short*)((nint)buffer + 2) = (short)maxNodes;
        uint arraySize = (uint)(maxNodes * 4);
        // Offsets 4, 8, 12, 16, 20 and 24 give the six array slots.
        for (int offset = 4; offset <= 24; offset += 4) {
            void* array = malloc(arraySize);
            *(int*)((nint)buffer + offset) = (int)array;
            // Returns null as soon as any one of the six arrays cannot be allocated, after freeing
            // the arrays already allocated and the buffer.
            if (array == null) {
                // Stops before the current offset, whose slot holds the failed null allocation.
                for (int prior = 4; prior < offset; prior += 4) {
                    free((void*)*(int*)((nint)buffer + prior));
                }
                free(buffer);
                return null;
            }
        }
        *(short*)buffer = 0;
        // The four mark slots at 36 to 48 start as null. Their arrays come only from
        // add_node_mark_to_trakline_buffer, and delete_trakline_buffer relies on the nulls to skip
        // unset slots.
        for (int mark = 0; mark < 4; mark++) {
            *(int*)((nint)buffer + 36 + mark * 4) = 0;
        }
        return buffer;
    }
    /// <summary>
    /// Frees each non-null node array and mark array, then the header; TLBdata itself must not be
    /// null.
    /// </summary>
    public static unsafe void delete_trakline_buffer(VolTrakLineBuffer* TLBdata) {
        for (int offset = 4; offset <= 24; offset += 4) {
            void* array = (void*)*(int*)((nint)TLBdata + offset);
            if (array != null) {
                free(array);
            }
        }
        for (int mark = 0; mark < 4; mark++) {
            void* nodeMark = (void*)*(int*)((nint)TLBdata + 36 + mark * 4);
            if (nodeMark != null) {
                free(nodeMark);
            }
        }
        free(TLBdata);
    }
    /// <summary>
    /// Attaches four node-mark arrays to a buffer, all or none.
    /// </summary>
    public static unsafe void add_node_mark_to_trakline_buffer(VolTrakLineBuffer* TLBdata) {
        int failed = 0;
        for (int mark = 0; mark < 4; mark++) {
            // Each array gets two bytes per unit of the short at offset 0, the field
            // new_trakline_buffer sets as the node count. A value of 50 gives four 100-byte
            // arrays.
            void* nodeMark = malloc((uint)(*(short*)TLBdata << 1));
            *(int*)((nint)TLBdata + 36 + mark * 4) = (int)nodeMark;
            if (nodeMark == null) {
                failed = 1;
            }
        }
        // If any of the four allocations fails, all four are released together rather than keeping
        // a partial set, and their pointers are cleared so that the delete routine skips them.
        if (failed != 0) {
            for (int mark = 0; mark < 4; mark++) {
                void* nodeMark = (void*)*(int*)((nint)TLBdata + 36 + mark * 4);
                if (nodeMark != null) {
                    free(nodeMark);
                    *(int*)((nint)TLBdata + 36 + mark * 4) = 0;
                }
            }
        }
    }
    /// <summary>
    /// Allocates a 28-byte pair, copies the seed's x, y and z into offsets 8 to 16, and leaves both
    /// buffer slots null.
    /// </summary>
    public static unsafe VolTrakLinePair* new_trakline_pair(VolVector3D* seed_position) {
        VolTrakLinePair* pair = (VolTrakLinePair*)malloc(28u);
        if (pair == null) {
            return null;
        }
        *(int*)((nint)pair + 24) = 0;
        *(int*)((nint)pair + 20) = 0;
        *(float*)((nint)pair + 8) = *(float*)seed_position;
        *(float*)((nint)pair + 12) = *(float*)((nint)seed_position + 4);
        *(float*)((nint)pair + 16) = *(float*)((nint)seed_position + 8);
        return pair;
    }
    /// <summary>
    /// Either buffer slot may be null, for example on a pair just made by new_trakline_pair.
    /// </summary>
    public static unsafe void delete_trakline_pair(VolTrakLinePair* TLPdata) {
        VolTrakLineBuffer* forward = (VolTrakLineBuffer*)*(int*)((nint)TLPdata + 20);
        if (forward != null) {
            delete_trakline_buffer(forward);
        }
        VolTrakLineBuffer* backward = (VolTrakLineBuffer*)*(int*)((nint)TLPdata + 24);
        if (backward != null) {
            delete_trakline_buffer(backward);
        }
        free(TLPdata);
    }
    /// <summary>
    /// Returns 1 only when the 16-bit So value is strictly below the float limit at offset 36. With
    /// a limit of 50.0, a value of 49 stops and 50 does not.
    /// </summary>
    public static unsafe int check_if_stop_by_So_min(short So, VolDiffusionTensorLimits* dt_limits) {
        if (So < *(float*)((nint)dt_limits + 36)) {
            return 1;
        }
        return 0;
    }
    /// <summary>
    /// The mirror check is strictly above the float limit at offset 44.
    /// </summary>
    public static unsafe int check_if_stop_by_So_max(short So, VolDiffusionTensorLimits* dt_limits) {
        if (So > *(float*)((nint)dt_limits + 44)) {
            return 1;
        }
        return 0;
    }
    public static unsafe int precheck_by_pos_and_So(VolVector3D* position, VolRawVolumeData* volume, VolDiffusionTensorLimits* dt_limits) {
        if (check_if_out_of_volume(position, volume) != 0) {
            return 1;
        }
        // This is reached only for in-volume positions, because the volume bounds are checked
        // first.
        if (precheck_by_So(position, volume, dt_limits) != 0) {
            return 1;
        }
        return 0;
    }
    /// <summary>
    /// The limit read here is at offset 4, right after the enable flag that check_if_stop_by_values
    /// reads at offset 0.
    /// </summary>
    public static unsafe int check_if_stop_by_FA_min(VolDiffusionTensorData* DTdata, VolDiffusionTensorLimits* dt_limits) {
        if (VOLdti_GetFA(DTdata) < *(float*)((nint)dt_limits + 4)) {
            return 1;
        }
        return 0;
    }
    public static unsafe int check_if_stop_by_ADC_max(VolDiffusionTensorData* DTdata, VolDiffusionTensorLimits* dt_limits) {
        if (VOLdti_GetADC(DTdata) > *(float*)((nint)dt_limits + 28)) {
            return 1;
        }
        return 0;
    }
    /// <summary>
    /// Stops when the float at DTdata offset 100 is below the limit at offset 56; a value equal to
    /// the limit continues.
    /// </summary>
    public static unsafe int check_if_stop_by_Angle_max(VolDiffusionTensorData* DTdata, VolDiffusionTensorLimits* dt_limits) {
        if (*(float*)((nint)DTdata + 100) < *(float*)((nint)dt_limits + 56)) {
            return 1;
        }
        return 0;
    }
    /// <summary>
    /// Takes the same parameters as the other checks and never requests a stop.
    /// </summary>
    public static unsafe int check_if_stop_by_none(VolDiffusionTensorData* DTdata, VolDiffusionTensorLimits* dt_limits) {
        return 0;
    }
    /// <summary>
    /// Each test runs only if its enable int is exactly 1: FA at offset 0, ADC at 24, angle at 48.
    /// The tests run in that order, and the first one that fires returns 1.
    /// </summary>
    public static unsafe int check_if_stop_by_values(VolDiffusionTensorData* DTdata, VolDiffusionTensorLimits* dt_limits) {
        if (*(int*)dt_limits == 1 && check_if_stop_by_FA_min(DTdata, dt_limits) != 0) {
            return 1;
        }
        if (*(int*)((nint)dt_limits + 24) == 1 && check_if_stop_by_ADC_max(DTdata, dt_limits) != 0) {
            return 1;
        }
        if (*(int*)((nint)dt_limits + 48) == 1 && check_if_stop_by_Angle_max(DTdata, dt_limits) != 0) {
            return 1;
        }
        return 0;
    }
    /// <summary>
    /// Thread entry for pthread_create. The argument is taken as an RBF solution to reconstruct,
    /// and null is the value pthread_join receives.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    public static unsafe void* RbfReconstructionThread(void* arg) {
        VOLrbf_RbfReconstruction3D((VolRbfSolution3D*)arg);
        return null;
    }
    /// <summary>
    /// Six RBF solutions at interpolator offsets 8 to 28 each give one tensor component at the
    /// position, in the order xx, yy, zz, xy, xz, yz.
    /// </summary>
    public static unsafe void InterpolateDiffusionTensor(TensorInterPolator* interpolator, VolVector3D* position, VolDiffusionTensorData* DTdata) {
        float dxx = VOLrbf_RbfInterpolation3D((VolRbfSolution3D*)*(int*)((nint)interpolator + 8), position);
        float dyy = VOLrbf_RbfInterpolation3D((VolRbfSolution3D*)*(int*)((nint)interpolator + 12), position);
        float dzz = VOLrbf_RbfInterpolation3D((VolRbfSolution3D*)*(int*)((nint)interpolator + 16), position);
        float dxy = VOLrbf_RbfInterpolation3D((VolRbfSolution3D*)*(int*)((nint)interpolator + 20), position);
        float dxz = VOLrbf_RbfInterpolation3D((VolRbfSolution3D*)*(int*)((nint)interpolator + 24), position);
        float dyz = VOLrbf_RbfInterpolation3D((VolRbfSolution3D*)*(int*)((nint)interpolator + 28), position);
        VOLdti_SetDiffusionTensorData(DTdata, dxx, dyy, dzz, dxy, dxz, dyz);
        // Diagonalizing refreshes the eigenvalue fields the getters read. The return value is
        // discarded, so a failure is not reported to the caller.
        VOLdti_DiagonalizeDiffusionTensorData(DTdata);
    }
    /// <summary>
    /// Returns a * a; the zero branch yields the same value.
    /// </summary>
    public static float SQR(float a) {
        if (a == 0f) {
            return 0f;
        }
        return a * a;
    }
    /// <summary>
    /// Computes sqrt(a^2 + b^2) by squaring only the ratio of the smaller magnitude to the larger,
    /// which is at most 1. For a = 3 and b = 4, that gives sqrt(0.5625 + 1) * 4 = 5.
    /// </summary>
    public static float Hypotenuse(float a, float b) {
        float absA = System.Math.Abs(a);
        float absB = System.Math.Abs(b);
        if (absA > absB) {
            return (float)(System.Math.Sqrt(SQR(absB / absA) + 1d) * absA);
        }
        // Both magnitudes are zero here, so 0 is returned instead of dividing 0 by 0.
        if (absB == 0d) {
            return 0f;
        }
        return (float)(System.Math.Sqrt(SQR(absA / absB) + 1d) * absB);
    }
    /// <summary>
    /// Releases the 4 by 4 array with type code 6 at offset 0, the matrix at 52, the vector at 56,
    /// and then the block itself.
    /// </summary>
    public static unsafe void VOLdti_DeleteDiffusionTensorData(VolDiffusionTensorData* DTdata) {
        VOL_Delete2DArray((void**)*(int*)DTdata, 4, 4, 6);
        VOL_DeleteMatrix((VolMatrix*)*(int*)((nint)DTdata + 52));
        VOL_DeleteVector((VolVector*)*(int*)((nint)DTdata + 56));
        free(DTdata);
    }
    /// <summary>
    /// Valid means all three eigenvalues are strictly positive and FA lies within 0 to 1.
    /// </summary>
    public static unsafe int VOLdti_CheckDiffusionTensorIsValid(VolDiffusionTensorData* DTdata) {
        if (VOLdti_GetLambda1(DTdata) <= 0f) {
            return 0;
        }
        if (VOLdti_GetLambda2(DTdata) <= 0f) {
            return 0;
        }
        if (VOLdti_GetLambda3(DTdata) <= 0f) {
            return 0;
        }
        float fa = VOLdti_GetFA(DTdata);
        // A NaN FA fails both comparisons, so the tensor is reported invalid.
        if (fa >= 0f && fa <= 1f) {
            return 1;
        }
        return 0;
    }
    /// <summary>
    /// The eigenvalues are stored at descending offsets: lambda1 at 16, lambda2 at 12, lambda3 at
    /// 8.
    /// </summary>
    public static unsafe float VOLdti_GetLambda1(VolDiffusionTensorData* DTdata) {
        return *(float*)((nint)DTdata + 16);
    }
    public static unsafe float VOLdti_GetLambda2(VolDiffusionTensorData* DTdata) {
        return *(float*)((nint)DTdata + 12);
    }
    public static unsafe float VOLdti_GetLambda3(VolDiffusionTensorData* DTdata) {
        return *(float*)((nint)DTdata + 8);
    }
    public static unsafe float VOLdti_GetFA(VolDiffusionTensorData* DTdata) {
        float lambda1 = *(float*)((nint)DTdata + 16);
        float lambda2 = *(float*)((nint)DTdata + 12);
        float lambda3 = *(float*)((nint)DTdata + 8);
        float sum = lambda3 + lambda2 + lambda1;
        float mean = sum * 0.33333334f;
        float sumOfSquares = lambda3 * lambda3 + lambda2 * lambda2 + lambda1 * lambda1;
        // The numerator equals the sum of (lambda - mean)^2, so FA = sqrt(1.5 * that sum / sum of
        // squares). Eigenvalues 1, 0, 0 give (1 - 2/3 + 1/3) / 1 = 2/3, so FA = 1. Equal
        // eigenvalues give 0, and all zeros give NaN.
        return (float)(System.Math.Sqrt((sumOfSquares - (double)mean * sum * 2d + (double)mean * mean * 3d) / sumOfSquares) * System.Math.Sqrt(1.5));
    }
    /// <summary>
    /// The mean of the three eigenvalues.
    /// </summary>
    public static unsafe float VOLdti_GetADC(VolDiffusionTensorData* DTdata) {
        return (*(float*)((nint)DTdata + 16) + *(float*)((nint)DTdata + 12) + *(float*)((nint)DTdata + 8)) * 0.33333334f;
    }
    /// <summary>
    /// So is stored at offset 88 and RMS at offset 92.
    /// </summary>
    public static unsafe float VOLdti_GetSo(VolDiffusionTensorData* DTdata) {
        return *(float*)((nint)DTdata + 88);
    }
    public static unsafe float VOLdti_GetRMS(VolDiffusionTensorData* DTdata) {
        return *(float*)((nint)DTdata + 92);
    }
    /// <summary>
    /// Fills counts with numThreads entries and returns how many leading threads received work; the
    /// rest stay 0. A numThreads of 0 with more than zero objects throws on the integer division.
    /// </summary>
    public static unsafe int distribute_objects_to_threads_optimally(int numObjects, int numThreads, int* counts) {
        for (int thread = 0; thread < numThreads; thread++) {
            counts[thread] = 0;
        }
        int numUsedThreads;
        // With no more objects than threads, each object gets its own thread.
        if (numObjects <= numThreads) {
            for (int thread = 0; thread < numObjects; thread++) {
                counts[thread] = 1;
            }
            numUsedThreads = numObjects;
        } else {
            int perThread = numObjects / numThreads;
            if (perThread * numThreads == numObjects) {
                for (int thread = 0; thread < numThreads; thread++) {
                    counts[thread] = perThread;
                }
                numUsedThreads = numThreads;
            } else {
                // If the objects do not divide evenly, each thread gets one more than the
                // quotient, which can leave trailing threads unused. For example, 9 objects on 4
                // threads become 3, 3, 3, 0, and 3 is returned.
                perThread = perThread + 1;
                if (numObjects % perThread == 0) {
                    numUsedThreads = numObjects / perThread;
                    for (int thread = 0; thread < numUsedThreads; thread++) {
                        counts[thread] = perThread;
                    }
                } else {
                    // The excess is removed one object at a time from the last threads backward.
                    // For example, 10 objects on 4 threads: perThread 3, 4 threads used, surplus
                    // 2, giving 3, 3, 2, 2.
                    numUsedThreads = numObjects / perThread + 1;
                    int surplus = perThread * numUsedThreads - numObjects;
                    for (int thread = numUsedThreads - 1; thread >= 0; thread--) {
                        if (surplus > 0) {
                            counts[thread] = perThread - 1;
                            surplus = surplus - 1;
                        } else {
                            counts[thread] = perThread;
                        }
                    }
                }
            }
        }
        return numUsedThreads;
    }
    /// <summary>
    /// Each radial kernel below is paired with a function returning its derivative divided by r. c
    /// is used only by the Gaussian and multiquadric kernels.
    /// </summary>
    public static float bi_harmonic_function(float r, float c) {
        return r;
    }
    /// <summary>
    /// The derivative of r is 1, so the result is 1/r, which is positive infinity at r = 0.
    /// </summary>
    public static float bi_harmonic_function_deriv_div_by_r(float r, float c) {
        return 1f / r;
    }
    /// <summary>
    /// r^2 ln r, with r = 0 answered directly as 0 so Log is never called on zero.
    /// </summary>
    public static float thin_plate_spline_function(float r, float c) {
        if (r == 0f) {
            return 0f;
        }
        return (float)System.Math.Log((double)r) * r * r;
    }
    /// <summary>
    /// The derivative 2r ln r + r divided by r is 2 ln r + 1; r = 0 also returns 0.
    /// </summary>
    public static float thin_plate_spline_function_deriv_div_by_r(float r, float c) {
        if (r == 0f) {
            return 0f;
        }
        return (float)System.Math.Log((double)r) * 2f + 1f;
    }
    /// <summary>
    /// The derivative 3r^2 divided by r gives 3r.
    /// </summary>
    public static float tri_harmonic_function(float r, float c) {
        return r * r * r;
    }
    public static float tri_harmonic_function_deriv_div_by_r(float r, float c) {
        return r * 3f;
    }
    /// <summary>
    /// exp(-c r^2); its derivative divided by r is -2c times the same exponential.
    /// </summary>
    public static float gaussian_function(float r, float c) {
        return (float)System.Math.Exp((double)(-(r * r * c)));
    }
    public static float gaussian_function_deriv_div_by_r(float r, float c) {
        return (float)System.Math.Exp((double)(-(r * r * c))) * (c * -2f);
    }
    /// <summary>
    /// sqrt(r^2 + c^2); its derivative r / sqrt(...) divided by r is 1 / sqrt(r^2 + c^2), which
    /// equals 1 at r = 0 when c = 1.
    /// </summary>
    public static float multi_quadric_function(float r, float c) {
        return (float)System.Math.Sqrt((double)(r * r + c * c));
    }
    public static float multi_quadric_function_deriv_div_by_r(float r, float c) {
        return 1f / (float)System.Math.Sqrt((double)(r * r + c * c));
    }
}
