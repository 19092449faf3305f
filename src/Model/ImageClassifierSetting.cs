using System.Collections.Generic;

namespace solbeto.Model
{
    public class ImageClassifierSetting
    {
        public double ZoomLevel { get; set; }
        public int ZoomCenterX { get; set; }
        public int ZoomCenterY { get; set; }
        public bool isCheckInBoundaries { get; set; }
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
        public string SilhouetteMaxWhiteFraction { get; set; }
        public double SilhouetteSaturationWeight { get; set; }
        public bool autoInit { get; set; }
        public bool autoAddDetectedProduct { get; set; }
        public bool autoAddSkipIfAlreadyInOrder { get; set; }
        public string suggestionCompactMode { get; set; }
        public string suggestionPanelHeightFull { get; set; }
        public string suggestionPanelHeightCompact { get; set; }
        public string previewIntervalMs { get; set; }
        public int trainedProductCount { get; set; }
        public string previewRotate180 { get; set; }
        public double trainingPreviewPanelWidth { get; set; }
    }
}
