internal partial class Module {
    /// <summary>
    /// The channel count, So channel count, b-values and gradients are later read from +4, +8, +12
    /// + 4c and +1036 + 12c, but none are set here.
    /// </summary>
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
    /// <summary>
    /// Returns a 104-byte workspace: a 4x4 array at +0, a design matrix of numDwiChannels rows by 6
    /// at +52, and a log-ratio vector at +56. It returns null when the properties are not accepted
    /// or the allocation fails.
    /// </summary>
    public static unsafe VolDiffusionTensorData* VOLdti_NewDiffusionTensorData(VolDtiData* dti_data) {
        // The design matrix needs the channels and gradients of accepted properties.
        if (*(int*)((nint)dti_data + 4112) != 1) {
            return null;
        }
        VolDiffusionTensorData* DTdata = (VolDiffusionTensorData*)malloc(104u);
        if (DTdata == null) {
            return null;
        }
        // The So channels come first and the rest are DWI channels, so row r uses channel
        // numSoChannels + r. For example, 8 channels with 2 So channels give 6 rows.
        int numSoChannels = *(int*)((nint)dti_data + 8);
        int numDwiChannels = *(int*)((nint)dti_data + 4) - numSoChannels;
        VolMatrix* design = VOL_NewMatrix(numDwiChannels, 6);
        *(int*)DTdata = (int)VOL_New2DArray(4, 4, 6);
        *(int*)((nint)DTdata + 52) = (int)design;
        *(int*)((nint)DTdata + 56) = (int)VOL_NewVector(numDwiChannels);
        // One row per DWI channel: b * (gx^2, gy^2, gz^2, 2gxgy, 2gxgz, 2gygz).
        for (int row = 0; row < numDwiChannels; row++) {
            int channel = numSoChannels + row;
            float bValue = *(float*)((nint)dti_data + 12 + channel * 4);
            float* gradient = (float*)((nint)dti_data + 1036 + channel * 12);
            float* target = (float*)*(int*)((nint)design + 8) + row * 6;
            // For example, b 1000 and gradient (0.6, 0.8, 0) give the row (360, 640, 0, 960, 0,
            // 0).
            target[0] = bValue * gradient[0] * gradient[0];
            target[1] = bValue * gradient[1] * gradient[1];
            target[2] = bValue * gradient[2] * gradient[2];
            target[3] = bValue * 2f * gradient[0] * gradient[1];
            target[4] = bValue * 2f * gradient[0] * gradient[2];
            target[5] = bValue * 2f * gradient[1] * gradient[2];
        }
        return DTdata;
    }
    /// <summary>
    /// Fits the six tensor components at a float position by weighted least squares on ln(So / S) =
    /// B d. On success it returns 1 and writes So to +88, the RMS residual to +92 and the
    /// components to +20..+40. It returns 0, writing none of these, when So &lt;= 0, a DWI signal
    /// &lt;= 0 or the solve fails. No eigenvalues are computed here.
    /// </summary>
    public static unsafe int VOLdti_CalcDiffusionTensor(VolDtiData* dti_data, VolDiffusionTensorData* DTdata, VolVector3D* position) {
        float x = *(float*)position;
        float y = *(float*)((nint)position + 4);
        float z = *(float*)((nint)position + 8);
        VolRawVolumeData* volume = (VolRawVolumeData*)*(int*)dti_data;
        int* size = (int*)*(int*)volume;
        int* channels = (int*)*(int*)((nint)volume + 16);
        int numSoChannels = *(int*)((nint)dti_data + 8);
        VolMatrix* design = (VolMatrix*)*(int*)((nint)DTdata + 52);
        int numDwiChannels = *(int*)design;
        float* ratios = (float*)*(int*)(*(int*)((nint)DTdata + 56) + 4);
        double soSum = 0d;
        for (int channel = 0; channel < numSoChannels; channel++) {
            soSum = VOL_GetValueOf3DArraySINT16i((void***)channels[channel], size[0], size[1], size[2], x, y, z) + soSum;
        }
        // So is the mean of the So channels; for example, 1000 and 1200 give 1100.
        float so = (float)(soSum / numSoChannels);
        if (so <= 0f) {
            return 0;
        }
        // W = diag(S^2) weights each channel's ln(So / S) by its signal.
        VolMatrix* weights = VOL_NewMatrix(numDwiChannels, numDwiChannels);
        float* weight = (float*)*(int*)((nint)weights + 8);
        for (int row = 0; row < numDwiChannels; row++) {
            float signal = VOL_GetValueOf3DArraySINT16i((void***)channels[numSoChannels + row], size[0], size[1], size[2], x, y, z);
            // A signal that is not positive has no logarithm.
            if (signal <= 0f) {
                VOL_DeleteMatrix(weights);
                return 0;
            }
            // For example, So 1100 and S 550 give ln 2 ≈ 0.693 with weight 302500, so low-signal
            // channels count less.
            ratios[row] = (float)System.Math.Log(so / signal);
            weight[row * numDwiChannels + row] = signal * signal;
        }
        // (B^T W B) d = B^T W y
        VolMatrix* transposed = VOL_GetTransposedMatrix(design);
        VolMatrix* normal = VOL_Multiply3Matrices(transposed, weights, design);
        VolVector* right = VOL_NewVector(6);
        float* rightData = (float*)*(int*)((nint)right + 4);
        float* transposedData = (float*)*(int*)((nint)transposed + 8);
        for (int component = 0; component < 6; component++) {
            for (int row = 0; row < numDwiChannels; row++) {
                // Since W is diagonal, only weight[r][r] enters the product, and transposedData
                // row component is column component of B.
                rightData[component] += transposedData[component * numDwiChannels + row] * weight[row * numDwiChannels + row] * ratios[row];
            }
        }
        VolVector* solution = VOLnumerical_SolveLinearEquationsLU(normal, right);
        VOL_DeleteMatrix(transposed);
        VOL_DeleteMatrix(weights);
        VOL_DeleteMatrix(normal);
        VOL_DeleteVector(right);
        if (solution == null) {
            return 0;
        }
        float* d = (float*)*(int*)((nint)solution + 4);
        float* designData = (float*)*(int*)((nint)design + 8);
        double squares = 0d;
        // Each residual is y_r minus row r of B times d, and the RMS is taken over the DWI
        // channels. For example, residuals 0.01 and -0.01 give 0.01.
        for (int row = 0; row < numDwiChannels; row++) {
            double residual = ratios[row];
            for (int component = 0; component < 6; component++) {
                residual -= designData[row * 6 + component] * d[component];
            }
            squares += residual * residual;
        }
        *(float*)((nint)DTdata + 88) = so;
        *(float*)((nint)DTdata + 92) = (float)System.Math.Sqrt(squares / numDwiChannels);
        VOLdti_SetDiffusionTensorData(DTdata, d[0], d[1], d[2], d[3], d[4], d[5]);
        VOL_DeleteVector(solution);
        return 1;
    }
    /// <summary>
    /// The integer voxel becomes an exact float position, so the fit matches
    /// VOLdti_CalcDiffusionTensor at that point.
    /// </summary>
    public static unsafe int VOLdti_CalcDiffusionTensorAtVoxel(VolDtiData* dti_data, VolDiffusionTensorData* DTdata, VolIntVector3D* position) {
        float* point = stackalloc float[] { *(int*)position, *(int*)((nint)position + 4), *(int*)((nint)position + 8) };
        return VOLdti_CalcDiffusionTensor(dti_data, DTdata, (VolVector3D*)point);
    }
    public static unsafe void VOLdti_SetDiffusionTensorData(VolDiffusionTensorData* DTdata, float dxx, float dyy, float dzz, float dxy, float dxz, float dyz) {
        *(float*)((nint)DTdata + 20) = dxx;
        *(float*)((nint)DTdata + 24) = dyy;
        *(float*)((nint)DTdata + 28) = dzz;
        *(float*)((nint)DTdata + 32) = dxy;
        *(float*)((nint)DTdata + 36) = dxz;
        *(float*)((nint)DTdata + 40) = dyz;
    }
    /// <summary>
    /// Returns 1 with lambda1 &gt;= lambda2 &gt;= lambda3 at +16, +12 and +8, and the eigenvector
    /// of lambda k in column k, rows 1..3. It returns 0, leaving the lambdas unchanged, when an
    /// eigenvalue takes 30 QL iterations. For example, the diagonal tensor (1.7e-3, 0.3e-3, 0.3e-3)
    /// with zero off-diagonals needs no reduction or rotation: the lambdas are 1.7e-3, 0.3e-3 and
    /// 0.3e-3, and e1 is (1, 0, 0).
    /// </summary>
    public static unsafe int VOLdti_DiagonalizeDiffusionTensorData(VolDiffusionTensorData* DTdata) {
        // a[1..3][1..3] of the 4x4 array holds the tensor, then the eigenvectors as columns.
        float** a = stackalloc float*[4];
        for (int row = 0; row < 4; row++) {
            a[row] = (float*)*(int*)(*(int*)DTdata + row * 4);
        }
        // Indices run from 1 to 3, and row and column 0 are never used.
        a[1][1] = *(float*)((nint)DTdata + 20);
        a[2][2] = *(float*)((nint)DTdata + 24);
        a[3][3] = *(float*)((nint)DTdata + 28);
        a[1][2] = a[2][1] = *(float*)((nint)DTdata + 32);
        a[1][3] = a[3][1] = *(float*)((nint)DTdata + 36);
        a[2][3] = a[3][2] = *(float*)((nint)DTdata + 40);
        float* d = stackalloc float[4];
        float* e = stackalloc float[4];
        // Householder reduction to tridiagonal form: diagonal in d, off-diagonal in e, the
        // accumulated transformation in a.
        for (int i = 3; i >= 2; i--) {
            int l = i - 1;
            float h = 0f;
            float scale = 0f;
            // Dividing the row by the sum of its magnitudes keeps h from overflowing or
            // underflowing.
            for (int k = 1; k <= l; k++) {
                scale += System.Math.Abs(a[i][k]);
            }
            // With one element left, or nothing to reduce, the row is already tridiagonal.
            if (l == 1 || scale == 0f) {
                e[i] = a[i][l];
            } else {
                for (int k = 1; k <= l; k++) {
                    a[i][k] /= scale;
                    h += a[i][k] * a[i][k];
                }
                float f = a[i][l];
                // g takes the sign opposite to f, so f - g adds magnitudes instead of cancelling
                // them.
                float g = f >= 0f ? -(float)System.Math.Sqrt(h) : (float)System.Math.Sqrt(h);
                e[i] = scale * g;
                h -= f * g;
                a[i][l] = f - g;
                f = 0f;
                // a[j][i] keeps u / h for the accumulation below, and e[j] collects the product of
                // the matrix with u, divided by h.
                for (int j = 1; j <= l; j++) {
                    a[j][i] = a[i][j] / h;
                    g = 0f;
                    for (int k = 1; k <= j; k++) {
                        g += a[j][k] * a[i][k];
                    }
                    for (int k = j + 1; k <= l; k++) {
                        g += a[k][j] * a[i][k];
                    }
                    e[j] = g / h;
                    f += e[j] * a[i][j];
                }
                // hh sets q = p - hh u, and the loop below then applies A - q u^T - u q^T to the
                // lower triangle.
                float hh = f / (h + h);
                for (int j = 1; j <= l; j++) {
                    f = a[i][j];
                    e[j] = g = e[j] - hh * f;
                    for (int k = 1; k <= j; k++) {
                        a[j][k] -= f * e[k] + g * a[i][k];
                    }
                }
            }
            d[i] = h;
        }
        // A zero d[1] skips the accumulation for the first row, which has nothing left of its
        // diagonal.
        d[1] = 0f;
        for (int i = 1; i <= 3; i++) {
            if (d[i] != 0f) {
                for (int j = 1; j < i; j++) {
                    float g = 0f;
                    for (int k = 1; k < i; k++) {
                        g += a[i][k] * a[k][j];
                    }
                    for (int k = 1; k < i; k++) {
                        a[k][j] -= g * a[k][i];
                    }
                }
            }
            // The diagonal of the tridiagonal matrix moves into d, and a is reset to the identity
            // in this row and column, ready for the rotations.
            d[i] = a[i][i];
            a[i][i] = 1f;
            for (int j = 1; j < i; j++) {
                a[j][i] = a[i][j] = 0f;
            }
        }
        // The QL method with implicit shifts on the tridiagonal matrix, rotating the columns of a.
        e[1] = e[2];
        // The off-diagonal shifts so that e[i] couples d[i] and d[i + 1], with e[3] = 0 closing
        // the chain.
        e[2] = e[3];
        e[3] = 0f;
        for (int l = 1; l <= 3; l++) {
            for (int iteration = 0; ; iteration++) {
                int m = l;
                // e[m] counts as negligible when adding its magnitude leaves the float sum
                // unchanged.
                while (m < 3 && System.Math.Abs(e[m]) + System.Math.Abs(d[m]) + System.Math.Abs(d[m + 1]) != System.Math.Abs(d[m]) + System.Math.Abs(d[m + 1])) {
                    m++;
                }
                if (m == l) {
                    break;
                }
                if (iteration == 30) {
                    return 0;
                }
                // The shift comes from the leading 2x2 block of the unreduced part.
                float g = (d[l + 1] - d[l]) / (2f * e[l]);
                float r = Hypotenuse(g, 1f);
                g = d[m] - d[l] + e[l] / (g + (g >= 0f ? r : -r));
                float s = 1f;
                float c = 1f;
                float p = 0f;
                int i;
                for (i = m - 1; i >= l; i--) {
                    float f = s * e[i];
                    float b = c * e[i];
                    e[i + 1] = r = Hypotenuse(f, g);
                    // An underflow: deflate and start this l again.
                    if (r == 0f) {
                        d[i + 1] -= p;
                        e[m] = 0f;
                        break;
                    }
                    s = f / r;
                    c = g / r;
                    g = d[i + 1] - p;
                    r = (d[i] - g) * s + 2f * c * b;
                    p = s * r;
                    d[i + 1] = g + p;
                    g = c * r - b;
                    // Each rotation applied to the tridiagonal matrix is also applied to columns i
                    // and i + 1 of a, which accumulates the eigenvectors.
                    for (int k = 1; k <= 3; k++) {
                        f = a[k][i + 1];
                        a[k][i + 1] = s * a[k][i] + c * f;
                        a[k][i] = c * a[k][i] - s * f;
                    }
                }
                // After an underflow break, i is still at least l, so the sweep restarts for the
                // same l without the final update.
                if (r == 0f && i >= l) {
                    continue;
                }
                d[l] -= p;
                e[l] = g;
                e[m] = 0f;
            }
        }
        // Sort into lambda1 >= lambda2 >= lambda3, moving the eigenvector columns along.
        for (int i = 1; i < 3; i++) {
            // For example, d = (0.3, 1.7, 0.3) becomes (1.7, 0.3, 0.3), with columns 1 and 2 of a
            // swapped along with it.
            for (int j = i + 1; j <= 3; j++) {
                if (d[j] > d[i]) {
                    (d[i], d[j]) = (d[j], d[i]);
                    for (int k = 1; k <= 3; k++) {
                        (a[k][i], a[k][j]) = (a[k][j], a[k][i]);
                    }
                }
            }
        }
        *(float*)((nint)DTdata + 16) = d[1];
        *(float*)((nint)DTdata + 12) = d[2];
        *(float*)((nint)DTdata + 8) = d[3];
        return 1;
    }
}
