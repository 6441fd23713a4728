/*
 * Checks the DTI image data: the header fields that setting the properties fills in, and that a
 * second call with 2 in place of 1 clears the int at offset 4112. It also checks single-DWI ADC at
 * voxels and between them, the uniform b value, the serialized size, and two helpers, Hypotenuse
 * and thread distribution.
 */
using Xunit;

public unsafe class ImageDataTests {
    [Fact]
    public void PropertiesAreAcceptedWithSixDwiChannelsAndRejectedWithFive() {
        VolDtiData* dti_data = Volume.Dti(2, 2, 2, (x, y, z) => new double[6]);
        // Reads the channel count at offset 4, the seventh float after offset 12 (Bvalues[6]) and
        // the z of the seventh 12-byte vector from 1036 (the y+z gradient).
        Assert.Equal(1, *(int*)((nint)dti_data + 4112));
        Assert.Equal(7, *(int*)((nint)dti_data + 4));
        Assert.Equal(1000f, *(float*)((nint)dti_data + 12 + 6 * 4));
        Assert.Equal((float)System.Math.Sqrt(0.5), *(float*)((nint)dti_data + 1036 + 6 * 12 + 8));
        fixed (float* bValues = Volume.Bvalues, gradients = Volume.Gradients) {
            // The only change from Volume.Dti is 2 in place of 1, and after this call the int at
            // 4112 reads 0.
            Module.VOLdti_SetPropertiesOfDiffusionTensorImageData(dti_data, 7, 2, bValues, (VolVector3D*)gradients);
        }
        Assert.Equal(0, *(int*)((nint)dti_data + 4112));
    }

    [Fact]
    public void AdcOfSingleDwiSamplesVoxelsAndPointsBetweenThem() {
        // Signal 500 at x = 0 and 250 at x = 1, from So 1000 at b 1000.
        VolDtiData* dti_data = Volume.Dti(2, 1, 1, (x, y, z) => { double d = System.Math.Log(2 << x) / 1000; return new[] { d, d, d, 0, 0, 0 }; });
        float* position = stackalloc float[] { 0f, 0f, 0f };
        Assert.Equal(System.Math.Log(2) / 1000, Module.VOLdti_GetADCofSingleDWI(dti_data, (VolVector3D*)position, 1), 6);
        position[0] = 0.5f;
        // Halfway between voxels, the signal is averaged to (500 + 250) / 2 = 375 before the log
        // is taken, so the result is not the mean of the two ADCs.
        Assert.Equal(System.Math.Log(1000 / 375.0) / 1000, Module.VOLdti_GetADCofSingleDWI(dti_data, (VolVector3D*)position, 3), 6);
    }

    [Fact]
    public void UniformBvalueAndSerializedSize() {
        VolDtiData* dti_data = Volume.Dti(3, 2, 2, (x, y, z) => new double[6]);
        Assert.Equal(1000f, Module.VOLdti_GetUniformBvalueOfDTI(dti_data));
        // The volume: 16 + 7 * (8 + 12 voxels * 2 bytes); then 8 + 16 per channel + 8.
        Assert.Equal((uint)(16 + 7 * 32 + 8 + 7 * 16 + 8), Module.VOLdti_GetSerializedSizeOfDiffusionTensorImageData(dti_data));
    }

    [Fact]
    public void HypotenuseAndThreadDistribution() {
        Assert.Equal(5f, Module.Hypotenuse(3f, 4f));
        Assert.Equal(0f, Module.Hypotenuse(0f, 0f));
        int* counts = stackalloc int[4];
        // Each row holds the object count, the expected return value, and the per-thread counts
        // for 4 threads. For example, 9 objects go to 3 threads of 3 rather than 3, 2, 2, 2, while
        // 10 objects go to 3, 3, 2, 2.
        int[][] expected = { new[] { 3, 3, 1, 1, 1, 0 }, new[] { 8, 4, 2, 2, 2, 2 }, new[] { 9, 3, 3, 3, 3, 0 }, new[] { 10, 4, 3, 3, 2, 2 } };
        foreach (int[] row in expected) {
            Assert.Equal(row[1], Module.distribute_objects_to_threads_optimally(row[0], 4, counts));
            Assert.Equal(row[2..], new[] { counts[0], counts[1], counts[2], counts[3] });
        }
    }
}
