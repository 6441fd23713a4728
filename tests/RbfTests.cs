/*
 * Exercises 3D radial basis function interpolation on 20 seeded random points in a 4-unit cube. A
 * solution built from samples interpolates to 0 until VOLrbf_RbfReconstruction3D runs; after that
 * it must reproduce a linear function away from the samples and a curved one at them, for each of
 * the five kernel indices. Each kernel's derivative-over-r function is checked against a central
 * difference, and a tensor interpolator over a uniform 4×4×4 volume must return that volume's
 * tensor.
 */
using Xunit;

public unsafe class RbfTests {
    [Fact]
    public void EachKernelInterpolatesLinearPartAndSamples() {
        // A fixed seed keeps the points, and so the solved systems, the same on every run.
        var random = new System.Random(7);
        float* points = stackalloc float[60];
        float* linear = stackalloc float[20];
        float* curved = stackalloc float[20];
        for (int i = 0; i < 20; i++) {
            float x = points[i * 3] = (float)random.NextDouble() * 4, y = points[i * 3 + 1] = (float)random.NextDouble() * 4, z = points[i * 3 + 2] = (float)random.NextDouble() * 4;
            linear[i] = 1 + 2 * x - y + 0.5f * z;
            curved[i] = (float)System.Math.Sin(x) * y + z * z;
        }
        float* at = stackalloc float[] { 1.3f, 2.2f, 0.7f };
        for (int kernel = 0; kernel < 5; kernel++) {
            VolRbfSolution3D* solution = Module.VOLrbf_NewRbfSolution3D(20, (VolVector3D*)points, linear, kernel, 1f);
            // Before reconstruction the solution has no weights to apply, so the value is exactly
            // 0.
            Assert.Equal(0f, Module.VOLrbf_RbfInterpolation3D(solution, (VolVector3D*)at));
            Module.VOLrbf_RbfReconstruction3D(solution);
            // At (1.3, 2.2, 0.7) the plane gives 1 + 2.6 − 2.2 + 0.35 = 1.75, which a point away
            // from every sample must match.
            Assert.Equal(1 + 2 * 1.3 - 2.2 + 0.35, Module.VOLrbf_RbfInterpolation3D(solution, (VolVector3D*)at), 2);
            solution = Module.VOLrbf_NewRbfSolution3D(20, (VolVector3D*)points, curved, kernel, 1f);
            Module.VOLrbf_RbfReconstruction3D(solution);
            for (int i = 0; i < 20; i++) {
                // The curved function is only required to match at the sample points themselves.
                Assert.Equal(curved[i], Module.VOLrbf_RbfInterpolation3D(solution, (VolVector3D*)(points + i * 3)), 2);
            }
        }
    }

    [Fact]
    public void EachDerivativeDividedByRMatchesItsKernel() {
        delegate*<float, float, float>[] kernels = { &Module.bi_harmonic_function, &Module.thin_plate_spline_function, &Module.tri_harmonic_function, &Module.gaussian_function, &Module.multi_quadric_function };
        delegate*<float, float, float>[] derivatives = { &Module.bi_harmonic_function_deriv_div_by_r, &Module.thin_plate_spline_function_deriv_div_by_r, &Module.tri_harmonic_function_deriv_div_by_r, &Module.gaussian_function_deriv_div_by_r, &Module.multi_quadric_function_deriv_div_by_r };
        float r = 1.3f, h = 0.01f;
        for (int kernel = 0; kernel < 5; kernel++) {
            // A central difference with h = 0.01 at r = 1.3, divided by r, with 0.8 as the second
            // argument to both functions.
            double difference = (kernels[kernel](r + h, 0.8f) - kernels[kernel](r - h, 0.8f)) / (2 * h) / r;
            Assert.Equal(difference, derivatives[kernel](r, 0.8f), 3);
        }
    }

    [Fact]
    public void InterpolatedTensorMatchesTheVolume() {
        VolDtiData* dti_data = Volume.Dti(4, 4, 4, (x, y, z) => new[] { 1.7e-3, 0.3e-3, 0.3e-3, 0, 0, 0 });
        int* voxels = stackalloc int[64 * 3];
        for (int voxel = 0; voxel < 64; voxel++) {
            // Voxels are listed with x varying fastest, then y, then z.
            voxels[voxel * 3] = voxel % 4;
            voxels[voxel * 3 + 1] = voxel / 4 % 4;
            voxels[voxel * 3 + 2] = voxel / 16;
        }
        TensorInterPolator* interpolator = Module.new_tensor_interpolator(dti_data, (VolIntVector3D*)voxels, 64, 1, 0f);
        // The first int of the interpolator holds the number of voxels it was given.
        Assert.Equal(64, *(int*)interpolator);
        VolDiffusionTensorData* DTdata = Module.VOLdti_NewDiffusionTensorData(dti_data);
        float* at = stackalloc float[] { 1.5f, 2.5f, 0.5f };
        Module.InterpolateDiffusionTensor(interpolator, (VolVector3D*)at, DTdata);
        // The bounds allow about 2% around the volume's 1.7e-3 and 0.3e-3, and the FA must stay
        // near 0.8.
        Assert.InRange(Module.VOLdti_GetLambda1(DTdata), 1.666e-3f, 1.734e-3f);
        Assert.InRange(Module.VOLdti_GetLambda3(DTdata), 0.294e-3f, 0.306e-3f);
        Assert.InRange(Module.VOLdti_GetFA(DTdata), 0.78f, 0.82f);
    }
}
