/*
 * Runs region growing on small volumes through a context built by hand. Context writes the method,
 * the seed voxel and the lower and upper bounds into the first six 4-byte fields of an 80-byte
 * block. After VOLdti_RegionGrowing, the int at 24 holds the region size and the pointer at 28
 * holds a one-byte-per-voxel mask volume, which Mask reads. The tests check that method 345 grows
 * over channel 0 values, that method 654 grows over FA, and that a seed outside the bounds or an
 * unknown method leaves an empty result.
 */
using Xunit;

public unsafe class RegionGrowingTests {
    static VolDtiRegionGrowingContext* Context(int method, int x, int y, int z, float lower, float upper) {
        // The remaining 56 bytes are left as malloc returns them.
        VolDtiRegionGrowingContext* rg_context = (VolDtiRegionGrowingContext*)Module.malloc(80u);
        int* fields = (int*)rg_context;
        fields[0] = method;
        fields[1] = x;
        fields[2] = y;
        fields[3] = z;
        *(float*)(fields + 4) = lower;
        *(float*)(fields + 5) = upper;
        return rg_context;
    }

    static byte Mask(VolDtiRegionGrowingContext* rg_context, int x, int y, int z) {
        // The mask pointer at offset 28 is read as a 32-bit int and treated as a volume; channel 0
        // of that volume is indexed one byte per voxel.
        return ((byte*)Volume.Row((VolRawVolumeData*)*(int*)((nint)rg_context + 28), 0, y, z))[x];
    }

    static VolDtiData* Block() {
        // Channel 0 holds 1000 on the block 2..4 of a 7x7x7 volume, 0 elsewhere.
        VolRawVolumeData* volume = Volume.New(7, 7, 7, 1);
        for (int z = 2; z <= 4; z++) {
            for (int y = 2; y <= 4; y++) {
                for (int x = 2; x <= 4; x++) {
                    ((short*)Volume.Row(volume, 0, y, z))[x] = 1000;
                }
            }
        }
        return Module.VOLdti_NewDiffusionTensorImageData(volume);
    }

    [Fact]
    public void Method345GrowsOverChannelZeroValues() {
        VolDtiRegionGrowingContext* rg_context = Context(345, 3, 2, 4, 500f, 2000f);
        Module.VOLdti_RegionGrowing(Block(), rg_context);
        // The 1000-valued block is 3 × 3 × 3 = 27 voxels, all within 500 to 2000.
        Assert.Equal(27, *(int*)((nint)rg_context + 24));
        for (int z = 0; z < 7; z++) {
            for (int y = 0; y < 7; y++) {
                for (int x = 0; x < 7; x++) {
                    bool inside = x >= 2 && x <= 4 && y >= 2 && y <= 4 && z >= 2 && z <= 4;
                    Assert.Equal(inside ? 1 : 0, Mask(rg_context, x, y, z));
                }
            }
        }
    }

    [Fact]
    public void Method654GrowsOverTheFaOfValidTensors() {
        // The left half is anisotropic (FA about 0.8), the right half isotropic.
        VolDtiData* dti_data = Volume.Dti(6, 3, 3, (x, y, z) => x < 3 ? new[] { 1.7e-3, 0.3e-3, 0.3e-3, 0, 0, 0 } : new[] { 0.7e-3, 0.7e-3, 0.7e-3, 0, 0, 0 });
        VolDtiRegionGrowingContext* rg_context = Context(654, 0, 1, 1, 0.5f, 1f);
        Module.VOLdti_RegionGrowing(dti_data, rg_context);
        // Only the left half, x from 0 to 2 over 3 × 3, has an FA within 0.5 to 1, giving 27
        // voxels; the mask must switch from 1 to 0 between x = 2 and x = 3.
        Assert.Equal(27, *(int*)((nint)rg_context + 24));
        Assert.Equal(1, Mask(rg_context, 2, 0, 2));
        Assert.Equal(0, Mask(rg_context, 3, 0, 2));
        // The serialized core size equals the 80 bytes allocated for the context.
        Assert.Equal(80u, Module.VOLdti_GetSerializedSizeOfRegionGrowingContextCore(rg_context));
    }

    [Fact]
    public void SeedOutsideTheLimitsAndUnknownMethods() {
        VolDtiRegionGrowingContext* rg_context = Context(345, 0, 0, 0, 500f, 2000f);
        Module.VOLdti_RegionGrowing(Block(), rg_context);
        // The seed's channel 0 value is outside 500 to 2000, so nothing grows.
        Assert.Equal(0, *(int*)((nint)rg_context + 24));
        Assert.Equal(0, Mask(rg_context, 0, 0, 0));
        VolDtiRegionGrowingContext* unknown = Context(346, 3, 3, 3, 500f, 2000f);
        Module.VOLdti_RegionGrowing(Block(), unknown);
        // Reads the count at 24 and the mask pointer at 28 as one long, and both must be zero.
        Assert.Equal(0L, *(long*)((nint)unknown + 24));
    }
}
