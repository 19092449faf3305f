using System.Linq;
using PelteVo.Core;
using Xunit;

namespace OBLAREX.Tests
{
    public class ClassifierTests
    {
        /// <summary>
        /// Two tight clusters of three points each, one near the origin and one near (5, 5, 5).
        /// </summary>
        private static readonly float[][] Points =
        {
            new float[] { 0f, 0f, 0f }, new float[] { 0.1f, 0f, 0.1f }, new float[] { 0f, 0.1f, 0f },
            new float[] { 5f, 5f, 5f }, new float[] { 5.1f, 5f, 4.9f }, new float[] { 4.9f, 5.1f, 5f },
        };
        private static readonly string[] Labels = { "cup", "cup", "cup", "pen", "pen", "pen" };

        [Fact]
        public void Fit_ThenPredictFull_PicksNearestCluster()
        {
            var knn = new KnnClassifier();
            var (ok, _) = knn.Fit(Points, Labels, pcaDim: 2, kNeighbors: 3);
            Assert.True(ok);
            Assert.True(knn.IsReady);
            Assert.Equal(new[] { "cup", "pen" }, knn.Classes);
            Assert.Equal(2, knn.NComponents);

            // All three nearest neighbours are pens, so the confidence is 1 and the probabilities
            // sum to 1.
            var (classId, confidence, probabilities, _) = knn.PredictFull(new float[] { 4.8f, 5f, 5.2f });
            Assert.Equal("pen", classId);
            Assert.Equal(1f, confidence, 3);
            Assert.Equal(1f, probabilities.Sum(), 3);
        }

        [Fact]
        public void Fit_CapsNeighboursAndComponentsBySampleCount()
        {
            var knn = new KnnClassifier();
            // With only two samples, 5 neighbours are capped to 1 and 128 components to 1. The
            // query equal to the second point must give "b".
            knn.Fit(Points.Take(2).ToArray(), new[] { "a", "b" }, pcaDim: 128, kNeighbors: 5);
            Assert.Equal(1, knn.NNeighbors);
            Assert.Equal(1, knn.NComponents);
            Assert.Equal("b", knn.PredictFull(new float[] { 0.1f, 0f, 0.1f }).classId);
        }
    }
}
