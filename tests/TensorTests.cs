/*
 * Checks tensor fitting and diagonalization on small volumes whose signals follow a chosen tensor.
 * Column1 and AssertNear read back eigenvector components and compare values within a relative
 * tolerance. The tests recover the eigenvalues, FA, ADC, So and principal axis at a voxel and at a
 * point, report failures for a zero So and for the validity flag cleared, and check which
 * threshold flags make the stop rules fire.
 */
using Xunit;

public unsafe class TensorTests {
    static readonly double[] AlongX = { 1.7e-3, 0.3e-3, 0.3e-3, 0, 0, 0 };

    static float Column1(VolDiffusionTensorData* DTdata, int row) {
        // Follows the row-pointer table stored first in DTdata and reads column 1 of the given
        // row. As the assertions use it, rows 1 to 3 are the x, y and z of the principal
        // eigenvector.
        return *(float*)(*(int*)(*(int*)DTdata + row * 4) + 4);
    }

    static void AssertNear(double expected, double actual, double share) {
        // The tolerance scales with |expected|, so an expected value of 0 allows only an exact
        // match.
        Assert.InRange(actual, expected - System.Math.Abs(expected) * share, expected + System.Math.Abs(expected) * share);
    }

    [Fact]
    public void TensorAtVoxelAndAtPointIsRecovered() {
        VolDtiData* dti_data = Volume.Dti(3, 3, 3, (x, y, z) => AlongX);
        VolDiffusionTensorData* DTdata = Module.VOLdti_NewDiffusionTensorData(dti_data);
        int* voxel = stackalloc int[] { 1, 1, 1 };
        Assert.Equal(1, Module.VOLdti_CalcAndDiagnalizeDiffusionTensorAtVoxel(dti_data, DTdata, (VolIntVector3D*)voxel));
        float lambda1 = Module.VOLdti_GetLambda1(DTdata), lambda2 = Module.VOLdti_GetLambda2(DTdata), lambda3 = Module.VOLdti_GetLambda3(DTdata);
        AssertNear(1.7e-3, lambda1, 0.02);
        AssertNear(0.3e-3, lambda2, 0.02);
        AssertNear(0.3e-3, lambda3, 0.02);
        float mean = (lambda1 + lambda2 + lambda3) / 3;
        double fa = System.Math.Sqrt(1.5 * ((lambda1 - mean) * (lambda1 - mean) + (lambda2 - mean) * (lambda2 - mean) + (lambda3 - mean) * (lambda3 - mean)) / (lambda1 * lambda1 + lambda2 * lambda2 + lambda3 * lambda3));
        // FA and mean are recomputed from the returned eigenvalues, so the library's FA and ADC
        // must agree with its own eigenvalues to 1e-4.
        AssertNear(fa, Module.VOLdti_GetFA(DTdata), 1e-4);
        AssertNear(mean, Module.VOLdti_GetADC(DTdata), 1e-4);
        AssertNear(1, System.Math.Abs(Column1(DTdata, 1)), 1e-3);
        Assert.Equal(1000f, Module.VOLdti_GetSo(DTdata));
        // Signals are rounded to shorts, so the fit residual is small but need not be zero.
        Assert.InRange(Module.VOLdti_GetRMS(DTdata), 0f, 1e-2f);
        Assert.Equal(1, Module.VOLdti_CheckDiffusionTensorIsValid(DTdata));
        float* point = stackalloc float[] { 0.5f, 1.5f, 1.2f };
        // In a uniform volume, a point between voxels must give the same eigenvalues as a voxel.
        Assert.Equal(1, Module.VOLdti_CalcAndDiagnalizeDiffusionTensor(dti_data, DTdata, (VolVector3D*)point));
        AssertNear(lambda1, Module.VOLdti_GetLambda1(DTdata), 1e-3);
        AssertNear(lambda3, Module.VOLdti_GetLambda3(DTdata), 1e-3);
        Module.VOLdti_DeleteDiffusionTensorData(DTdata);
    }

    [Fact]
    public void PrincipalAxisAlongXPlusYIsRecovered() {
        // 0.3 I + 1.4 e e^T with e = (x + y) / sqrt 2.
        VolDtiData* dti_data = Volume.Dti(3, 3, 3, (x, y, z) => new[] { 1e-3, 1e-3, 0.3e-3, 0.7e-3, 0, 0 });
        VolDiffusionTensorData* DTdata = Module.VOLdti_NewDiffusionTensorData(dti_data);
        int* voxel = stackalloc int[] { 1, 2, 0 };
        Assert.Equal(1, Module.VOLdti_CalcAndDiagnalizeDiffusionTensorAtVoxel(dti_data, DTdata, (VolIntVector3D*)voxel));
        AssertNear(1.7e-3, Module.VOLdti_GetLambda1(DTdata), 0.02);
        // An eigenvector's sign is arbitrary, so the test compares magnitudes and only requires x
        // and y to share a sign.
        AssertNear(System.Math.Sqrt(0.5), System.Math.Abs(Column1(DTdata, 1)), 0.01);
        AssertNear(System.Math.Sqrt(0.5), System.Math.Abs(Column1(DTdata, 2)), 0.01);
        Assert.Equal(Column1(DTdata, 1) > 0, Column1(DTdata, 2) > 0);
        Assert.InRange(Column1(DTdata, 3), -0.01f, 0.01f);
    }

