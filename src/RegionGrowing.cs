internal partial class Module {
    /// <summary>
    /// With no DTI data and no tensor workspace, the region is decided by the raw channel-0 value
    /// of each voxel.
    /// </summary>
    public static unsafe void grow_region_by_value(VolRawVolumeData* volume, VolDtiRegionGrowingContext* rg_context) {
        grow_region(volume, null, null, rg_context);
    }
    /// <summary>
    /// Grows on the underlying volume, testing each voxel's FA. The tensor workspace is freed once
    /// growing ends.
    /// </summary>
    public static unsafe void grow_region_by_FA(VolDtiData* dti_data, VolDtiRegionGrowingContext* rg_context) {
        VolDiffusionTensorData* DTdata = VOLdti_NewDiffusionTensorData(dti_data);
        // Without accepted properties there is no tensor to grow on.
        if (DTdata == null) {
            return;
        }
        grow_region((VolRawVolumeData*)*(int*)dti_data, dti_data, DTdata, rg_context);
        VOLdti_DeleteDiffusionTensorData(DTdata);
    }
    /// <summary>
    /// array is a table indexed by z whose entries are row pointers indexed by y, and the result is
    /// row + x * bytes. For example, voxel (8, 3, 3) with 2 bytes gives rows[3][3] + 16.
    /// </summary>
    public static unsafe nint voxel_address(int array, int* voxel, int bytes) {
        return *(int*)(*(int*)((nint)array + voxel[2] * 4) + voxel[1] * 4) + voxel[0] * bytes;
    }
    /// <summary>
    /// Returns 1 only when the value lies in [min at +16, max at +20], both ends included. For
    /// example, FA 0.5 with limits [0.5, 1] is accepted. A voxel whose tensor fit fails or is not
    /// valid returns 0.
    /// </summary>
    public static unsafe int belongs_to_region(VolRawVolumeData* volume, VolDtiData* dti_data, VolDiffusionTensorData* DTdata, int* voxel, VolDtiRegionGrowingContext* rg_context) {
        float value;
        // Without DTdata (method 345) the channel-0 value decides, else (654) the FA of a valid
        // tensor.
        if (DTdata == null) {
            value = *(short*)voxel_address(*(int*)*(int*)((nint)volume + 16), voxel, 2);
        } else if (VOLdti_CalcAndDiagnalizeDiffusionTensorAtVoxel(dti_data, DTdata, (VolIntVector3D*)voxel) != 0 && VOLdti_CheckDiffusionTensorIsValid(DTdata) != 0) {
            value = VOLdti_GetFA(DTdata);
        } else {
            return 0;
        }
        if (value >= *(float*)((nint)rg_context + 16) && value <= *(float*)((nint)rg_context + 20)) {
            return 1;
        }
        return 0;
    }
    /// <summary>
    /// A 6-connected flood fill from the seed at +4..+12. It writes the voxel count to +24 and the
    /// mask pointer to +28, and the caller then deletes that mask.
    /// </summary>
    public static unsafe void grow_region(VolRawVolumeData* volume, VolDtiData* dti_data, VolDiffusionTensorData* DTdata, VolDtiRegionGrowingContext* rg_context) {
        int* size = (int*)*(int*)volume;
        VolRawVolumeData* mask = VOL_NewSingleChannelRawVolumeData((VolIntSize3D*)size, 1, 1);
        int maskArray = *(int*)*(int*)((nint)mask + 16);
        // Each voxel is pushed once, when it joins the region: its x, y, z on the stack.
        int* stack = (int*)malloc((uint)(size[0] * size[1] * size[2] * 12));
        // If the seed itself fails the test, count stays 0 and the loop never runs.
        int count = 0;
        int* seed = (int*)((nint)rg_context + 4);
        if (belongs_to_region(volume, dti_data, DTdata, seed, rg_context) != 0) {
            *(byte*)voxel_address(maskArray, seed, 1) = 1;
            stack[0] = seed[0];
            stack[1] = seed[1];
            stack[2] = seed[2];
            count = 1;
        }
        int top = count;
        int* voxel = stackalloc int[3];
        while (top > 0) {
            top--;
            for (int axis = 0; axis < 3; axis++) {
                voxel[axis] = stack[top * 3 + axis];
            }
            // The six neighbours: one step down and up along each axis.
            for (int neighbour = 0; neighbour < 6; neighbour++) {
                // The popped slot is reused. Each candidate is written at top and kept only when
                // top++ accepts it, so a rejected candidate is overwritten by the next one.
                int* next = stack + top * 3;
                for (int axis = 0; axis < 3; axis++) {
                    next[axis] = voxel[axis];
                }
                // neighbour >> 1 picks the axis and (neighbour & 1) * 2 - 1 gives -1 or +1. For
                // example, 0 gives x - 1, 1 gives x + 1, and 4 gives z - 1.
                next[neighbour >> 1] += (neighbour & 1) * 2 - 1;
                // Only the axis that moved needs a bounds check, since the others came from a
                // voxel inside the volume. Marked voxels are skipped before belongs_to_region
                // refits them.
                if (next[neighbour >> 1] >= 0 && next[neighbour >> 1] < size[neighbour >> 1] && *(byte*)voxel_address(maskArray, next, 1) == 0 && belongs_to_region(volume, dti_data, DTdata, next, rg_context) != 0) {
                    *(byte*)voxel_address(maskArray, next, 1) = 1;
                    count++;
                    top++;
                }
            }
        }
        free(stack);
        *(int*)((nint)rg_context + 24) = count;
        *(int*)((nint)rg_context + 28) = (int)mask;
    }
}
