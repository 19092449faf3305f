using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PelteVo.Core
{
    /// <summary>
    /// MobileNetV3-Small → 576-dim embedding via ONNX Runtime.
    /// Output: avgpool (1, 576, 1, 1) → flattened to float[576]
    /// </summary>
    public class MobileNetBackbone : IDisposable
    {
        /// <summary>ImageNet normalization - pre-computed transform params</summary>
        private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
        /// <summary>
        /// With x in 0..255, x*InvScale - OffsetCh equals (x/255 - Mean)/Std. A red value of 255
        /// gives (1 - 0.485)/0.229 ≈ 2.25.
        /// </summary>
        private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };
        // Pre-computed inverse + offset for single-pass normalization
        private static readonly float[] InvScale = new[]
        {
            1f / (255f * Std[0]), 1f / (255f * Std[1]), 1f / (255f * Std[2])
        };
        private static readonly float[] OffsetCh = new[]
        {
            Mean[0] / Std[0], Mean[1] / Std[1], Mean[2] / Std[2]
        };
        private InferenceSession? _session;
        private string? _inputName;
        private bool _disposed;

        /// <summary>Whether the ONNX session is initialized and ready for inference</summary>
        public bool IsInitialized => _session != null;

        /// <summary>Number of embedding dimensions output by this backbone</summary>
        public int EmbeddingDim => 576;

        /// <summary>
        /// Initialize ONNX Runtime session from model file.
        /// </summary>
        public void Initialize(string onnxModelPath)
        {
            if (!File.Exists(onnxModelPath))
                throw new FileNotFoundException($"ONNX model not found: {onnxModelPath}");

            var options = new SessionOptions();
            // Performance: single inter-op thread, optimize graph
            options.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
            // InterOpNumThreads: threads used to run independent graph nodes in parallel.
            // IntraOpNumThreads: thread count for parallelism inside a single operator.
            options.InterOpNumThreads = 1;
            options.IntraOpNumThreads = 2;

            _session = new InferenceSession(onnxModelPath, options);

            // Resolve input name once.
            _inputName = _session.InputMetadata.Keys.First();
            Console.WriteLine("Initialized MobileNetV3-Small backbone (576-dim embeddings)");
        }

        /// <summary>
        /// Preprocess BGR image → ONNX input tensor:
        /// 1. Resize to 224x224
        /// 2. BGR → RGB color space conversion
        /// 3. /255 and ImageNet mean/std normalization per channel
        /// 4. NCHW 4D float tensor for ONNX Runtime input
        /// </summary>
        public DenseTensor<float> PreprocessImage(Mat img)
        {
            // A scale factor of 1.0 and no mean subtraction keep raw 0..255 values for the loop
            // below. swapRB turns BGR into RGB, and crop=false stretches to 224x224 without
            // keeping the aspect ratio.
            using var blob = OpenCvSharp.Dnn.CvDnn.BlobFromImage(
                img, /*scaleFactor=*/ 1.0,
                new OpenCvSharp.Size(224, 224),
                default,
                /*swapRB=*/ true,
                /*crop=*/ false);

            // 224 × 224 pixels in each channel plane.
            const int hw = 50176;
            const int total = 3 * hw; // 150528

            // Extract blob data in one P/Invoke round-trip
            var raw = new float[total];
            // The blob is NCHW float, so the first 3×hw floats are the R, G and B planes in turn.
            // This holds only for one three-channel image.
            Marshal.Copy(blob.Data, raw, 0, total);

            // Per-channel normalization using pre-computed InvScale + offset.
            // (x/255 - Mean) / Std = x * InvScale - Offset
            for (int ch = 0; ch < 3; ch++)
            {
                float inv = InvScale[ch], off = OffsetCh[ch];
                int baseIdx = ch * hw, end = baseIdx + hw;
                for (int i = baseIdx; i < end; i++)
                    raw[i] = raw[i] * inv - off;
            }

            var mem = new Memory<float>(raw);
            return new DenseTensor<float>(mem, new[] { 1, 3, 224, 224 });
        }

        /// <summary>
        /// Extract 576-dim embedding from a single face crop image.
        /// 
        /// Returns float[576] - the averaged feature vector before the classifier head.
        /// </summary>
        public float[] ExtractEmbedding(Mat img)
        {
            if (_session == null)
                throw new InvalidOperationException("Backbone not initialized. Call Initialize() first.");

            var inputTensor = PreprocessImage(img);

            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(_inputName!, inputTensor)
            };

            using var results = _session.Run(inputs);

            // First output tensor contains avgpool features: (1, 576, 1, 1) → flattened to float[576]
            return results.First().AsEnumerable<float>().ToArray();
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (!_disposed)
            {
                _session?.Dispose();
                _session = null;
                _disposed = true;
            }
            GC.SuppressFinalize(this);
        }
    }
}
