internal partial class Module {
    public static unsafe void delete_fibetrak_buffer(VolFibeTrakBuffer* FTBdata) {
        throw new System.NotImplementedException();
    }
    public static unsafe int check_if_within_volume(VolVector3D* position, VolRawVolumeData* volume) {
        throw new System.NotImplementedException();
    }
    public static unsafe int precheck_by_So(VolVector3D* position, VolRawVolumeData* volume, VolDiffusionTensorLimits* dt_limits) {
        throw new System.NotImplementedException();
    }
}
