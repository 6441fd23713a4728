internal partial class Module {
    public static unsafe void fa(VolRawVolumeData* volume, VolDtiRegionGrowingContext* rg_context) {
        throw new System.NotImplementedException();
    }
    public static unsafe void ez(VolDtiData* dti_data, VolDtiRegionGrowingContext* rg_context) {
        throw new System.NotImplementedException();
    }
}
