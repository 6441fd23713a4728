/*
 * Traces fibre lines through a 12×6×6 volume in which every voxel holds the same tensor, with its
 * long axis along x. Each trace starts from a seed at (x, 3, 3), and the results are read back by
 * following 32-bit pointers at fixed byte offsets. Trace starts a track, Line picks one of its two
 * lines, Node reads one float per node, and Ends reduces a track to node counts and final x
 * positions. The tests check lines that reach both edges, with and without a tensor interpolator,
 * and how limits, a seed outside the volume and the So bounds stop tracing.
 */
using Xunit;

public unsafe class FibeTrakTests {
    /// <summary>
    /// Eigenvalues 1.7e-3, 0.3e-3 and 0.3e-3 give an FA of about 0.80 and a mean of (1.7 + 0.3 +
    /// 0.3) / 3 ≈ 0.767e-3, which are the ranges the node checks below expect.
    /// </summary>
    static readonly VolDtiData* dti_data = Volume.Dti(12, 6, 6, (x, y, z) => new[] { 1.7e-3, 0.3e-3, 0.3e-3, 0, 0, 0 });

    static VolFibeTrakBuffer* Trace(TensorInterPolator* interpolator, float x, VolDiffusionTensorLimits* dt_limits) {
        float* seed = stackalloc float[] { x, 3f, 3f };
        // A single seed is passed; dt_limits may be null, and every test passes the same 1f and
        // 100.
        return Module.VOLdti_FibeTrak(dti_data, interpolator, (VolVector3D*)seed, 1, dt_limits, 1f, 100);
    }

    static VolTrakLineBuffer* Line(VolFibeTrakBuffer* FTBdata, int side) {
        // Follows the pointer stored at offset 4, then the pointer it points to, and reads the
        // line pointer at byte offset side of that block; the callers use side 20 and 24 for the
        // two lines.
        return (VolTrakLineBuffer*)*(int*)(*(int*)*(int*)((nint)FTBdata + 4) + side);
    }

    static float Node(VolTrakLineBuffer* TLBdata, int field, int node) {
        // field is a byte offset in the line record that holds a pointer to a float array, and
        // node indexes that array.
        return ((float*)*(int*)((nint)TLBdata + field))[node];
    }

    // The node counts of both lines and where each ends along x, shorter line first.
    static float[] Ends(VolFibeTrakBuffer* FTBdata) {
        // The first short of each line is its node count; on a tie, the line at side 20 comes
        // first.
        bool forwardFirst = *(short*)Line(FTBdata, 20) <= *(short*)Line(FTBdata, 24);
        VolTrakLineBuffer* first = Line(FTBdata, forwardFirst ? 20 : 24), second = Line(FTBdata, forwardFirst ? 24 : 20);
        short firstCount = *(short*)first, secondCount = *(short*)second;
        // An empty line has no last node, so -1 stands in for its end position.
        return new[] { firstCount, firstCount == 0 ? -1 : System.MathF.Round(Node(first, 4, firstCount - 1), 3), secondCount, secondCount == 0 ? -1 : System.MathF.Round(Node(second, 4, secondCount - 1), 3) };
    }

    [Fact]
    public void LinesRunAlongTheFibreToTheEdges() {
        // Sets the flag at offset 0 to 1 and the threshold at offset 4 to 0.2; the FA of about 0.8
        // stays above it, so tracing is not stopped.
        VolDiffusionTensorLimits limits = default;
        *(int*)&limits = 1;
        *(float*)((nint)(&limits) + 4) = 0.2f;
        VolFibeTrakBuffer* FTBdata = Trace(null, 5f, &limits);
        // With unit steps from x = 5, going down through 5, 4, 3, 2, 1, 0 gives six nodes ending
        // at 0, and going up through 5 to 11 gives seven nodes ending at 11.
        Assert.Equal(new float[] { 6, 0, 7, 11 }, Ends(FTBdata));
        VolTrakLineBuffer* line = Line(FTBdata, 20);
        // At every node, y and z stay at 3, the fields at 16 and 20 match the FA and mean
        // diffusivity, and the field at 24 is 1.
        for (int node = 0; node < *(short*)line; node++) {
            Assert.Equal(3f, Node(line, 8, node), 2);
            Assert.Equal(3f, Node(line, 12, node), 2);
            Assert.InRange(Node(line, 16, node), 0.78f, 0.82f);
            Assert.InRange(Node(line, 20, node), 0.75e-3f, 0.78e-3f);
            Assert.Equal(1f, Node(line, 24, node), 3);
        }
        // The four ints at offsets 36, 40, 44 and 48 of the line record must be non-zero.
        for (int mark = 36; mark <= 48; mark += 4) {
            Assert.NotEqual(0, *(int*)((nint)line + mark));
        }
        Module.VOLdti_DeleteFibeTrakBuffer(FTBdata);
        // Lists a slab 12 voxels long in x, covering y and z from 2 to 4 around the seed's line.
        int* voxels = stackalloc int[12 * 9 * 3];
        for (int voxel = 0; voxel < 12 * 9; voxel++) {
            voxels[voxel * 3] = voxel / 9;
            voxels[voxel * 3 + 1] = 2 + voxel % 3;
            voxels[voxel * 3 + 2] = 2 + voxel / 3 % 3;
        }
        TensorInterPolator* interpolator = Module.new_tensor_interpolator(dti_data, (VolIntVector3D*)voxels, 12 * 9, 0, 0f);
        // Tracing through the interpolator must give the same line lengths and ends.
        Assert.Equal(new float[] { 6, 0, 7, 11 }, Ends(Trace(interpolator, 5f, &limits)));
    }

    [Fact]
    public void LimitsAndPositionsStopLines() {
        // Null limits give the same full lines as the permissive 0.2 threshold.
        Assert.Equal(new float[] { 6, 0, 7, 11 }, Ends(Trace(null, 5f, null)));
        // x = 12.5 lies beyond the 12-voxel width, so both lines come back empty.
        Assert.Equal(new float[] { 0, -1, 0, -1 }, Ends(Trace(null, 12.5f, null)));
        VolDiffusionTensorLimits limits = default;
        VolDiffusionTensorLimits* dt_limits = &limits;
        *(int*)dt_limits = 1;
        *(float*)((nint)dt_limits + 4) = 0.9f;
        // A threshold of 0.9 is above the FA of about 0.8, so tracing stops before either line
        // gets a node.
        Assert.Equal(new float[] { 0, -1, 0, -1 }, Ends(Trace(null, 5f, dt_limits)));
        *(int*)dt_limits = 0;
        *(int*)((nint)dt_limits + 32) = 1;
        *(float*)((nint)dt_limits + 36) = 1001f;
        // The flag at 32 with a bound of 1001 at 36 stops tracing, because So is 1000 in every
        // voxel.
        Assert.Equal(new float[] { 0, -1, 0, -1 }, Ends(Trace(null, 5f, dt_limits)));
        Assert.Equal(1, Module.check_if_stop_by_So_min(1000, dt_limits));
        *(float*)((nint)dt_limits + 36) = 1000f;
        // The bound is strict: an So equal to the minimum does not stop.
        Assert.Equal(0, Module.check_if_stop_by_So_min(1000, dt_limits));
        *(float*)((nint)dt_limits + 44) = 1000f;
        Assert.Equal(0, Module.check_if_stop_by_So_max(1000, dt_limits));
        *(float*)((nint)dt_limits + 44) = 999f;
        // The maximum at 44 is also strict: 1000 stops only once the bound drops to 999.
        Assert.Equal(1, Module.check_if_stop_by_So_max(1000, dt_limits));
    }
}