    [Fact]
    public void FailuresAreReported() {
        VolDtiData* dti_data = Volume.Dti(3, 3, 3, (x, y, z) => AlongX);
        VolDiffusionTensorData* DTdata = Module.VOLdti_NewDiffusionTensorData(dti_data);
        VolRawVolumeData* volume = (VolRawVolumeData*)*(int*)dti_data;
        ((short*)Volume.Row(volume, 0, 1, 1))[1] = 0;
        int* voxel = stackalloc int[] { 1, 1, 1 };
        // With So set to 0 at this voxel, the fit there returns 0.
        Assert.Equal(0, Module.VOLdti_CalcAndDiagnalizeDiffusionTensorAtVoxel(dti_data, DTdata, (VolIntVector3D*)voxel));
        Module.VOLdti_SetDiffusionTensorData(DTdata, 1e-3f, 0.5e-3f, -0.2e-3f, 0, 0, 0);
        // The tensor is diagonal, so its eigenvalues are its entries; the negative −0.2e-3 comes
        // out as lambda3 and makes the tensor invalid.
        Assert.Equal(1, Module.VOLdti_DiagonalizeDiffusionTensorData(DTdata));
        Assert.Equal(-0.2e-3f, Module.VOLdti_GetLambda3(DTdata), 6);
        Assert.Equal(0, Module.VOLdti_CheckDiffusionTensorIsValid(DTdata));
        *(int*)((nint)dti_data + 4112) = 0;
        // With the int at offset 4112 cleared, no tensor data can be created from the image.
        Assert.True(Module.VOLdti_NewDiffusionTensorData(dti_data) == null);
    }

    [Fact]
    public void StopRulesApplyOnlyWhenFlagged() {
        VolDtiData* dti_data = Volume.Dti(3, 3, 3, (x, y, z) => AlongX);
        VolDiffusionTensorData* DTdata = Module.VOLdti_NewDiffusionTensorData(dti_data);
        int* voxel = stackalloc int[] { 1, 1, 1 };
        Module.VOLdti_CalcAndDiagnalizeDiffusionTensorAtVoxel(dti_data, DTdata, (VolIntVector3D*)voxel);
        *(float*)((nint)DTdata + 100) = 0.5f;
        VolDiffusionTensorLimits limits = default;
        VolDiffusionTensorLimits* dt_limits = &limits;
        // FA is about 0.8, ADC about 0.77e-3.
        *(float*)((nint)dt_limits + 4) = 0.9f;
        *(float*)((nint)dt_limits + 28) = 0.5e-3f;
        *(float*)((nint)dt_limits + 56) = 0.6f;
        // With every flag 0, no rule applies even though each threshold would stop.
        Assert.Equal(0, Module.check_if_stop_by_values(DTdata, dt_limits));
        *(int*)((nint)dt_limits + 24) = 2;
        // A flag value of 2 does not turn its rule on.
        Assert.Equal(0, Module.check_if_stop_by_values(DTdata, dt_limits));
        int[] flags = { 0, 24, 48 };
        foreach (int flag in flags) {
            *(int*)((nint)dt_limits + flag) = 1;
            // On its own, each rule stops: FA 0.8 is below 0.9, ADC 0.77e-3 is above 0.5e-3, and
            // 0.5 is below 0.6.
            Assert.Equal(1, Module.check_if_stop_by_values(DTdata, dt_limits));
            *(int*)((nint)dt_limits + flag) = 0;
        }
        *(float*)((nint)dt_limits + 4) = 0.7f;
        *(float*)((nint)dt_limits + 28) = 1e-3f;
        *(float*)((nint)dt_limits + 56) = 0.4f;
        *(int*)dt_limits = *(int*)((nint)dt_limits + 24) = *(int*)((nint)dt_limits + 48) = 1;
        // With FA above 0.7, ADC below 1e-3 and 0.5 above 0.4, none of the three enabled rules
        // stops.
        Assert.Equal(0, Module.check_if_stop_by_values(DTdata, dt_limits));
    }
}
