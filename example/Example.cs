// Plays the host's part: a small DWI volume built with the stand-in, then a tensor, a region and
// fibres, all through Module.
unsafe {
    // A band of fibre along x (x 2..13, y and z 3..4) inside isotropic tissue.
    VolDtiData* dti_data = Volume.Dti(16, 8, 8, (x, y, z) => x >= 2 && x <= 13 && y >= 3 && y <= 4 && z >= 3 && z <= 4 ? new[] { 1.7e-3, 0.3e-3, 0.3e-3, 0, 0, 0 } : new[] { 0.7e-3, 0.7e-3, 0.7e-3, 0, 0, 0 });
    int* voxel = stackalloc int[] { 8, 3, 3 };
    VolDiffusionTensorData* DTdata = Module.VOLdti_NewDiffusionTensorData(dti_data);
    if (Module.VOLdti_CalcAndDiagnalizeDiffusionTensorAtVoxel(dti_data, DTdata, (VolIntVector3D*)voxel) != 0) {
        System.Console.WriteLine($"tensor at (8, 3, 3): lambda1 {Module.VOLdti_GetLambda1(DTdata):E3}, lambda2 {Module.VOLdti_GetLambda2(DTdata):E3}, lambda3 {Module.VOLdti_GetLambda3(DTdata):E3}, FA {Module.VOLdti_GetFA(DTdata):F3}, ADC {Module.VOLdti_GetADC(DTdata):E3}");
    }
    Module.VOLdti_DeleteDiffusionTensorData(DTdata);

    // Method 654: the voxels around the seed whose FA lies in [0.5, 1].
    VolDtiRegionGrowingContext context = default;
    int* fields = (int*)&context;
    fields[0] = 654;
    fields[1] = voxel[0];
    fields[2] = voxel[1];
    fields[3] = voxel[2];
    *(float*)(fields + 4) = 0.5f;
    *(float*)(fields + 5) = 1f;
    Module.VOLdti_RegionGrowing(dti_data, &context);
    System.Console.WriteLine($"region of FA in [0.5, 1]: {fields[6]} voxels");
    Module.VOL_DeleteRawVolumeData((VolRawVolumeData*)fields[7]);

    // Fibres from the same voxel, in steps of one voxel, until FA drops below 0.5.
    VolDiffusionTensorLimits limits = default;
    *(int*)&limits = 1;
    *(float*)((nint)(&limits) + 4) = 0.5f;
    float* seed = stackalloc float[] { voxel[0], voxel[1], voxel[2] };
    VolFibeTrakBuffer* FTBdata = Module.VOLdti_FibeTrak(dti_data, null, (VolVector3D*)seed, 1, &limits, 1f, 100);
    int pair = *(int*)*(int*)((nint)FTBdata + 4);
    for (int side = 20; side <= 24; side += 4) {
        nint line = *(int*)(pair + side);
        short count = *(short*)line;
        if (count > 0) {
            float x = ((float*)*(int*)(line + 4))[count - 1], y = ((float*)*(int*)(line + 8))[count - 1], z = ((float*)*(int*)(line + 12))[count - 1];
            System.Console.WriteLine($"{(side == 20 ? "forward" : "backward")} line: {count} nodes, ends at ({x:F1}, {y:F1}, {z:F1})");
        }
    }
    Module.VOLdti_DeleteFibeTrakBuffer(FTBdata);
    Module.VOL_DeleteRawVolumeData((VolRawVolumeData*)*(int*)dti_data);
    Module.free(dti_data);
}
