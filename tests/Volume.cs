// Builds the volumes that the tests and the example run on: SINT16 channels from
// VOL_NewRawVolumeData, filled through the 3D array layout.
internal static unsafe class Volume {
    public static VolRawVolumeData* New(int width, int height, int depth, int channels) {
        int* size = stackalloc int[] { width, height, depth, channels };
        int* units = stackalloc int[channels];
        int* types = stackalloc int[channels];
        for (int channel = 0; channel < channels; channel++) {
            units[channel] = 1;
            types[channel] = 4;
        }
        return Module.VOL_NewRawVolumeData((VolIntSize4D*)size, units, types);
    }
    // Row y of plane z of a channel's 3D array.
    public static nint Row(VolRawVolumeData* volume, int channel, int y, int z) {
        int array = *(int*)(*(int*)((nint)volume + 16) + channel * 4);
        return *(int*)(*(int*)((nint)array + z * 4) + y * 4);
    }
    // One So channel, then six DWI channels at b 1000 along x, y, z, x+y, x+z, y+z.
    public static readonly float[] Bvalues = { 0f, 1000f, 1000f, 1000f, 1000f, 1000f, 1000f };
    static readonly float s = (float)System.Math.Sqrt(0.5);
    public static readonly float[] Gradients = { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, s, s, 0f, s, 0f, s, 0f, s, s };
    // A DWI volume of So 1000 whose signals follow the tensor {Dxx, Dyy, Dzz, Dxy, Dxz, Dyz} given
    // for each voxel, with its properties set.
    public static VolDtiData* Dti(int width, int height, int depth, System.Func<int, int, int, double[]> tensor) {
        VolRawVolumeData* volume = New(width, height, depth, 7);
        for (int z = 0; z < depth; z++) {
            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    double[] d = tensor(x, y, z);
                    ((short*)Row(volume, 0, y, z))[x] = 1000;
                    for (int channel = 1; channel < 7; channel++) {
                        double gx = Gradients[channel * 3], gy = Gradients[channel * 3 + 1], gz = Gradients[channel * 3 + 2];
                        double gDg = gx * gx * d[0] + gy * gy * d[1] + gz * gz * d[2] + 2 * (gx * gy * d[3] + gx * gz * d[4] + gy * gz * d[5]);
                        ((short*)Row(volume, channel, y, z))[x] = (short)System.Math.Round(1000 * System.Math.Exp(-Bvalues[channel] * gDg));
                    }
                }
            }
        }
        VolDtiData* dti_data = Module.VOLdti_NewDiffusionTensorImageData(volume);
        fixed (float* bValues = Bvalues, gradients = Gradients) {
            Module.VOLdti_SetPropertiesOfDiffusionTensorImageData(dti_data, 7, 1, bValues, (VolVector3D*)gradients);
        }
        return dti_data;
    }
}
