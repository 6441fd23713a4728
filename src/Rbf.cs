internal partial class Module {
    public static unsafe void VOLrbf_RbfReconstruction3D(VolRbfSolution3D* solution) {
        throw new System.NotImplementedException();
    }
    public static unsafe float VOLrbf_RbfInterpolation3D(VolRbfSolution3D* solution, VolVector3D* position) {
        throw new System.NotImplementedException();
    }
}
