internal partial class Module {
    /// <summary>
    /// Returns a buffer holding num_seeds line pairs, one per seed, with seeds read at a stride of
    /// 12 bytes. The buffer keeps the pair count at +0 and a pointer to the pair table at +4.
    /// </summary>
    public static unsafe VolFibeTrakBuffer* VOLdti_FibeTrak(VolDtiData* dti_data, TensorInterPolator* interpolator, VolVector3D* seeds, int num_seeds, VolDiffusionTensorLimits* dt_limits, float step, int max_nodes) {
        // One line pair per seed, kept as 32-bit pointers.
        VolFibeTrakBuffer* FTBdata = (VolFibeTrakBuffer*)malloc(8u);
        int* pairs = (int*)malloc((uint)(num_seeds * 4));
        *(int*)FTBdata = num_seeds;
        *(int*)((nint)FTBdata + 4) = (int)pairs;
        // One tensor workspace is shared by both lines of every seed, because each node overwrites
        // it before reading it. It is deleted only after the last seed has been traced.
        VolDiffusionTensorData* DTdata = VOLdti_NewDiffusionTensorData(dti_data);
        for (int seed = 0; seed < num_seeds; seed++) {
            VolVector3D* seed_position = (VolVector3D*)((nint)seeds + seed * 12);
            VolTrakLinePair* pair = new_trakline_pair(seed_position);
            // The forward line leaves the seed along +e1, the backward line along -e1.
            *(int*)((nint)pair + 20) = (int)trace_trakline(dti_data, interpolator, DTdata, seed_position, dt_limits, step, max_nodes, 1f);
            *(int*)((nint)pair + 24) = (int)trace_trakline(dti_data, interpolator, DTdata, seed_position, dt_limits, step, max_nodes, -1f);
            pairs[seed] = (int)pair;
        }
        VOLdti_DeleteDiffusionTensorData(DTdata);
        return FTBdata;
    }
    /// <summary>
    /// Walks from the seed one step at a time and appends one node for each position that passes
    /// every check. It ends when the node count at +0 reaches the capacity at +2, or at the first
    /// failed check. For example, with seed (8, 3, 3), step 1 and e1 = (1, 0, 0), the nodes lie at
    /// x = 8, 9, 10, and so on.
    /// </summary>
    public static unsafe VolTrakLineBuffer* trace_trakline(VolDtiData* dti_data, TensorInterPolator* interpolator, VolDiffusionTensorData* DTdata, VolVector3D* seed_position, VolDiffusionTensorLimits* dt_limits, float step, int max_nodes, float sign) {
        VolTrakLineBuffer* TLBdata = new_trakline_buffer(max_nodes);
        VolRawVolumeData* volume = (VolRawVolumeData*)*(int*)dti_data;
        float* position = stackalloc float[] { *(float*)seed_position, *(float*)((nint)seed_position + 4), *(float*)((nint)seed_position + 8) };
        float* direction = stackalloc float[3];
        float* e1 = stackalloc float[3];
        float* node = stackalloc float[6];
        while (*(short*)TLBdata < *(short*)((nint)TLBdata + 2)) {
            // Without limits only the volume's edges stop the line.
            if ((dt_limits == null ? check_if_out_of_volume((VolVector3D*)position, volume) : precheck_by_pos_and_So((VolVector3D*)position, volume, dt_limits)) != 0) {
                break;
            }
            if (interpolator != null) {
                InterpolateDiffusionTensor(interpolator, (VolVector3D*)position, DTdata);
            } else if (VOLdti_CalcAndDiagnalizeDiffusionTensor(dti_data, DTdata, (VolVector3D*)position) == 0) {
                break;
            }
            if (VOLdti_CheckDiffusionTensorIsValid(DTdata) == 0) {
                break;
            }
            // e1 is column 1 of the 4x4 array, turned to agree with the previous direction (at the
            // first node, with the line's sign).
            for (int axis = 0; axis < 3; axis++) {
                // This reads a[axis + 1][1], which holds the eigenvector of the largest eigenvalue
                // once VOLdti_DiagonalizeDiffusionTensorData has sorted the columns.
                e1[axis] = *(float*)(*(int*)(*(int*)DTdata + (axis + 1) * 4) + 4);
            }
            // At the first node the cosine is taken from sign, so direction is not read before it
            // has been set. For example, if the previous direction was (1, 0, 0) and the new e1 is
            // (-0.98, 0.2, 0), the cosine is -0.98. It is then flipped to 0.98 and e1 becomes
            // (0.98, -0.2, 0), so the line does not double back.
            float cosine = *(short*)TLBdata == 0 ? sign : e1[0] * direction[0] + e1[1] * direction[1] + e1[2] * direction[2];
            if (cosine < 0f) {
                cosine = -cosine;
                for (int axis = 0; axis < 3; axis++) {
                    e1[axis] = -e1[axis];
                }
            }
            *(float*)((nint)DTdata + 100) = cosine;
            // The cosine is stored at +100 before these tests, which receive only DTdata and the
            // limits.
            if ((dt_limits == null ? check_if_stop_by_none(DTdata, dt_limits) : check_if_stop_by_values(DTdata, dt_limits)) != 0) {
                break;
            }
            // The node's x, y, z, FA, ADC and cosine go into the arrays at +4..+24.
            node[0] = position[0];
            node[1] = position[1];
            node[2] = position[2];
            node[3] = VOLdti_GetFA(DTdata);
            node[4] = VOLdti_GetADC(DTdata);
            node[5] = cosine;
            for (int field = 0; field < 6; field++) {
                ((float*)*(int*)((nint)TLBdata + 4 + field * 4))[*(short*)TLBdata] = node[field];
            }
            *(short*)TLBdata = (short)(*(short*)TLBdata + 1);
            // The stored node keeps the position from before the step, and the next position lies
            // step * e1 further on.
            for (int axis = 0; axis < 3; axis++) {
                direction[axis] = e1[axis];
                position[axis] += step * e1[axis];
            }
        }
        // This runs on every exit from the loop, whether the buffer filled or a check stopped the
        // line.
        add_node_mark_to_trakline_buffer(TLBdata);
        return TLBdata;
    }
    /// <summary>
    /// The pair count at +0 bounds the loop. Each pair is deleted before the pair table, and the
    /// table is freed before the buffer that points to it.
    /// </summary>
    public static unsafe void delete_fibetrak_buffer(VolFibeTrakBuffer* FTBdata) {
        int* pairs = (int*)*(int*)((nint)FTBdata + 4);
        for (int pair = 0; pair < *(int*)FTBdata; pair++) {
            delete_trakline_pair((VolTrakLinePair*)pairs[pair]);
        }
        free(pairs);
        free(FTBdata);
    }
    /// <summary>
    /// For example, with a size of 16 on x, positions 0 through 15.0 are inside, while 15.5 and
    /// -0.1 are outside.
    /// </summary>
    public static unsafe int check_if_out_of_volume(VolVector3D* position, VolRawVolumeData* volume) {
        // 1 when the position lies outside [0, size - 1] on any axis: the caller stops on nonzero.
        int* size = (int*)*(int*)volume;
        for (int axis = 0; axis < 3; axis++) {
            float value = *(float*)((nint)position + axis * 4);
            if (value < 0f || value > size[axis] - 1) {
                return 1;
            }
        }
        return 0;
    }
    /// <summary>
    /// The value is read from channel 0 at the float position. A return of 1 stops the line.
    /// </summary>
    public static unsafe int precheck_by_So(VolVector3D* position, VolRawVolumeData* volume, VolDiffusionTensorLimits* dt_limits) {
        int* size = (int*)*(int*)volume;
        void*** array = (void***)*(int*)*(int*)((nint)volume + 16);
        short So = VOL_GetValueOf3DArraySINT16i(array, size[0], size[1], size[2], *(float*)position, *(float*)((nint)position + 4), *(float*)((nint)position + 8));
        // Each So test runs only when its flag is 1.
        if (*(int*)((nint)dt_limits + 32) == 1 && check_if_stop_by_So_min(So, dt_limits) != 0) {
            return 1;
        }
        if (*(int*)((nint)dt_limits + 40) == 1 && check_if_stop_by_So_max(So, dt_limits) != 0) {
            return 1;
        }
        return 0;
    }
}
