using System.Collections.Generic;

namespace solbeto.Model
{
    public class ImageClassifierSetting
    {
        public double ZoomLevel { get; set; }
        public int ZoomCenterX { get; set; }
        public int ZoomCenterY { get; set; }
        public bool isCheckInBoundaries { get; set; }
        /// <summary>
        /// A list of int lists, so each inner list's length is left to the reader to check.
        /// </summary>
        public List<List<int>> CheckBoundaries { get; set; }
        public int PcaDim { get; set; }
        public int MaxSamplesPerClass { get; set; }
        public int KNeighbors { get; set; }
        public int AugmentationPerImage { get; set; }
        public double DistanceThreshold { get; set; }
        public double ConfidenceThreshold { get; set; }
        public bool isEnable { get; set; }
        public bool enableDiagnostics { get; set; }
        public string name { get; set; }
        public string address { get; set; }
        public string mode { get; set; }
        public bool EnableSmartAugmentation { get; set; }
        public bool EnableOutlierDetection { get; set; }
        public double SilhouetteMaxWhiteFraction { get; set; }
        public double SilhouetteSaturationWeight { get; set; }
        public bool autoInit { get; set; }
        public bool autoAddDetectedProduct { get; set; }
        public bool autoAddSkipIfAlreadyInOrder { get; set; }
        public bool suggestionCompactMode { get; set; }
        public int suggestionPanelHeightFull { get; set; }
        public int suggestionPanelHeightCompact { get; set; }
        public int previewIntervalMs { get; set; }
        public int trainedProductCount { get; set; }
        public bool previewRotate180 { get; set; }
        public double trainingPreviewPanelWidth { get; set; }
        public string suggestionImageAspect { get; set; }

        /// <summary>
        /// Back to the engine's own defaults: no zoom (centred on the 640x480 frame), 128 PCA
        /// components and 3 neighbours.
        /// </summary>
        public void ResetToDefaults()
        {
            ZoomLevel = 1.0;
            // The centre is half the frame on each axis: 640 / 2 = 320 and 480 / 2 = 240.
            ZoomCenterX = 320;
            ZoomCenterY = 240;
            // Reducing to 128 components with 3 neighbours voting per match.
            PcaDim = 128;
            KNeighbors = 3;
        }
    }
}
