internal partial class Module {
    public static unsafe VolDtiData* VOLdti_NewDiffusionTensorImageData(VolRawVolumeData* volume) {
        // The volume goes at +0; the properties are not accepted until they are set (+4112 is 0).
        VolDtiData* dti_data = (VolDtiData*)malloc(4116u);
        if (dti_data == null) {
            return null;
        }
        *(int*)dti_data = (int)volume;
        *(int*)((nint)dti_data + 4112) = 0;
        return dti_data;
    }
    public static unsafe int VOLdti_CalcDiffusionTensor(VolDtiData* dti_data, VolDiffusionTensorData* DTdata, VolVector3D* position) {
        throw new System.NotImplementedException();
    }
    public static unsafe int VOLdti_CalcDiffusionTensorAtVoxel(VolDtiData* dti_data, VolDiffusionTensorData* DTdata, VolIntVector3D* position) {
        throw new System.NotImplementedException();
    }
    public static unsafe int VOLdti_DiagonalizeDiffusionTensorData(VolDiffusionTensorData* DTdata) {
        throw new System.NotImplementedException();
    }
    public static unsafe void VOLdti_SetDiffusionTensorData(VolDiffusionTensorData* DTdata, float dxx, float dyy, float dzz, float dxy, float dxz, float dyz) {
        throw new System.NotImplementedException();
    }
}
