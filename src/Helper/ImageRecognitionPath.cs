using System;
using System.IO;

namespace solbeto.Helper
{
    public sealed partial class Utility
    {
        /// <summary>
        /// Path of a file or folder of the AI camera (settings, model, per-product training
        /// images) under LocalApplicationData\OBLAREX\ImageRecognition.
        /// </summary>
        public string GetImageRecognitionPath(string name)
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OBLAREX",
                "ImageRecognition");
            return string.IsNullOrEmpty(name) ? root : Path.Combine(root, name);
        }
    }
}
