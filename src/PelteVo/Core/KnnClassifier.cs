using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteVo.Core
{
    /// <summary>
    /// KNN + PCA closed-set classifier.
    /// Replicates: StandardScaler → PCA → KNN(k, distance weights) → proba
    /// </summary>
    public class KnnClassifier
    {
        // Training state
        private double[] _scalerMean;              // StandardScaler mean
        /// <summary>
        /// Population standard deviation, dividing by n. A feature with almost no spread is stored
        /// as 1.0, so it is centred but not rescaled.
        /// </summary>
        private double[] _scalerStd;               // StandardScaler std
        /// <summary>
        /// Rows are unit-length directions in order of falling eigenvalue. In the Gram path a row
        /// stays all zeros when its eigenvalue or norm is at most 1e-12, and that coordinate then
        /// projects to 0 for every vector.
        /// </summary>
        private double[,] _pcaComponents;          // PCA eigenvectors (n_components x n_features)
        private double[] _pcaMean;                 // PCA mean
        private double[] _explainedVarianceRatio;  // PCA variance ratio

        /// <summary>
        /// Each row has NComponents entries and matches _trainingLabels by index.
        /// </summary>
        private double[][] _trainingPoints;        // KNN training data (PCA-transformed)
        private string[] _trainingLabels;          // KNN labels
        /// <summary>
        /// Sorted with the default string comparer. Every probability array below uses this same
        /// index order.
        /// </summary>
        private string[] _classes;                 // Unique classes (alphabetical)

        public int NComponents { get; private set; }          // PCA components
        public int NNeighbors { get; private set; }           // KNN k

        /// <summary>Sorted class names</summary>
        public string[] Classes => _classes;

        /// <summary>PCA explained variance ratio per component</summary>
        public double[] ExplainedVarianceRatio => _explainedVarianceRatio;

        /// <summary>Whether model is trained and ready for inference</summary>
        public bool IsReady => _trainingPoints != null && _classes != null && _pcaComponents != null;

        // ════════════════════════════════════════════════════════════════
        // Public accessors for MLService persistence
        // ════════════════════════════════════════════════════════════════

        public double[] ScalerMean => _scalerMean;
        public double[] ScalerStd => _scalerStd;
        public double[,] PcaComponents => _pcaComponents;
        public double[] PcaMean => _pcaMean;
        public double[][] TrainingPoints => _trainingPoints;
        public string[] TrainingLabels => _trainingLabels;

        // ════════════════════════════════════════════════════════════════
        // Training (full refit from all face data)
        // ════════════════════════════════════════════════════════════════

        /// <summary>
        /// Fit classifier from embedding vectors and labels:
        ///   1. StandardScaler fit
        ///   2. PCA fit (n_components = min(configured, n_samples - 1, n_features))
        ///   3. KNN fit on PCA-transformed data
        /// </summary>
        public (bool success, string message) Fit(float[][] embeddings, string[] labels,
            int pcaDim = 128, int kNeighbors = 3)
        {
            if (embeddings.Length < 2)
                return (false, "At least 2 samples are needed to train the classifier");

            // Store classes (sorted)
            _classes = labels.Distinct().OrderBy(c => c).ToArray();

            // Cap k at number of training samples - 1
            NNeighbors = Math.Min(kNeighbors, embeddings.Length - 1);

            // Convert float[][] to double[][] for math operations
            int nSamples = embeddings.Length;
            // The first row sets the feature count and every row is read at this length, so the
            // array must be non-empty and all rows the same length.
            int nFeatures = embeddings[0].Length;

            var X = new double[nSamples][];
            for (int i = 0; i < nSamples; i++)
            {
                X[i] = new double[nFeatures];
                for (int j = 0; j < nFeatures; j++)
                    X[i][j] = embeddings[i][j];
            }

            // Step 1: StandardScaler
            FitScaler(X);
            var X_scaled = TransformScaler(X);

            // Step 2: PCA
            NComponents = Math.Min(pcaDim, Math.Min(nSamples - 1, nFeatures));
            // NComponents must be set before FitPca, which sizes the component matrix from it.
            // Centering leaves at most n-1 directions with variance, so 10 samples of 576 features
            // give at most 9 components.
            FitPca(X_scaled);
            var X_pca = TransformPca(X_scaled);

            // Step 3: Store training points for KNN lookup
            _trainingPoints = X_pca;
            // Copied, so later changes to the caller's array cannot shift labels against
            // _trainingPoints.
            _trainingLabels = (string[])labels.Clone();

            // The ratios sum to the share of variance kept, so 0.9 is reported as "90.0%".
            double totalVariance = _explainedVarianceRatio.Sum() * 100;

            return (true, $"Classifier updated: {NComponents} PCA components ({totalVariance:F1}% variance), {NNeighbors} neighbors");
        }

        /// <summary>Clear trained state</summary>
        public void Clear()
        {
            _scalerMean = null;
            _scalerStd = null;
            _pcaComponents = null;
            _pcaMean = null;
            _explainedVarianceRatio = null;
            _trainingPoints = null;
            _trainingLabels = null;
            _classes = null;
            NComponents = 0;
            NNeighbors = 0;
        }

        /// <summary>
        /// Restore projection pipeline from saved Realm model.
        /// Called by MLService.LoadModel() to avoid full retrain on startup.
        /// </summary>
        public void Restore(double[] scalerMean, double[] scalerStd,
            double[,] pcaComponents, double[] pcaMean,
            double[] varianceRatio,
            double[][] trainingPoints, string[] trainingLabels,
            string[] classes, int nNeighbors)
        {
            _scalerMean = scalerMean;
            _scalerStd = scalerStd;
            _pcaComponents = pcaComponents;
            _pcaMean = pcaMean;
            _explainedVarianceRatio = varianceRatio;
            _trainingPoints = trainingPoints;
            _trainingLabels = trainingLabels;
            _classes = classes;
            // The component count is read from the stored matrix, so it always matches the
            // projection used at prediction time.
            NComponents = pcaComponents.GetLength(0);
            NNeighbors = nNeighbors;
        }

        // ════════════════════════════════════════════════════════════════
        // StandardScaler
        // ════════════════════════════════════════════════════════════════

        private void FitScaler(double[][] X)
        {
            int n = X.Length;
            int d = X[0].Length;

            _scalerMean = new double[d];
            _scalerStd = new double[d];

            var sum = new double[d];
            var sumSq = new double[d];
            for (int i = 0; i < n; i++)
            {
                var row = X[i];
                for (int j = 0; j < d; j++)
                {
                    double v = row[j];
                    sum[j] += v;
                    sumSq[j] += v * v;
                }
            }

            for (int j = 0; j < d; j++)
            {
                double mean = sum[j] / n;
                _scalerMean[j] = mean;

                // Single-pass variance, E[x²] minus mean². Rounding can push it slightly below
                // zero, so it is clamped before the square root.
                double var = sumSq[j] / n - mean * mean;
                if (var < 0) var = 0;
                _scalerStd[j] = Math.Sqrt(var);

                // A constant feature scales to 0 after centering instead of dividing by zero.
                if (_scalerStd[j] < 1e-10)
                    _scalerStd[j] = 1.0; // Prevent division by zero
            }
        }

        private double[][] TransformScaler(double[][] X)
        {
            var result = new double[X.Length][];
            for (int i = 0; i < X.Length; i++)
            {
                result[i] = new double[X[i].Length];
                for (int j = 0; j < X[i].Length; j++)
                    result[i][j] = (X[i][j] - _scalerMean[j]) / _scalerStd[j];
            }
            return result;
        }

        /// <summary>Scale a single embedding vector</summary>
        public double[] ScaleOne(float[] embedding)
        {
            var result = new double[embedding.Length];
            for (int i = 0; i < embedding.Length; i++)
                result[i] = (embedding[i] - _scalerMean[i]) / _scalerStd[i];
            return result;
        }

        // ════════════════════════════════════════════════════════════════
        // PCA (via eigendecomposition of covariance matrix)
        // ════════════════════════════════════════════════════════════════

        private void FitPca(double[][] X_scaled)
        {
            int n = X_scaled.Length;      // n_samples
            int d = X_scaled[0].Length;   // n_features

            // Compute mean
            _pcaMean = new double[d];
            for (int i = 0; i < n; i++)
            {
                var row = X_scaled[i];
                for (int j = 0; j < d; j++)
                    _pcaMean[j] += row[j];
            }
            for (int j = 0; j < d; j++)
                _pcaMean[j] /= n;

            // Center data: X_centered[i][j] = X_scaled[i][j] - mean[j]
            var centered = Matrix<double>.Build.Dense(n, d);
            for (int i = 0; i < n; i++)
            {
                var row = X_scaled[i];
                for (int j = 0; j < d; j++)
                    centered[i, j] = row[j] - _pcaMean[j];
            }

            // scikit-learn PCA uses SVD of centered data:
            //   U  -> sample projections
            //   S  -> singular values
            //   Vt -> principal components
            // Our training usually has n_samples << n_features, so use the
            // Gram matrix XXᵀ instead. This avoids an enormous d×d covariance
            // eigendecomposition while recovering the same principal directions.
            if (n <= d)
                FitPcaFromGram(centered, n, d);
            else
                FitPcaFromScatter(centered, d);
        }

        private void FitPcaFromScatter(Matrix<double> centered, int d)
        {
            // The d×d scatter XᵀX is used only when samples outnumber features. The largest
            // eigenvalues are taken from the end of the list below.
            var eig = centered.TransposeThisAndMultiply(centered).Evd(Symmetricity.Symmetric);
            var eigenValues = eig.EigenValues;
            var eigenVectors = eig.EigenVectors;

            // Scatter eigenvalues are n times the variances, and that factor cancels in the ratio.
            // Negative eigenvalues from rounding are left out of the total.
            double totalVariance = SumPositive(eigenValues, d);
            _pcaComponents = new double[NComponents, d];
            _explainedVarianceRatio = new double[NComponents];

            for (int i = 0; i < NComponents; i++)
            {
                int idx = d - 1 - i; // reverse order (descending eigenvalues)
                for (int j = 0; j < d; j++)
                    _pcaComponents[i, j] = eigenVectors[j, idx];

                _explainedVarianceRatio[i] = PositiveOrZero(eigenValues[idx].Real) / totalVariance;
            }
        }

        private void FitPcaFromGram(Matrix<double> centered, int n, int d)
        {
            // The Gram matrix XXᵀ is n×n, so 50 samples need a 50×50 decomposition rather than
            // 576×576.
            var eig = centered.TransposeAndMultiply(centered).Evd(Symmetricity.Symmetric);
            var eigenValues = eig.EigenValues;
            var eigenVectors = eig.EigenVectors;

            // The Gram and scatter matrices share their non-zero eigenvalues, so these ratios
            // equal those of the scatter path.
            double totalVariance = SumPositive(eigenValues, n);
            _pcaComponents = new double[NComponents, d];
            _explainedVarianceRatio = new double[NComponents];

            for (int i = 0; i < NComponents; i++)
            {
                int idx = n - 1 - i;
                double eigenValue = PositiveOrZero(eigenValues[idx].Real);
                _explainedVarianceRatio[i] = eigenValue / totalVariance;

                // A zero eigenvalue has no feature-space direction. The row stays zero but still
                // counts toward NComponents.
                if (eigenValue <= 1e-12)
                    continue;

                // Gram eigenvectors are samples; XᵀU gives feature-space directions.
                var component = centered.TransposeThisAndMultiply(eigenVectors.Column(idx));
                // Xᵀu has squared length uᵀXXᵀu, which is the eigenvalue. Dividing by the norm
                // makes the component unit length, like the scatter eigenvectors.
                double norm = component.L2Norm();
                if (norm <= 1e-12)
                    continue;

                for (int j = 0; j < d; j++)
                    _pcaComponents[i, j] = component[j] / norm;
            }
        }

        private static double SumPositive(Vector<System.Numerics.Complex> eigenValues, int count)
        {
            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                double v = eigenValues[i].Real;
                if (v > 0)
                    sum += v;
            }

            // Falls back to 1.0 when nothing is positive, so every ratio comes out 0 rather than
            // NaN.
            return sum > 0 ? sum : 1.0;
        }

        private static double PositiveOrZero(double value)
        {
            return value > 0 ? value : 0.0;
        }

        /// <summary>Transform one scaled vector into PCA space.</summary>
        public double[] TransformPcaOne(double[] scaled)
        {
            var result = new double[NComponents];
            int d = scaled.Length;
            int c = NComponents;
            for (int i = 0; i < c; i++)
            {
                double sum = 0;
                for (int j = 0; j < d; j++)
                    sum += (scaled[j] - _pcaMean[j]) * _pcaComponents[i, j];
                result[i] = sum;
            }
            return result;
        }

        private double[][] TransformPca(double[][] X_scaled)
        {
            var result = new double[X_scaled.Length][];
            for (int i = 0; i < X_scaled.Length; i++)
                result[i] = TransformPcaOne(X_scaled[i]);
            return result;
        }

        // ════════════════════════════════════════════════════════════════
        // KNN (brute-force)
        // ════════════════════════════════════════════════════════════════

        /// <summary>
        /// Find K nearest neighbors and return (distances, indices).
        /// </summary>
        public (double[] distances, int[] indices) KNeighbors(double[] query, int? k = null)
        {
            // neighborCount must not exceed the number of training points, because the loop below
            // reads the first neighborCount sorted entries.
            int neighborCount = k ?? NNeighbors;
            if (_trainingPoints == null)
                throw new InvalidOperationException("Classifier not trained");

            // Compute distances to all training points
            var distances = new (double dist, int idx)[_trainingPoints.Length];
            for (int i = 0; i < _trainingPoints.Length; i++)
            {
                double dist = EuclideanDistance(query, _trainingPoints[i]);
                distances[i] = (dist, i);
            }

            // Sort by distance (ascending)
            Array.Sort(distances, (a, b) => a.dist.CompareTo(b.dist));

            // Take K nearest
            var dists = new double[neighborCount];
            var indices = new int[neighborCount];
            for (int i = 0; i < neighborCount; i++)
            {
                dists[i] = distances[i].dist;
                indices[i] = distances[i].idx;
            }

            return (dists, indices);
        }

        /// <summary>
        /// Predict class label for a query point in PCA space.
        /// Weighted voting: weight = 1/(distance + eps) for neighbors of matching class.
        /// </summary>
        public string Predict(double[] queryPca)
        {
            var proba = PredictProba(queryPca);
            int bestIdx = 0;
            // On equal probabilities the lower index wins, which is the earlier class in sorted
            // order.
            for (int i = 1; i < proba.Length; i++)
                if (proba[i] > proba[bestIdx]) bestIdx = i;
            return _classes[bestIdx];
        }

        /// <summary>
        /// Predict class probabilities.
        /// Distance weighted sum: sum(weight[i] for neighbors of each class) / total weight
        /// </summary>
        public float[] PredictProba(double[] queryPca)
        {
            if (_classes == null || _trainingPoints == null || _trainingLabels == null)
                throw new InvalidOperationException("Classifier not trained");

            var (distances, indices) = KNeighbors(queryPca);

            // Weighted voting
            var scores = new double[_classes.Length];
            double totalWeight = 0;

            for (int i = 0; i < distances.Length; i++)
            {
                // The 1e-10 offset keeps an exact match at distance 0 finite. Such a neighbour
                // gets weight 1e10 and decides the vote.
                double weight = 1.0 / (distances[i] + 1e-10);
                string sampleClass = _trainingLabels[indices[i]];
                // Every training label must appear in _classes, also for a restored model. An
                // unknown label gives -1 and the array access throws.
                int classIdx = Array.IndexOf(_classes, sampleClass);
                scores[classIdx] += weight;
                totalWeight += weight;
            }

            // Normalize
            var proba = new float[_classes.Length];
            // Classes with no neighbour among the k get 0, and the values sum to 1.
            for (int i = 0; i < _classes.Length; i++)
                proba[i] = (float)(scores[i] / totalWeight);

            return proba;
        }

        /// <summary>Full pipeline: raw embedding → scale → PCA → KNN predict</summary>
        public (string classId, float confidence, float[] probabilities, double avgNeighborDistance)
            PredictFull(float[] embedding)
        {
            var scaled = ScaleOne(embedding);
            var pcaVec = TransformPcaOne(scaled);
            var proba = PredictProba(pcaVec);

            int maxIdx = 0;
            for (int i = 1; i < proba.Length; i++)
                if (proba[i] > proba[maxIdx]) maxIdx = i;

            string classId = _classes[maxIdx];
            float confidence = proba[maxIdx];

            // Average neighbor distance for narrow-set detection
            var (distances, _) = KNeighbors(pcaVec);
            double avgDist = distances.Average();

            return (classId, confidence, proba, avgDist);
        }

        /// <summary>Full pipeline with top-N predictions (for test window)</summary>
        public (List<(string classId, float confidence)> topN,
                float[] probabilities,
                double avgNeighborDistance)
            PredictFull(float[] embedding, int predictLength)
        {
            var scaled = ScaleOne(embedding);
            var pcaVec = TransformPcaOne(scaled);
            var proba = PredictProba(pcaVec);

            // Get top-N indices (descending)
            var indices = new int[0];
            // Slots start at -1, meaning empty. Each probability goes before the first slot that
            // is empty or holds a lower value, the rest shift down, and the last one drops off.
            Array.Resize(ref indices, predictLength);
            for (int i = 0; i < predictLength; i++)
                indices[i] = -1;
            for (int i = 0; i < proba.Length; i++)
            {
                // Insert into sorted top-N array
                for (int j = 0; j < predictLength; j++)
                {
                    if (indices[j] < 0 || proba[i] > proba[indices[j]])
                    {
                        for (int m = predictLength - 1; m > j; m--)
                            indices[m] = indices[m - 1];
                        indices[j] = i;
                        break;
                    }
                }
            }
            // When predictLength is larger than the class count, the unused slots fall back to
            // class 0, so that class can appear more than once.
            for (int i = 0; i < predictLength; i++)
                if (indices[i] < 0) indices[i] = 0;

            var topN = new List<(string, float)>();
            for (int i = 0; i < predictLength; i++)
                topN.Add((_classes[indices[i]], proba[indices[i]]));

            var (distances, _) = KNeighbors(pcaVec);
            double avgDist = distances.Average();

            return (topN, proba, avgDist);
        }

        /// <summary>
        /// Get transformed training points for t-SNE visualization.
        /// Returns PCA-transformed points.
        /// </summary>
        public double[][] GetTransformedTrainingPoints()
        {
            // Returns an empty array rather than null when the model is untrained.
            return _trainingPoints ?? new double[0][];
        }

        /// <summary>Euclidean distance between two double vectors</summary>
        private static double EuclideanDistance(double[] a, double[] b)
        {
            double sum = 0;
            for (int i = 0; i < a.Length; i++)
            {
                double d = a[i] - b[i];
                sum += d * d;
            }
            return Math.Sqrt(sum);
        }
    }
}
