// The host's types and the library's own, opaque: their fields are read and written at raw
// offsets (../shared/DESIGN.md). A size is given where a caller allocates or indexes the type.
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 12)]
internal struct VolVector3D { }
internal struct VolVector2D { }
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 12)]
internal struct VolIntSize3D { }
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 16)]
internal struct VolIntSize4D { }
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 12)]
internal struct VolIntVector3D { }
internal struct VolRawVolumeData { }
internal struct VolMatrix { }
internal struct VolVector { }
internal struct pthread_t_ { }
/// <summary>
/// Matches the 4116 bytes allocated by VOLdti_NewDiffusionTensorImageData; the last int, at +4112,
/// is the accepted flag.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 4116)]
internal struct VolDtiData { }
/// <summary>
/// Matches the 104 bytes allocated by VOLdti_NewDiffusionTensorData; the cosine at +100 is the last
/// field written.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 104)]
internal struct VolDiffusionTensorData { }
/// <summary>
/// precheck_by_So reads the So flags at +32 and +40.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 60)]
internal struct VolDiffusionTensorLimits { }
/// <summary>
/// Method at +0, seed at +4..+12, limits at +16 and +20, count at +24 and mask at +28.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 80)]
internal struct VolDtiRegionGrowingContext { }
/// <summary>
/// +0 pair count, +4 pointer to the table of pairs.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
internal struct VolFibeTrakBuffer { }
/// <summary>
/// +0 short node count, +2 short capacity, then six float array pointers at +4..+24: x, y, z, FA,
/// ADC and cosine.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 52)]
internal struct VolTrakLineBuffer { }
/// <summary>
/// The forward line sits at +20 and the backward line at +24.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 28)]
internal struct VolTrakLinePair { }
/// <summary>
/// VOLrbf_NewRbfSolution3D allocates it as 28 bytes.
/// </summary>
internal struct VolRbfSolution3D { }
/// <summary>
/// new_tensor_interpolator allocates it as 32 bytes.
/// </summary>
internal struct TensorInterPolator { }
